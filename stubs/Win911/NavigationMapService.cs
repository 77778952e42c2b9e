// Stands in for a WIN-911 system's navigation service: it lists the system's Dispatcher and
// Status modules, both served by this process.
using TELTATRA.BusinessCore.Discovery;
using TELTATRA.BusinessCore.Interfaces.Services;

namespace Win911.Stub
{
    public class NavigationMapService : INavigationMapService
    {
        private readonly Win911State _state;

        public NavigationMapService(Win911State state)
        {
            _state = state;
        }

        public Task<List<ModuleInformation>> GetAllModulesInformation()
        {
            return Task.FromResult(new List<ModuleInformation>
            {
                new ModuleInformation { Type = "Dispatcher", MachineName = _state.Host, Port = _state.Port },
                new ModuleInformation { Type = "Status", MachineName = _state.Host, Port = _state.Port }
            });
        }
    }
}
