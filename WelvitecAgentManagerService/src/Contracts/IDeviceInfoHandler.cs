/*
 * Publishes device information asynchronously and takes only a cancellation token.
 */
namespace Welvitec.AgentManager.Service.Contracts;

public interface IDeviceInfoHandler
{
    public Task PublishDeviceInfoAsync(CancellationToken ct);
}
