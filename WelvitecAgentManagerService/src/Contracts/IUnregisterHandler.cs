/*
 * Handles an unregister request for a device from raw bytes, a reply address and a subject.
 */
using Welvitec.AgentManager.Service.Models;

namespace Welvitec.AgentManager.Service.Contracts;

public interface IUnregisterHandler
{
    public Task UnregisterAsync(DeviceContext deviceContext, byte[] data, string replyTo, string subject, CancellationToken ct);
}
