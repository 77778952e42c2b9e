// Stands in for a WIN-911 system's status module: the live overall status and the module
// statuses, from the state given on the command line.
using System.Runtime.CompilerServices;
using Csla.Core;
using Microsoft.Extensions.Hosting;
using ProtoBuf.Grpc;
using TELTATRA.BusinessCore.MessageData;
using TELTATRA.Status.Contracts;

namespace Win911.Stub
{
    public class StatusRuntime : IStatusRuntime
    {
        private readonly Win911State _state;
        private readonly IHostApplicationLifetime _lifetime;

        public StatusRuntime(Win911State state, IHostApplicationLifetime lifetime)
        {
            _state = state;
            _lifetime = lifetime;
        }

        public Task NotifyConfigurationChanged() => Task.CompletedTask;

        public Task<List<OverallModuleStatusDto>> GetStatus()
        {
            var dispatcher = new OverallModuleStatusDto
            {
                ModuleType = "Dispatcher",
                OverallStatus = _state.Status,
                Statuses = new MobileList<HealthStatusEntryDto>
                {
                    new HealthStatusEntryDto
                    {
                        LastUpdateTime = DateTime.Now,
                        Category = "Partner",
                        FailureConditionMet = _state.FailureConditionMet,
                        Details = _state.FailureConditionMet ? "Unable to log on to the partner" : "Logged on to the partner"
                    }
                }
            };
            var status = new OverallModuleStatusDto
            {
                ModuleType = "Status",
                OverallStatus = OverallStatus.Healthy,
                Statuses = new MobileList<HealthStatusEntryDto>()
            };
            return Task.FromResult(new List<OverallModuleStatusDto> { dispatcher, status });
        }

        /// <summary>
        /// Succeeded tells whether the system is faulted: an error with a met failure condition.
        /// </summary>
        public Task<GenericResult> IsSystemFaulted() =>
            Task.FromResult(new GenericResult(_state.Status == OverallStatus.Error && _state.FailureConditionMet));

        public async IAsyncEnumerable<GenericResult<OverallStatus>> GetLiveStatus(CallContext context = default)
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, _lifetime.ApplicationStopping);
            while (!stop.IsCancellationRequested)
            {
                yield return new GenericResult<OverallStatus>(_state.Status);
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
    }
}
