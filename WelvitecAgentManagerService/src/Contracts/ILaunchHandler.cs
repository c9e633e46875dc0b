/*
 * Runs a launch step asynchronously; IHandlerFactory creates one per agent id.
 */
namespace Welvitec.AgentManager.Service.Contracts;

public interface ILaunchHandler
{
    public Task LaunchAsync(CancellationToken ct);
}
