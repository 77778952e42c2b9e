/*
 * Checks whether a navigation service answers at a machine name and port, and starts the security
 * configuration tool from a configured path. TestConnectivity runs the module-list query used for
 * service lookup, over a short-lived navigation endpoint, and keeps only its success flag and
 * error text. LaunchSCU reads the PathToSCU setting three ways in turn and starts the first file
 * that exists.
 */
using System.Diagnostics;
using System.IO;
using TELTATRA.BusinessCore.Discovery;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.Interfaces.Services;
using TELTATRA.BusinessCore.MessageData;
using TELTATRA.Extensions;

namespace TorbeTix.Failover.WPF.Helpers
{
    public class TestConnectivityHelper : ITestConnectivityHelper
    {
        private readonly IAppSettings _appSettings;
        private readonly ILogger _logger;
        private readonly ICertificateManager _certificateManager;
        private readonly IAsyncLockFactory _lockFactory;
        private readonly INavigationInvoker<INavigationMapService> _navigationInvoker;
        private const string SCUFileName = "WIN-911 Security Configuration.exe";

        public TestConnectivityHelper(IAppSettings appSettings, ILogger logger, ICertificateManager certificateManager, IAsyncLockFactory asyncLockFactory, INavigationInvoker<INavigationMapService> navigationInvoker)
        {
            _appSettings = appSettings;
            _logger = logger;
            _certificateManager = certificateManager;
            _lockFactory = asyncLockFactory;
            _navigationInvoker = navigationInvoker;
        }
        public async Task<GenericResult> TestConnectivity(string machineName, int port)
        {
            var result = await GetNavigationModules(machineName, port);
            // The module list is dropped; a successful module query is what counts as connected.
            return new GenericResult() { Succeeded = result.Succeeded, Error = result.Error } ;
        }

        public void LaunchSCU()
        {
            // A missing setting makes the method return without doing anything. If none of the
            // three candidate files exists, it also does nothing and reports no error.
            var pathToSCU = _appSettings.Configuration["PathToSCU"];
            if (pathToSCU == null)
            {
                return;
            }

            // Order matters: the setting is first taken as the executable's full path, then as its
            // folder, then as a folder relative to the current working directory.
            if (File.Exists(pathToSCU))
            {
                Process.Start(pathToSCU);
            }
            else if (File.Exists(Path.Combine(pathToSCU, SCUFileName)))
            {
                Process.Start(Path.Combine(pathToSCU, SCUFileName));
            }
            else if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), pathToSCU, SCUFileName)))
            {
                Process.Start(Path.Combine(Directory.GetCurrentDirectory(), pathToSCU, SCUFileName));
            }
        }

        private async Task<GenericResult<List<ModuleInformation>?>> GetNavigationModules(string navigationMachineName, int port)
        {
            // Disposed after the single query.
            using var navigationEndpoint = GetNavigationEndpoint(navigationMachineName, port);
            var endPointInvoker = new EndpointInvoker<INavigationMapService>(new NoActionPortMismatch(), _logger);
            return await endPointInvoker.TryInvokeAsync(s => s.GetAllModulesInformation(), navigationEndpoint);
        }

        private Endpoint GetNavigationEndpoint(string navigationMachineName, int port)
        {
            var appServerModuleInformation = new ModuleInformation
            {
                Type = "Navigation",
                MachineName = navigationMachineName,
                Port = port
            };
            return new Endpoint(appServerModuleInformation, _lockFactory, _appSettings, _certificateManager, _logger, null);
        }
    }
}
