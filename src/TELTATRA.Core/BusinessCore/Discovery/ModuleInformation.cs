using System.Runtime.Serialization;

namespace TELTATRA.BusinessCore.Discovery
{
    /// <summary>
    /// Where one module of a WIN-911 system is served: its type ("Navigation", "Dispatcher",
    /// "Status", ...), machine and port.
    /// </summary>
    [DataContract]
    public class ModuleInformation
    {
        [DataMember(Order = 1)]
        public string Type { get; set; }

        [DataMember(Order = 2)]
        public string MachineName { get; set; }

        [DataMember(Order = 3)]
        public int Port { get; set; }
    }
}
