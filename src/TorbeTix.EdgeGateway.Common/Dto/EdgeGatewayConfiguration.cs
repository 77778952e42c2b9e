/*
 * Groups a site name with its gateway, the client channel settings and the server settings in one
 * settable object.
 */
using TorbeTix.Cloud.ServiceBus.Server.Factory;
using TorbeTix.EdgeGateway.Common.Grpc;

namespace TorbeTix.EdgeGateway.Common.Dto
{
    public class EdgeGatewayConfiguration
    {
        public string SiteName { get; set; }
        public Gateway Gateway { get; set; }
        public ChannelConfiguration ChannelConfiguration { get; set; }
        public ServerConfiguration ServerConfiguration { get; set; }
    }
}
