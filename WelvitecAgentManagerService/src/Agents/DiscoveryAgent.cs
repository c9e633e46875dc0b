using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Agents;

/// <summary>
/// Agent for handling device discovery requests.
/// Subscribes to the discovery topic on the info server and responds with device information.
/// Maintains a persistent subscription across info server reconnects.
/// </summary>
public class DiscoveryAgent : BaseAgent, IDiscoveryAgent
{
    private readonly IDiscoveryHandler _handler;
    private readonly INatsClientManager _natsInfoClient;
    private IDisposable? _discoverySubscription;
    /// <summary>
    /// Serialises subscribe and unsubscribe so connect, reconnect and disconnect events never
    /// change _discoverySubscription at the same time.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionLock = new(1, 1);
    /// <summary>
    /// Raised on each disconnect; a subscribe in progress compares it to tell whether the
    /// connection it used has since gone away.
    /// </summary>
    private long _connectionGeneration;
    private string? _discoverySubject;

    /// <summary>
    /// Gets the serial number of the device (from DeviceContext).
    /// </summary>
    public string SerialNumber => DeviceContext.SerialNumber;

    /// <summary>
    /// Gets the agent identifier (serial number).
    /// </summary>
    public override string Id => SerialNumber;

    /// <summary>
    /// Gets the agent type.
    /// </summary>
    public override string Type => "DISCOVERY";

    /// <summary>
    /// Gets the identification of the agent (ephemeral ID).
    /// </summary>
    public string EphemeralId { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DiscoveryAgent"/> class.
    /// </summary>
    /// <param name="deviceContext">The device context for this agent (contains serial number, device ID, and JWT).</param>
    /// <param name="logger">The logger for discovery agent operations.</param>
    /// <param name="handler">The discovery handler for building discovery responses.</param>
    /// <param name="connectionManager">The NATS connection manager.</param>
    /// <param name="natsOptions">The NATS configuration options.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when deviceContext, logger, handler, connectionManager, or natsOptions is null.
    /// </exception>
    public DiscoveryAgent(
        DeviceContext deviceContext,
        ILogger<DiscoveryAgent> logger,
        IDiscoveryHandler handler,
        NatsConnectionManager connectionManager,
        IOptions<NatsOptions> natsOptions)
        : base(logger, connectionManager, natsOptions, deviceContext)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        // Discovery uses the info client rather than the relay client used by the base class.
        _natsInfoClient = connectionManager.GetNatsInfoClient();
        // Fixed for the lifetime of the agent.
        EphemeralId = _handler.GetOrCreateEphemeralId();
    }

    /// <summary>
    /// Subscribes to NATS connection events.
    /// Overrides base to subscribe to info server connection events instead of relay connection events.
    /// </summary>
    protected override void SubscribeToConnectionEvents()
    {
        // Subscribes to info-server events instead of the relay events in the base; because this
        // runs from the base constructor, these handlers are attached before _handler and
        // _natsInfoClient are assigned.
        _connectionManager.NatsInfoConnected += OnInfoServerConnectedHandler;
        _connectionManager.NatsInfoReconnected += OnInfoServerReconnectedHandler;
        _connectionManager.NatsInfoDisconnected += OnInfoServerDisconnectedHandler;
    }

    /// <summary>
    /// async void because event handlers cannot return a Task; the catch keeps exceptions from
    /// reaching the thread pool.
    /// </summary>
    private async void OnInfoServerConnectedHandler(object? sender, EventArgs e)
    {
        try
        {
            // CancellationToken.None, not _cts, so these events are handled even before StartAsync
            // and even after stop, unlike the base class guards.
            await OnInfoServerConnectionEstablishedAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling info server connected event for SerialNumber={serial}", SerialNumber);
        }
    }

    private async void OnInfoServerReconnectedHandler(object? sender, EventArgs e)
    {
        try
        {
            await OnInfoServerConnectionEstablishedAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling info server reconnected event for SerialNumber={serial}", SerialNumber);
        }
    }

    private async void OnInfoServerDisconnectedHandler(object? sender, EventArgs e)
    {
        try
        {
            // Not followed by ConfigureAwait(false), unlike the other handlers, so it resumes on
            // any captured context.
            await OnInfoServerConnectionLost();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling info server disconnected event for SerialNumber={serial}", SerialNumber);
        }
    }

