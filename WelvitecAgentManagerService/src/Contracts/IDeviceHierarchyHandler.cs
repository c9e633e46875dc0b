/*
 * Publishes the device hierarchy asynchronously and takes only a cancellation token.
 */
namespace Welvitec.AgentManager.Service.Contracts;

public interface IDeviceHierarchyHandler
{
    public Task PublishDeviceHierarchyAsync(CancellationToken ct);
}
