/*
 * An agent that publishes device info and metrics and handles unregister requests, taking raw
 * bytes with their reply and subject strings.
 */
using Welvitec.AgentManager.Service.Models;

namespace Welvitec.AgentManager.Service.Contracts;

public interface IMaintenanceAndMonitoringAgent : IAgent, IAsyncDisposable
{
    public Task PublishDeviceInfoAsync(CancellationToken ct);

    public Task PublishMetricsAsync(CancellationToken ct);

    public Task UnregisterAsync(DeviceContext deviceContext, byte[] data, string replyTo, string subject, CancellationToken ct);
}
