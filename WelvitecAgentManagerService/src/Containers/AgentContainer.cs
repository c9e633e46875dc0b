using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Welvitec.AgentManager.Service.Containers;

/// <summary>
/// Container for all agents associated with a specific device (identified by serial number).
/// </summary>
public class AgentContainer : IAgentContainer
{
    /// <summary>
    /// Agents are kept in insertion order, so start, stop and dispose run over them in the order
    /// they were added; duplicates are not rejected and would be started twice.
    /// </summary>
    private readonly List<IAgent> _agents = new();
    /// <summary>
    /// Guards only the list itself; agent calls run outside the lock on a snapshot so a slow agent
    /// never blocks AddAgent or RemoveAgent.
    /// </summary>
    private readonly object _agentsLock = new();
    private readonly Microsoft.Extensions.Logging.ILogger<AgentContainer> _logger;

    /// <summary>
    /// Gets the device context for this container (contains serial number, device ID, and JWT).
    /// </summary>
    public DeviceContext DeviceContext { get; }

    /// <summary>
    /// Gets the serial number for this container.
    /// </summary>
    public string SerialNumber => DeviceContext.SerialNumber;

    /// <summary>
    /// Gets the device ID. May be empty until registration completes.
    /// </summary>
    public string DeviceId => DeviceContext.DeviceId;

    /// <summary>
    /// Gets the device type.
    /// </summary>
    public string DeviceType => DeviceContext.DeviceType;

    /// <summary>
    /// Gets the collection of agents managed by this container.
    /// </summary>
    public IReadOnlyList<IAgent> Agents
    {
        get
        {
            lock (_agentsLock)
            {
                // Returns a copy, so callers can enumerate while other threads add or remove
                // agents without a collection-modified exception.
                return _agents.ToList().AsReadOnly();
            }
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentContainer"/> class.
    /// </summary>
    /// <param name="deviceContext">The device context for this container.</param>
    /// <param name="logger">The logger for AgentContainer operations.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when deviceContext or logger is null.
    /// </exception>
    public AgentContainer(
        DeviceContext deviceContext,
        Microsoft.Extensions.Logging.ILogger<AgentContainer> logger)
    {
        // DeviceContext is shared with the agents, so UpdateRegistration below changes what every
        // agent in this container sees.
        DeviceContext = deviceContext ?? throw new ArgumentNullException(nameof(deviceContext));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        
        _logger.LogDebug("AgentContainer created: Serial={serial}, DeviceType={type}, InitialDeviceId={deviceId}",
            SerialNumber, DeviceType, DeviceId);
    }

    /// <summary>
    /// Updates the registration context (device ID and JWT) for this container.
    /// </summary>
    /// <param name="deviceId">The device ID.</param>
    /// <param name="jwt">The JWT token for authenticated relay communication.</param>
    public void UpdateRegistration(string deviceId, string jwt)
    {
        // DeviceId is logged before the update so the log shows both old and new values.
        _logger.LogInformation("Updating registration for container: Serial={serial}, OldDeviceId={oldId}, NewDeviceId={newId}",
            SerialNumber, DeviceId ?? "null", deviceId);
        
        DeviceContext.UpdateRegistration(deviceId, jwt);
        
        _logger.LogInformation("Registration updated successfully: Serial={serial}, DeviceId={deviceId}, IsRegistered={registered}",
            SerialNumber, DeviceId, DeviceContext.IsRegistered);
    }

    /// <summary>
    /// Starts all agents in this container.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for the start operation.</param>
    /// <returns>A task representing the asynchronous start operation.</returns>
    public async Task StartAllAsync(CancellationToken cancellationToken)
    {
        // Agents start one after another, not in parallel; a failing agent is logged and the rest
        // still start, so this method does not throw for a single agent's failure.
        var agents = GetAgentsSnapshot();
        foreach (var agent in agents)
        {
            try
            {
                await agent.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting agent {AgentType} in container {SerialNumber}", agent.Type, SerialNumber);
            }
        }
    }

    /// <summary>
    /// Stops all agents in this container.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for the stop operation.</param>
    /// <returns>A task representing the asynchronous stop operation.</returns>
    public async Task StopAllAsync(CancellationToken cancellationToken)
    {
        // Stop uses the same order as start and also swallows per-agent failures so one bad agent
        // cannot leave the others running.
        var agents = GetAgentsSnapshot();
        foreach (var agent in agents)
        {
            try
            {
                await agent.StopAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping agent {AgentType} in container {SerialNumber}", agent.Type, SerialNumber);
            }
        }
    }

    /// <summary>
    /// Asynchronously disposes all agents managed by this container.
    /// </summary>
    /// <returns>A task representing the asynchronous dispose operation.</returns>
    public async ValueTask DisposeAsync()
    {
        // Disposal works on a snapshot, so agents added during disposal are not disposed but are
        // still removed by the Clear below.
        var agents = GetAgentsSnapshot();
        foreach (var agent in agents)
        {
            try
            {
                await agent.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // ignore dispose errors
            }
        }
        // The list is emptied only after every agent has been disposed, so a second DisposeAsync
        // finds nothing to dispose.
        lock (_agentsLock)
        {
            _agents.Clear();
        }
        
        _logger.LogDebug("AgentContainer disposed: Serial={serial}", SerialNumber);
    }

    /// <summary>
    /// Adds an agent to the container.
    /// </summary>
    /// <param name="agent">The agent to add.</param>
    public void AddAgent(IAgent agent)
    {
        // Null is rejected here because a null entry would fail later inside start, stop and
        // dispose loops.
        if (agent == null)
        {
            throw new ArgumentNullException(nameof(agent));
        }
        
        lock (_agentsLock)
        {
            _agents.Add(agent);
        }
        
        _logger.LogDebug("Agent added to container: Type={type}, Serial={serial}",
            agent.Type, SerialNumber);
    }

    /// <summary>
    /// Removes an agent from the container.
    /// </summary>
    /// <param name="agent">The agent to remove.</param>
    /// <returns>True if the agent was removed, false otherwise.</returns>
    public bool RemoveAgent(IAgent agent)
    {
        // Null is treated as "not present" rather than an error, unlike AddAgent.
        if (agent == null)
        {
            return false;
        }
        
        bool removed;
        lock (_agentsLock)
        {
            // List.Remove drops only the first matching entry, so an agent added twice stays in
            // once.
            removed = _agents.Remove(agent);
        }
        
        if (removed)
        {
            _logger.LogDebug("Agent removed from container: Type={type}, Serial={serial}",
                agent.Type, SerialNumber);
        }
        
        return removed;
    }

    /// <summary>
    /// Gets a snapshot of the current agents list for async operations.
    /// </summary>
    private IAgent[] GetAgentsSnapshot()
    {
        lock (_agentsLock)
        {
            return _agents.ToArray();
        }
    }
}