    /// <summary>
    /// Starts the discovery agent and subscribes to the discovery topic.
    /// Handles both immediate connection (if info server is already connected) and future connection events.
    /// 
    /// Safe to call when NATS is not connected - the subscription will be created via event handler when connected.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    protected override async Task OnStartedAsync(CancellationToken ct)
    {
        _logger.LogInformation("DiscoveryAgent starting: SerialNumber={serial}, EphemeralId={ephemeralId}",
            SerialNumber, EphemeralId);

        try
        {
            // Check if already connected
            var isConnected = _natsInfoClient.IsConnected;
            _logger.LogInformation("NATS info server connection status for SerialNumber={serial}: IsConnected={isConnected}", 
                SerialNumber, isConnected);
            
            if (isConnected)
            {
                _logger.LogInformation("NATS info server already connected; establishing discovery subscription for SerialNumber={serial}.", SerialNumber);
                // StartAsync in the base also calls OnNatsConnectionEstablishedAsync when
                // connected, but that override is a no-op, so the subscription is made only once
                // here.
                await EstablishDiscoverySubscriptionAsync(ct).ConfigureAwait(false);
                _logger.LogInformation("Discovery subscription established successfully for SerialNumber={serial}", SerialNumber);
            }
            else
            {
                _logger.LogInformation("NATS info server not connected yet for SerialNumber={serial}. Subscription will be established on connection.", SerialNumber);
            }
        }
        catch (Exception ex)
        {
            // Don't fail startup if subscription fails; it will be retried on connect
            _logger.LogError(ex, "Failed to establish discovery subscription in OnStarted for SerialNumber={serial}.", SerialNumber);
        }

        _logger.LogInformation("DiscoveryAgent started: SerialNumber={serial}", SerialNumber);
    }

