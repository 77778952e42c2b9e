using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using TELTATRA.BusinessCore.Discovery;

namespace TELTATRA.BusinessCore.Interfaces.Services
{
    /// <summary>
    /// The navigation service of a WIN-911 system: where each of its modules is served.
    /// </summary>
    [ServiceContract]
    public interface INavigationMapService
    {
        [OperationContract]
        Task<List<ModuleInformation>> GetAllModulesInformation();
    }
}
