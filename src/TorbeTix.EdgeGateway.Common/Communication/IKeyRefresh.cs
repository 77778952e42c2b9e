/*
 * Contract for a component that is started with the current queue key info and a renewal delegate,
 * renews the key, and raises KeyUpdated with the new info.
 */
#nullable disable
using TorbeTix.Cloud.Common;
using TorbeTix.Cloud.Common.CloudApiDto;
using System;
using System.Threading.Tasks;

namespace TorbeTix.EdgeGateway.Common.Communication
{
    public interface IKeyRefresh : IDisposable
    {
        event EventHandler<QueueInfo> KeyUpdated; // Notifies on key change

        ValueTask StartAsync(QueueInfo keyInfo, Func<ValueTask<GenericResult<QueueInfo>>> refreshKeyDelegate);
        void Stop();
    }
}
