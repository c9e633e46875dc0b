using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Agents;

/// <summary>
/// Base class for all agent implementations.
/// Provides common lifecycle management and NATS connection event handling.
/// </summary>
public abstract class BaseAgent : IAgent
{
    protected readonly DeviceContext DeviceContext;
    protected readonly ILogger _logger;
    protected readonly NatsConnectionManager _connectionManager;
    protected readonly NatsOptions _natsOptions;
    /// <summary>
    /// Null until StartAsync runs; the connection handlers use null or cancelled as the signal that
    /// the agent is not running.
    /// </summary>
    protected CancellationTokenSource? _cts;
    /// <summary>
    /// Set only after a dispose completes without an exception, so a failed dispose can be retried.
    /// </summary>
    private bool _disposed;

    // Store event handler references for proper unsubscription
    private EventHandler? _connectedHandler;
    /// <summary>
    /// Kept as fields because unsubscribing needs the same delegate instances that were subscribed.
    /// </summary>
    private EventHandler? _reconnectedHandler;
    private EventHandler? _disconnectedHandler;

    /// <summary>
    /// Gets the agent identifier.
    /// </summary>
    public abstract string Id { get; }

    /// <summary>
    /// Gets the agent type (e.g., "DISCOVERY").
    /// </summary>
    public abstract string Type { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseAgent"/> class.
    /// </summary>
    /// <param name="logger">The logger for agent operations.</param>
    /// <param name="connectionManager">The NATS connection manager.</param>
    /// <param name="natsOptions">The NATS configuration options.</param>
    /// <param name="deviceContext">The device context for identity and JWT management.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when any required parameter is null.
    /// </exception>
    protected BaseAgent(
        ILogger logger,
        NatsConnectionManager connectionManager,
        IOptions<NatsOptions> natsOptions,
        DeviceContext deviceContext)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        _natsOptions = natsOptions?.Value ?? throw new ArgumentNullException(nameof(natsOptions));
        DeviceContext = deviceContext ?? throw new ArgumentNullException(nameof(deviceContext));

        // Called from the base constructor, so an override runs before the derived constructor
        // body; overrides must not rely on fields the derived constructor sets.
        SubscribeToConnectionEvents();
    }

    /// <summary>
    /// Subscribes to NATS connection events to receive connection updates.
    /// Can be overridden by derived classes that need different connection handling.
    /// </summary>
    protected virtual void SubscribeToConnectionEvents()
    {
        // Create handlers that properly handle async event handling
        _connectedHandler = async (object? sender, EventArgs e) =>
        {
            try
            {
                await OnNatsConnectedAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception in OnNatsConnectedHandler for {Type} agent {Id}", Type, Id);
            }
        };

        _reconnectedHandler = async (object? sender, EventArgs e) =>
        {
            try
            {
                await OnNatsReconnectedAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception in OnNatsReconnectedHandler for {Type} agent {Id}", Type, Id);
            }
        };

        _disconnectedHandler = (object? sender, EventArgs e) =>
        {
            try
            {
                OnNatsDisconnected();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception in OnNatsDisconnectedHandler for {Type} agent {Id}", Type, Id);
            }
        };

        _connectionManager.NatsRelayConnected += _connectedHandler;
        _connectionManager.NatsRelayReconnected += _reconnectedHandler;
        _connectionManager.NatsRelayDisconnected += _disconnectedHandler;
    }

    /// <summary>
    /// Unsubscribes from NATS connection events to prevent memory leaks and stale connections.
    /// Can be overridden by derived classes that need different connection handling.
    /// </summary>
    protected virtual void UnsubscribeFromConnectionEvents()
    {
        if (_connectedHandler != null)
        {
            _connectionManager.NatsRelayConnected -= _connectedHandler;
        }
        if (_reconnectedHandler != null)
        {
            _connectionManager.NatsRelayReconnected -= _reconnectedHandler;
        }
        if (_disconnectedHandler != null)
        {
            _connectionManager.NatsRelayDisconnected -= _disconnectedHandler;
        }
    }

    /// <summary>
    /// Gets the NATS Client Manager from the connection manager for relay connections.
    /// </summary>
    /// <returns>The NATS Client Manager.</returns>
    protected virtual INatsClientManager? GetNatsRelayClient()
    {
        return _connectionManager.GetNatsRelayClient();
    }


    /// <summary>
    /// Starts the agent asynchronously.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for the start operation.</param>
    /// <returns>A task representing the asynchronous start operation.</returns>
    public virtual async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("{Type} agent starting for {Id}", Type, Id);

        // Linked to the caller's token so either the caller or StopAsync can cancel the agent's
        // work.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            // OnStartedAsync runs first so the agent is set up before any connection work runs for
            // it.
            await OnStartedAsync(_cts.Token).ConfigureAwait(false);

            // Handle the case where NATS is already connected when the agent starts
            if (IsNatsConnected())
            {
                _logger.LogInformation(
                    "{Type} agent {Id}: NATS already connected, triggering OnNatsConnectionEstablishedAsync",
                    Type, Id);

                try
                {
                    // A failure here is logged but does not fail startup; only OnStartedAsync
                    // failures are rethrown.
                    await OnNatsConnectionEstablishedAsync(_cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Error in OnNatsConnectionEstablishedAsync (startup) for {Type} agent {Id}",
                        Type, Id);
                }
            }

