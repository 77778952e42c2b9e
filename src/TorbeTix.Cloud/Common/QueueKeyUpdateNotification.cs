// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;
using System.Runtime.Serialization;

namespace TorbeTix.Cloud.Common.Broadcast
{
    /// <summary>
    /// Sent to every connection when the site's queue key has been renewed.
    /// </summary>
    [DataContract]
    public class QueueKeyUpdateNotification
    {
        [DataMember(Order = 1)]
        public string Key { get; set; }

        [DataMember(Order = 2)]
        public DateTime KeyDate { get; set; }
    }
}
