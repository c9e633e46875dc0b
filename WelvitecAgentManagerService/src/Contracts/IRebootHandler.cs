/*
 * Reboots the device described by the given DeviceContext, asynchronously.
 */
using Welvitec.AgentManager.Service.Models;

namespace Welvitec.AgentManager.Service.Contracts;

public interface IRebootHandler
{
    public Task RebootAsync(DeviceContext deviceContext, CancellationToken ct);
}
