// Stands in for the maker's TorbeTix.Cloud library, which is not available: only the members the edge gateway calls, written from its callers.
using System;

namespace TorbeTix.Cloud.Common.CloudApiDto
{
    /// <summary>
    /// A site's queue as the cloud gives it: name, namespace and the Base64 encryption key with
    /// the (local) time it was issued.
    /// </summary>
    public class QueueInfo
    {
        public string Name { get; set; }
        public string Namespace { get; set; }
        public string Key { get; set; }
        public DateTime KeyDate { get; set; }
    }
}