            _logger.LogInformation("{Type} agent started successfully for {Id}", Type, Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting {Type} agent for {Id}", Type, Id);
            // Rethrown so the caller sees the failure; AgentContainer.StartAllAsync catches and
            // logs it per agent.
            throw;
        }
    }

    /// <summary>
    /// Checks if NATS connection is established.
    /// Can be overridden by derived classes to check specific connection types.
    /// </summary>
    /// <returns>True if NATS is connected, false otherwise.</returns>
    protected virtual bool IsNatsConnected()
    {
        return _connectionManager.IsNatsRelayConnected;
    }

    /// <summary>
    /// Stops the agent asynchronously.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for the stop operation.</param>
    /// <returns>A task representing the asynchronous stop operation.</returns>
    public virtual Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("{Type} agent stopping for {Id}", Type, Id);

        // Unsubscribe from events first to prevent callbacks on disposed objects
        UnsubscribeFromConnectionEvents();

        OnStopping();

        try
        {
            // Cancel can throw if the source was already disposed, for example when StopAsync is
            // called again after DisposeAsync.
            _cts?.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error cancelling cancellation token source for {Type} agent {Id}", Type, Id);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Asynchronously disposes the agent, cancelling operations and releasing resources.
    /// </summary>
    /// <returns>A task representing the asynchronous dispose operation.</returns>
    public virtual async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            // Stop runs before the source is disposed because the handlers and OnStopping may
            // still read _cts.
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
            _cts?.Dispose();
            _disposed = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during dispose of {Type} agent for {Id}", Type, Id);
        }
    }

    /// <summary>
    /// Handles NATS connection established event.
    /// </summary>
    private async Task OnNatsConnectedAsync()
    {
        // Guard against events firing before initialization or after disposal
        if (_cts == null || _cts.IsCancellationRequested)
        {
            _logger.LogDebug("OnNatsConnected invoked before StartAsync or after disposal; skipping.");
            return;
        }

        _logger.LogInformation("NATS connected for {Type} agent {Id}", Type, Id);
        try
        {
            await OnNatsConnectionEstablishedAsync(_cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnNatsConnectionEstablished for {Type} agent {Id}", Type, Id);
        }
    }

    /// <summary>
    /// Handles NATS reconnection event.
    /// </summary>
    private async Task OnNatsReconnectedAsync()
    {
        // Guard against events firing before initialization or after disposal
        if (_cts == null || _cts.IsCancellationRequested)
        {
            // Same guard as OnNatsConnectedAsync; events before StartAsync are dropped, not
            // queued.
            _logger.LogDebug("OnNatsReconnected invoked before StartAsync or after disposal; skipping.");
            return;
        }

        _logger.LogInformation("NATS reconnected for {Type} agent {Id}", Type, Id);
        try
        {
            await OnNatsConnectionEstablishedAsync(_cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnNatsConnectionEstablished (reconnect) for {Type} agent {Id}", Type, Id);
        }
    }

    /// <summary>
    /// Handles NATS disconnected event.
    /// </summary>
    private void OnNatsDisconnected()
    {
        // Guard against events firing before initialization or after disposal
        if (_cts == null || _cts.IsCancellationRequested)
        {
            // Without this guard a disconnect during shutdown would call OnNatsConnectionLost on
            // an agent that is already stopping.
            _logger.LogDebug("OnNatsDisconnected invoked before StartAsync or after disposal; skipping.");
            return;
        }

        _logger.LogWarning("NATS disconnected for {Type} agent {Id}", Type, Id);
        try
        {
            OnNatsConnectionLost();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnNatsConnectionLost for {Type} agent {Id}", Type, Id);
        }
    }

    /// <summary>
    /// Called when the agent has started. Override to implement startup logic.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    protected virtual Task OnStartedAsync(CancellationToken ct)
    {

        // Base behaviour only logs; overrides need not call it.
        _logger.LogInformation("OnStartedAsync called BaseAgent.cs {Type} agent {Id}", Type, Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called when NATS connection is established. Override to implement connection logic.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    protected virtual Task OnNatsConnectionEstablishedAsync(CancellationToken ct)
    {
        _logger.LogInformation("Base OnNatsConnectionEstablished called for {Id}", Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called when NATS connection is lost. Override to implement disconnection logic.
    /// </summary>
    protected virtual void OnNatsConnectionLost()
    {
        // Default is a no-op; agents that keep subscriptions override this to drop them.
        _logger.LogInformation("Base OnNatsConnectionLost called for {Id} - no action needed (using custom discovery connection handling)", Id);
    }

    /// <summary>
    /// Called during shutdown to cancel pending work. Override to implement custom cancellation logic.
    /// </summary>
    protected virtual void OnStopping()
    {
        // Derived agents should override to cancel any pending work.
    }

    /// <summary>
    /// Takes an agent's subscription lock at stop, waiting for a subscription pass in progress;
    /// the lock is then kept until the agent disposes it.
    /// </summary>
    protected static void TakeSubscriptionLockForStop(SemaphoreSlim subscriptionLock)
    {
        try
        {
            subscriptionLock.Wait();
        }
        catch (ObjectDisposedException)
        {
            // A second stop (dispose stops again) finds the lock disposed by the first.
        }
    }
}
