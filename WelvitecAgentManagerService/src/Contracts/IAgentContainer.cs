/*
 * Holds one device's agents with its context, serial number, device id and type. Callers add or
 * remove agents and start or stop them all together, and UpdateRegistration takes a new device id
 * and JWT.
 */
using Welvitec.AgentManager.Service.Models;

namespace Welvitec.AgentManager.Service.Contracts;

public interface IAgentContainer : IAsyncDisposable
{
    public DeviceContext DeviceContext { get; }

    public string SerialNumber { get; }

    public string DeviceId { get; }

    public string DeviceType { get; }

    public IReadOnlyList<IAgent> Agents { get; }

    public void UpdateRegistration(string deviceId, string jwt);

    public Task StartAllAsync(CancellationToken cancellationToken);

    public Task StopAllAsync(CancellationToken cancellationToken);

    public void AddAgent(IAgent agent);

    /// <summary>
    /// Returns a bool, so callers can tell whether the agent was removed.
    /// </summary>
    public bool RemoveAgent(IAgent agent);
}
