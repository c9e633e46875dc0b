/*
 * Builds the four agent kinds for one device from its DeviceContext. Each create method is
 * asynchronous and its cancellation token defaults to none.
 */
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Contracts;

public interface IAgentFactory
{
    public Task<IDiscoveryAgent> CreateDiscoveryAgentAsync(DeviceContext deviceContext, CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller supplies the ephemeral id, and IDiscoveryAgent exposes one as EphemeralId.
    /// </summary>
    public Task<IRegistrationAgent> CreateRegistrationAgentAsync(DeviceContext deviceContext, string ephemeralId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Only this agent also takes a logger factory, handler keys and a gRPC client.
    /// IHandlerFactory.CreateMaintenanceHandlersByKeys accepts the same three.
    /// </summary>
    public Task<IMaintenanceAndMonitoringAgent> CreateMaintenanceAndMonitoringAgentAsync(DeviceContext deviceContext,
                                                                                          ILoggerFactory loggerFactory,
                                                                                          IReadOnlyList<string> handlerKeys,
                                                                                          IGrpcClient grpcClient,
                                                                                          CancellationToken cancellationToken = default);

    public Task<ISettingsAndControlAgent> CreateSettingsAndControlAgentAsync(DeviceContext deviceContext, CancellationToken cancellationToken = default);
}
