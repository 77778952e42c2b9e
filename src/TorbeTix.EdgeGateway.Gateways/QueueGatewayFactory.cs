/*
 * Builds each site's QueueGateway over a Service Bus connection that the connection factory
 * creates from the same configuration the gateway is given. One logger is shared by every gateway
 * this factory makes.
 */
using TorbeTix.Cloud.ServiceBus.Common.Queue;
using TorbeTix.Cloud.ServiceBus.Common.Queue.Dto;
using TorbeTix.EdgeGateway.Common.Dto;
using TorbeTix.EdgeGateway.Common.Logger;
using TorbeTix.EdgeGateway.Interfaces;

namespace TorbeTix.EdgeGateway.Gateways;

/// <summary>
/// Makes a <see cref="QueueGateway"/> over a new Service Bus connection for the site's queue.
/// </summary>
public class QueueGatewayFactory : IQueueGatewayFactory
{
    private readonly IServiceBusConnectionFactory _connectionFactory;
    private readonly IServiceLogger _logger;

    public QueueGatewayFactory(IServiceBusConnectionFactory connectionFactory, IServiceLogger logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public IQueueGateway Create(string siteName, ConnectionConfiguration configuration, Gateway gateway) =>
        new QueueGateway(configuration, siteName, _connectionFactory.Create(configuration), _logger);
}
