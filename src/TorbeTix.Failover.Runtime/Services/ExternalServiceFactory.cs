/*
 * Looks up Dispatcher or Status modules through a navigation service at a given host and port,
 * then builds code-first gRPC client proxies for the standby activate, standby observer and status
 * contracts. Each TryCreate method calls a Get...ModuleInformation method. That method asks
 * GetNavigationModules for the full module list over a short-lived navigation endpoint and picks
 * the first module of the wanted type. The module's own location then backs a new Endpoint, whose
 * call invoker feeds GrpcClientFactory. A failed lookup is logged and reported as (false, null).
 */
using ProtoBuf.Grpc.Client;
using System.Linq;
using TELTATRA.BusinessCore.Discovery;
using TELTATRA.BusinessCore.Interfaces;
using TELTATRA.BusinessCore.Interfaces.Services;
using TELTATRA.BusinessCore.MessageData;
using TELTATRA.Dispatcher.Contracts;
using TELTATRA.Dispatcher.Contracts.FailoverStandbyActivate;
using TELTATRA.Extensions;
using TELTATRA.Status.Contracts;

namespace TorbeTix.Failover.Runtime.Services;

public class ExternalServiceFactory : IExternalServiceFactory
{
    private readonly ILogger _logger;
    private readonly IAppSettings _appSettings;
    private readonly ICertificateManager _certificateManager;
    private readonly IAsyncLockFactory _lockFactory;
    private readonly INavigationInvoker<INavigationMapService> _navigationInvoker;

    public ExternalServiceFactory(ILogger logger, IAppSettings appSettings, ICertificateManager certificateManager, IAsyncLockFactory asyncLockFactory, INavigationInvoker<INavigationMapService> navigationInvoker)
    {
        _logger = logger;
        _appSettings = appSettings;
        _certificateManager = certificateManager;
        _lockFactory = asyncLockFactory;
        _navigationInvoker = navigationInvoker;
    }

    /// <summary>
    /// Returns (true, proxy) once the Dispatcher module is found; a failed lookup is logged here,
    /// so callers only see the false flag.
    /// </summary>
    public async Task<(bool, IFailoverStandbyActivate?)> TryCreateStandbyActivateService(string host, int port)
    {
        var module = await GetDispatcherModuleInformation(host, port);
        if (module.Succeeded == false)
        {
            _logger.Log(LogType.Error, module.Error);
            return (false, null);
        }

        // This endpoint targets the machine and port that navigation reports for the Dispatcher
        // module, not the host and port passed in.
        var callInvoker = await new Endpoint(module.Result, _lockFactory, _appSettings, _certificateManager, _logger, _navigationInvoker).GetCallInvoker(false);
        var service = GrpcClientFactory.CreateGrpcService<IFailoverStandbyActivate>(callInvoker.Result);
        return (true, service);
    }

    public async Task<GenericResult<ModuleInformation>> GetDispatcherModuleInformation(string navigationMachineName, int port)
    {
        var modules = await GetNavigationModules(navigationMachineName, port);
        if (modules.Succeeded == false)
        {
            return new GenericResult<ModuleInformation>(false, $"Unable to get Dispatcher module information from '{navigationMachineName}:{port}', {modules.Error}");
        }

        // Matching is exact and case-sensitive, and the first Dispatcher in the list wins; a null
        // list is treated like a list with no Dispatcher.
        var module = modules.Result?.FirstOrDefault(m => m.Type.Equals("Dispatcher"));
        return module != null ? new GenericResult<ModuleInformation>(module) : new GenericResult<ModuleInformation>(false, $"Dispatcher was not found in navigation '{navigationMachineName}:{port}'");
    }

    private async Task<GenericResult<List<ModuleInformation>?>> GetNavigationModules(string navigationMachineName, int port)
    {
        // The navigation endpoint lives only for this one query and is disposed when the method
        // returns.
        using var navigationEndpoint = GetNavigationEndpoint(navigationMachineName, port);
        var endPointInvoker = new EndpointInvoker<INavigationMapService>(new NoActionPortMismatch(), _logger);
        // Both module lookups check the Succeeded flag of this result and wrap its Error text with
        // the host and port.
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
        // The lookup endpoint gets a null navigation invoker, while the endpoints built for the
        // returned proxies get _navigationInvoker.
        return new Endpoint(appServerModuleInformation, _lockFactory, _appSettings, _certificateManager, _logger, null);
    }

    public async Task<(bool, IStatusRuntime?)> TryCreateStatusService(string host, int port)
    {
        var module = await GetStatusModuleInformation(host, port);
        if (module.Succeeded == false)
        {
            _logger.Log(LogType.Error, module.Error);
            return (false, null);
        }

        var callInvoker = await new Endpoint(module.Result, _lockFactory, _appSettings, _certificateManager, _logger, _navigationInvoker).GetCallInvoker(false);
        var service = GrpcClientFactory.CreateGrpcService<IStatusRuntime>(callInvoker.Result);
        return (true, service);
    }

    public async Task<GenericResult<ModuleInformation>> GetStatusModuleInformation(string navigationMachineName, int port)
    {
        var modules = await GetNavigationModules(navigationMachineName, port);
        if (modules.Succeeded == false)
        {
            return new GenericResult<ModuleInformation>(false, $"Unable to get Status module information from '{navigationMachineName}:{port}', {modules.Error}");
        }

        // Same lookup as the Dispatcher case, matching the exact type string "Status".
        var module = modules.Result?.FirstOrDefault(m => m.Type.Equals("Status"));
        return module != null ? new GenericResult<ModuleInformation>(module) : new GenericResult<ModuleInformation>(false, $"Status was not found in navigation '{navigationMachineName}:{port}'");
    }

    /// <summary>
    /// Resolves the same Dispatcher module as TryCreateStandbyActivateService, but each call builds
    /// its own Endpoint and call invoker.
    /// </summary>
    public async Task<(bool, IStandbyActivateObserver?)> TryCreateStandbyActivateObserverService(string host, int port)
    {
        var module = await GetDispatcherModuleInformation(host, port);
        if (module.Succeeded == false)
        {
            _logger.Log(LogType.Error, module.Error);
            return (false, null);
        }
        var callInvoker = await new Endpoint(module.Result, _lockFactory, _appSettings, _certificateManager, _logger, _navigationInvoker).GetCallInvoker(false);
        var service = GrpcClientFactory.CreateGrpcService<IStandbyActivateObserver>(callInvoker.Result);
        return (true, service);
    }
}
