/*
 * An agent has an Id and a Type, async start and stop calls, and async disposal.
 */
namespace Welvitec.AgentManager.Service.Contracts;

public interface IAgent : IAsyncDisposable
{
    public string Id { get; }

    public string Type { get; }

    public Task StartAsync(CancellationToken cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken);
}