    /// <summary>
    /// Called when NATS connection is established.
    /// For DiscoveryAgent, we use OnInfoServerConnectionEstablishedAsync instead.
    /// Also called during StartAsync if NATS is already connected when the agent starts.
    /// </summary>
    protected override async Task OnNatsConnectionEstablishedAsync(CancellationToken ct)
    {
        _logger.LogDebug("Base OnNatsConnectionEstablished called for DiscoveryAgent SerialNumber={serial} - no action needed (using info server connection handling)", SerialNumber);
        // Intentionally empty: subscription work follows info-server events, not relay events.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Called when NATS connection is lost.
    /// For DiscoveryAgent, we use OnInfoServerConnectionLost instead.
    /// </summary>
    protected override void OnNatsConnectionLost()
    {
        _logger.LogDebug("Base OnNatsConnectionLost called for DiscoveryAgent SerialNumber={serial} - no action needed (using info server connection handling)", SerialNumber);
    }

    /// <summary>
    /// Checks if info server connection is established (for discovery agents).
    /// </summary>
    /// <returns>True if info server is connected, false otherwise.</returns>
    protected override bool IsNatsConnected()
    {
        // Makes the base StartAsync check the info server instead of the relay.
        return _natsInfoClient.IsConnected;
    }

    /// <summary>
    /// Handles info server connection established event by establishing the discovery subscription.
    /// </summary>
    private async Task OnInfoServerConnectionEstablishedAsync(CancellationToken ct)
    {
        await EstablishDiscoverySubscriptionAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles info server connection lost event by cleaning up the subscription.
    /// The subscription will be re-established on reconnection.
    /// </summary>
    private async Task OnInfoServerConnectionLost()
    {
        // No cancellation token, so a disconnect always waits for any subscribe in progress to
        // finish before cleaning up.
        await _subscriptionLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _logger.LogWarning("Info server connection lost for DiscoveryAgent SerialNumber={serial}. Subscription will be restored on reconnection.", SerialNumber);
            
            // Increment generation to invalidate any in-flight subscription setup
            Interlocked.Increment(ref _connectionGeneration);
            
            // Clear the subscription reference - it's now bound to a dead connection. Removing the
            // device's entries from the info client lets the reconnect subscribe again.
            await _natsInfoClient.UnsubscribeByDeviceAsync(SerialNumber).ConfigureAwait(false);
            await DisposeSubscriptionSafelyAsync(_discoverySubscription, "discovery").ConfigureAwait(false);
            _discoverySubscription = null;
        }
        finally
        {
            _subscriptionLock.Release();
        }
    }

    /// <summary>
    /// Establishes the discovery subscription on the info server, ensuring proper cleanup.
    /// This method is idempotent and safe to call multiple times.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task EstablishDiscoverySubscriptionAsync(CancellationToken ct)
    {
        await _subscriptionLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Capture current connection generation to detect concurrent reconnects
            var currentGeneration = Interlocked.Read(ref _connectionGeneration);
            
            // Rechecked under the lock because the connection may have dropped while waiting for
            // it.
            if (!_natsInfoClient.IsConnected)
            {
                _logger.LogDebug("Info client not connected during EstablishDiscoverySubscriptionAsync for SerialNumber={serial}, skipping",
                    SerialNumber);
                return;
            }

            // Dispose old subscription if it exists
            if (_discoverySubscription != null)
            {
                _logger.LogDebug("Disposing existing discovery subscription before recreation for SerialNumber={serial}", SerialNumber);
                await DisposeSubscriptionSafelyAsync(_discoverySubscription, "discovery").ConfigureAwait(false);
                _discoverySubscription = null;
            }

            var discoverySubject = TopicBuilder.Discovery();
            _discoverySubject = discoverySubject;

            _logger.LogInformation("Subscribing to discovery subject: {subject} for SerialNumber={serial} (port 4222)", discoverySubject, SerialNumber);
            // The handler ignores the payload and only needs replyTo; a null replyTo is handled in
            // HandleDiscoveryRequestAsync despite the null-forgiving operator.
            _discoverySubscription = await _natsInfoClient.SubscribeWithReplyAsync<byte[]>(
                discoverySubject,
                async (data, replyTo) => await HandleDiscoveryRequestAsync(replyTo!, ct),
                SerialNumber,
                ct).ConfigureAwait(false);
            
            // Check if connection changed while we were setting up
            if (Interlocked.Read(ref _connectionGeneration) != currentGeneration)
            {
                _logger.LogWarning("Connection generation changed during subscription setup for DiscoveryAgent SerialNumber={serial}. Subscription may be invalid.", SerialNumber);
                // Don't fail - the new connection's events will handle re-subscription
                await DisposeSubscriptionSafelyAsync(_discoverySubscription, "discovery").ConfigureAwait(false);
                _discoverySubscription = null;
                return;
            }
            
            _logger.LogInformation("Successfully subscribed to {Subject} for DiscoveryAgent SerialNumber={serial}", discoverySubject, SerialNumber);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("already exists"))
        {
            _logger.LogWarning(ex, "Subscription already exists during reconnection for DiscoveryAgent SerialNumber={serial}. This may indicate cleanup issue.", SerialNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to subscribe to discovery subject for DiscoveryAgent SerialNumber={serial}", SerialNumber);
            // No connect event follows while the info client stays connected, so the subscription
            // is tried again after a moment.
            if (_natsInfoClient.IsConnected)
            {
                _ = Task.Run(async () => { await Task.Delay(1000, ct); await EstablishDiscoverySubscriptionAsync(ct); });
            }
        }
        finally
        {
            // Released in finally so a failed subscribe cannot block later disconnect or connect
            // handling.
            _subscriptionLock.Release();
        }
    }

    /// <summary>
    /// Handles an incoming discovery request.
    /// </summary>
    private async Task HandleDiscoveryRequestAsync(string replyTo, CancellationToken ct)
    {
        try
        {
            _logger.LogDebug("Received discovery request for SerialNumber={serial}. ReplyTo: {replyTo}", SerialNumber, replyTo ?? "none");

            // Requests without a reply subject cannot be answered, so they are dropped without
            // building a response.
            if (string.IsNullOrEmpty(replyTo))
            {
                _logger.LogWarning("Discovery request for SerialNumber={serial} has no reply-to address. Ignoring.", SerialNumber);
                return;
            }

            // The response is built per request, so it reflects the device state at the time of
            // the request.
            var response = await _handler.BuildDiscoveryInfoAsync(ct).ConfigureAwait(false);
            await _natsInfoClient.PublishAsync(replyTo, response, ct).ConfigureAwait(false);
            _logger.LogInformation("Responded to discovery request for SerialNumber={serial} on {replyTo}", SerialNumber, replyTo);
        }
        catch (Exception ex)
        {
            // Errors are logged, not thrown, so one bad request does not end the subscription
            // callback.
            _logger.LogError(ex, "Error handling discovery request for SerialNumber={serial}", SerialNumber);
        }
    }

    /// <summary>
    /// Safely disposes a subscription, handling both sync and async dispose patterns.
    /// </summary>
    private async Task DisposeSubscriptionSafelyAsync(IDisposable? subscription, string name)
    {
        if (subscription == null)
        {
            return;
        }

        try
        {
            // Async disposal is preferred when available so an unsubscribe can finish without
            // blocking; errors are logged and swallowed.
            if (subscription is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                subscription.Dispose();
            }

            _logger.LogDebug("Disposed {Name} subscription for DiscoveryAgent SerialNumber={serial}", name, SerialNumber);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing {Name} subscription for DiscoveryAgent SerialNumber={serial}", name, SerialNumber);
        }
    }

    /// <summary>
    /// Called during shutdown to cleanup discovery subscription.
    /// </summary>
    protected override void OnStopping()
    {
        // Unsubscribe from info server events
        _connectionManager.NatsInfoConnected -= OnInfoServerConnectedHandler;
        _connectionManager.NatsInfoReconnected -= OnInfoServerReconnectedHandler;
        _connectionManager.NatsInfoDisconnected -= OnInfoServerDisconnectedHandler;

        // Disposed synchronously under _subscriptionLock, so a subscribe in progress ends before it
        // and none follows. Removing the device's entries from the info client lets a later agent
        // subscribe.
        TakeSubscriptionLockForStop(_subscriptionLock);
        _natsInfoClient.UnsubscribeByDeviceAsync(SerialNumber).GetAwaiter().GetResult();
        _discoverySubscription?.Dispose();
        _discoverySubscription = null;
        // Disposed while held: any event handler that reaches the lock later throws
        // ObjectDisposedException, which its catch block logs.
        _subscriptionLock.Dispose();
    }
}
