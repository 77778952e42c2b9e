// Stands in for a WIN-911 system's dispatcher module: its live active/standby flag, the switch
// between them, and the failover licence check, which always refuses.
using Microsoft.Extensions.Hosting;
using ProtoBuf.Grpc;
using TELTATRA.BusinessCore.MessageData;
using TELTATRA.Dispatcher.Contracts;
using TELTATRA.Dispatcher.Contracts.FailoverStandbyActivate;

namespace Win911.Stub
{
    public class DispatcherService : IStandbyActivateObserver, IFailoverStandbyActivate
    {
        private readonly Win911State _state;
        private readonly IHostApplicationLifetime _lifetime;

        public DispatcherService(Win911State state, IHostApplicationLifetime lifetime)
        {
            _state = state;
            _lifetime = lifetime;
        }

        /// <summary>
        /// This system holds no failover licence.
        /// </summary>
        public Task<GenericResult<bool>> CheckFailoverLicense()
        {
            Interlocked.Increment(ref _state.RefusedLicenseChecks);
            return Task.FromResult(new GenericResult<bool>(false, "This WIN-911 system is not licensed for Failover"));
        }

        public async IAsyncEnumerable<GenericResult<bool>> GetLiveStatus(CallContext context = default)
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _lifetime.ApplicationStopping);
            while (!stop.IsCancellationRequested)
            {
                // Set Result directly: the (bool) constructor sets Succeeded.
                yield return new GenericResult<bool> { Succeeded = true, Result = _state.Active };
                try
                {
                    await Task.Delay(_state.Interval, stop.Token);
                }
                catch (OperationCanceledException)
                {
                    yield break;
                }
            }
        }

        public Task FailoverSetActive(FailoverActiveRequest request)
        {
            _state.Active = true;
            return Task.CompletedTask;
        }

        public Task FailoverSetStandby(FailoverStandbyRequest request)
        {
            _state.Active = false;
            return Task.CompletedTask;
        }
    }
}
