using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Welvitec.MdnsResponder.Lib;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NATS.Client.Core;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Services;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;

namespace Welvitec.AgentManager.Service.Agents;

/// <summary>
/// Orchestrates the entire Registration Authority (RA) and Device Provisioning Procedure (DPP) flow for registration and provisioning.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Architectural Responsibility:</strong> The RegistrationAgent serves as the "Controller" or "Coordinator" for the entire provisioning workflow.
/// It subscribes to NATS (which it creates with an ephemeral ID) and, upon receiving requests, invokes the appropriate operations 
/// within the <see cref="IRegistrationHandler"/>. Operations like registration file creation, nc2-provisioned topic publishing, 
/// and DeviceContext configuration are the responsibility of <see cref="IRegistrationHandler"/>. This agent acts as the 
/// top of the tree for the entire registration and provisioning procedure.
/// </para>
/// <para>
/// <strong>Request Handling:</strong> Responds to provisioning requests from the Provisioning Service:
/// <list type="bullet">
///   <item><description>Public key requests</description></item>
///   <item><description>JWT delivery</description></item>
///   <item><description>Registration tests</description></item>
/// </list>
/// </para>
/// <para>
/// <strong>Rationale:</strong> This design ensures a clean separation of concerns by delegating logic and operations to the appropriate layers. 
/// The Registration Agent owns the logic to orchestrate the handlers using its own NATS manager, which make it the correct place for orchestration 
/// and NATS handlers management.
/// </para>
/// </remarks>
public class RegistrationAgent : BaseAgent, IRegistrationAgent
{
    private readonly IRegistrationHandler _handler;
    private readonly RegistrationWatcher _registrationWatcher;
    private readonly INatsClientManager _natsInfoClient; // NATS info client for registration requests
    private INatsClientManager? _natsRelayClient; // NATS relay client for operations (recreated with JWT when available)
    private IDisposable? _ephemeralPublicKeySubscription; // Ephemeral public key subscription
    private IDisposable? _ephemeralJwtSubscription; // Ephemeral JWT subscription
    private IDisposable? _ephemeralTestSubscription; // Ephemeral test subscription
    private bool _ephemeralSubscriptionsEstablished; // Track if ephemeral subscriptions are active
    private string? _ephemeralPublicKeySubject;
    private string? _ephemeralJwtSubject;
    private string? _ephemeralTestSubject;
    private readonly string _ephemeralId; // Stored ephemeral ID for subject reconstruction
    private long _connectionGeneration; // Generation counter to detect connection changes

    /// <summary>
    /// Gets the serial number of this agent.
    /// </summary>
    public string SerialNumber => DeviceContext.SerialNumber;

    /// <summary>
    /// Gets the agent ID, same as SerialNumber.
    /// </summary>
    public override string Id => SerialNumber;

    /// <summary>
    /// Gets the agent type identifier.
    /// </summary>
    public override string Type => "REGISTRATION";

    /// <summary>
    /// Event raised when the device needs registration (starting registration process).
    /// </summary>
    public event EventHandler? RegistrationReady;

    /// <summary>
    /// Semaphore to serialize subscription operations and prevent race conditions during disconnection/reconnection.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionLock = new(1, 1);

    /// <summary>
    /// Initializes a new instance of the <see cref="RegistrationAgent"/> class.
    /// </summary>
    /// <param name="deviceContext">The device context for this registration instance.</param>
    /// <param name="logger">The logger for diagnostic output.</param>
    /// <param name="handler">The registration handler containing business logic.</param>
    /// <param name="connectionManager">The NATS connection manager.</param>
    /// <param name="registrationWatcher">The registration watcher for monitoring files.</param>
    /// <param name="natsOptions">The NATS configuration options.</param>
    /// <param name="ephemeralId">The ephemeral ID for subscribing to ephemeral-specific topics.</param>
    public RegistrationAgent(
        DeviceContext deviceContext,
        ILogger<RegistrationAgent> logger,
        IRegistrationHandler handler,
        NatsConnectionManager connectionManager,
        RegistrationWatcher registrationWatcher,
        IOptions<NatsOptions> natsOptions,
        string ephemeralId)
        : base(logger, connectionManager, natsOptions, deviceContext)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _registrationWatcher = registrationWatcher ?? throw new ArgumentNullException(nameof(registrationWatcher));
        // The info client is fixed for the agent's lifetime. Only the relay client is replaced,
        // once a JWT is known.
        _natsInfoClient = connectionManager.GetNatsInfoClient();
        // Create relay client with current DeviceContext (JWT may not be present yet)
        _natsRelayClient = connectionManager.GetNatsRelayClientForDeviceContext(deviceContext);

        // Checked after both NATS clients have been obtained, so an invalid ID fails construction
        // only after those calls have run.
        if (string.IsNullOrWhiteSpace(ephemeralId))
        {
            throw new ArgumentException("EphemeralId cannot be null or empty", nameof(ephemeralId));
        }
        _ephemeralId = ephemeralId;
    }

    /// <summary>
    /// Subscribes to NATS connection events for both info and relay servers so subscriptions can be restored on reconnect.
    /// </summary>
    protected override void SubscribeToConnectionEvents()
    {
        _connectionManager.NatsInfoConnected += OnInfoServerConnectedHandler;
        _connectionManager.NatsInfoReconnected += OnInfoServerReconnectedHandler;
        _connectionManager.NatsInfoDisconnected += OnInfoServerDisconnectedHandler;
        _connectionManager.NatsRelayConnected += OnRelayServerConnectedHandler;
        _connectionManager.NatsRelayReconnected += OnRelayServerReconnectedHandler;
        _connectionManager.NatsRelayDisconnected += OnRelayServerDisconnectedHandler;
    }

    /// <summary>
    /// Async void handlers must catch everything, because an exception escaping an async void
    /// method is raised on the thread pool and can end the process.
    /// </summary>
    private async void OnInfoServerConnectedHandler(object? sender, EventArgs e)
    {
        try
        {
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
            await OnInfoServerConnectionLost();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling info server disconnected event for SerialNumber={serial}", SerialNumber);
        }
    }

    private async void OnRelayServerConnectedHandler(object? sender, EventArgs e)
    {
        try
        {
            await OnRelayServerConnectionEstablishedAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling relay server connected event for SerialNumber={serial}", SerialNumber);
        }
    }

    private async void OnRelayServerReconnectedHandler(object? sender, EventArgs e)
    {
        try
        {
            await OnRelayServerConnectionEstablishedAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling relay server reconnected event for SerialNumber={serial}", SerialNumber);
        }
    }

    /// <summary>
    /// Synchronous because OnRelayServerConnectionLost only logs.
    /// </summary>
    private void OnRelayServerDisconnectedHandler(object? sender, EventArgs e)
    {
        try
        {
            OnRelayServerConnectionLost();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling relay server disconnected event for SerialNumber={serial}", SerialNumber);
        }
    }

    /// <summary>
    /// Called when the agent has started. Checks for completed registration and creates subscriptions accordingly.
    /// </summary>
    protected override async Task OnStartedAsync(CancellationToken ct)
    {
        _logger.LogInformation("RegistrationAgent starting: SerialNumber={serial}", SerialNumber);
        
        // Subscribe to registration watcher (no direct file detection)
        _registrationWatcher.Registered += OnRegistrationDetected;
        _logger.LogInformation("Registered event handler attached for SerialNumber={serial}", SerialNumber);
        
        // Check if already registered - if so, immediately fire event to create operations
        bool isAlreadyRegistered = _registrationWatcher.IsRegistered(Id) || (DeviceContext.DeviceId != null && _registrationWatcher.IsRegistered(DeviceContext.DeviceId));
        _logger.LogInformation("Registration check for SerialNumber={serial}: IsRegistered={isRegistered}", 
            SerialNumber, isAlreadyRegistered);
        
        if (isAlreadyRegistered)
        {
            _logger.LogInformation("Device already registered: SerialNumber={serial}. Recreating relay client with JWT.", SerialNumber);

            // Recreate relay client now that JWT is present
            RecreateRelayClientWithJwt();

            _logger.LogInformation("Device already registered: SerialNumber={serial}. Firing RegistrationReady immediately.", SerialNumber);
            FireRegistrationReady();
        }
        else
        {
            _logger.LogInformation("Device not yet registered: SerialNumber={serial}. Waiting for registration files.", SerialNumber);
        }
        
        // Establish registration subscription immediately if connection is up
        try
        {
            bool connected = _natsInfoClient.IsConnected;
            _logger.LogInformation("NATS connection status for SerialNumber={serial}: IsConnected={isConnected}", 
                SerialNumber, connected);
            
            if (connected)
            {
                _logger.LogInformation("NATS already connected; establishing Registration subscription for SerialNumber={serial}.", SerialNumber);
                await EstablishRegistrationSubscriptionsAsync(ct).ConfigureAwait(false);
                _logger.LogInformation("Registration subscription established successfully for SerialNumber={serial}", SerialNumber);
            }
            else
            {
                _logger.LogInformation("NATS not connected yet for SerialNumber={serial}. Subscription will be established on connection.", SerialNumber);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to establish discovery subscription in OnStarted for SerialNumber={serial}.", SerialNumber);
        }
        
        _logger.LogInformation("RegistrationAgent started: SerialNumber={serial}", SerialNumber);
    }

    /// <summary>
    /// Called when NATS connection is established. Subscribes to registration topics.
    /// </summary>
    protected override async Task OnNatsConnectionEstablishedAsync(CancellationToken ct)
    {
        await EstablishRegistrationSubscriptionsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Called when NATS connection is lost. Default implementation does nothing.
    /// </summary>
    protected override void OnNatsConnectionLost()
    {
        // Connection loss is handled in the info and relay event handlers attached in
        // SubscribeToConnectionEvents, not here.
        _logger.LogDebug("Base OnNatsConnectionLost called for SerialNumber={serial} - no action needed (using custom discovery connection handling)", 
            SerialNumber);
        // Discovery connection manager uses events, not virtual methods,
        // so we handle connection loss in the event handler instead
    }

    /// <summary>
    /// Handles discovery connection loss. Called from the event handler.
    /// </summary>
    protected async Task OnInfoServerConnectionLost()
    {
        // Takes the same lock as EstablishRegistrationSubscriptionsAsync, so a disconnect cannot
        // tear down subscriptions while a setup pass is halfway through, and a setup pass cannot
        // start until the teardown has finished.
        await _subscriptionLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _logger.LogWarning("Info server connection lost for SerialNumber={serial}. Subscriptions will be restored on reconnection.", SerialNumber);
            // Increment generation to detect connection changes
            Interlocked.Increment(ref _connectionGeneration);

            // Dispose operations subscriptions, removing the device's entries from the info client
            // so the reconnect can subscribe again
            await _natsInfoClient.UnsubscribeByDeviceAsync(SerialNumber).ConfigureAwait(false);
            await DisposeSubscriptionSafelyAsync(_ephemeralPublicKeySubscription, "ephemeralPublicKey").ConfigureAwait(false);
            _ephemeralPublicKeySubscription = null;

            await DisposeSubscriptionSafelyAsync(_ephemeralJwtSubscription, "ephemeralJwt").ConfigureAwait(false);
            _ephemeralJwtSubscription = null;

            await DisposeSubscriptionSafelyAsync(_ephemeralTestSubscription, "ephemeralTest").ConfigureAwait(false);
            _ephemeralTestSubscription = null;

            // Must be cleared, or SubscribeToRegistrationTopicsAsync would return at once on
            // reconnect and the three channels would stay unsubscribed.
            _ephemeralSubscriptionsEstablished = false;
            _logger.LogDebug("Reset ephemeral subscriptions flag for SerialNumber={serial} to allow restoration on reconnection.", SerialNumber);
        }
        finally
        {
            _subscriptionLock.Release();
        }
    }

    /// <summary>
    /// Safely disposes a subscription, handling both IDisposable and IAsyncDisposable.
    /// </summary>
    private async Task DisposeSubscriptionSafelyAsync(IDisposable? subscription, string name)
    {
        if (subscription == null)
        {
            return;
        }

        try
        {
            // Checked first so an async-disposable subscription is released through DisposeAsync
            // rather than the synchronous path.
            if (subscription is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                subscription.Dispose();
            }
            _logger.LogDebug("Disposed {Name} subscription for SerialNumber={serial}", name, SerialNumber);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing {Name} subscription for SerialNumber={serial}", name, SerialNumber);
        }
    }

    /// <summary>
    /// Handles discovery connection establishment (initial or reconnect). Restores subscriptions.
    /// </summary>
    private async Task OnInfoServerConnectionEstablishedAsync(CancellationToken ct)
    {
        await EstablishRegistrationSubscriptionsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Establishes discovery topic subscriptions.
    /// Called when discovery client connects/reconnects.
    /// Uses a semaphore to prevent race conditions during rapid disconnect/reconnect cycles.
    /// </summary>
    private async Task EstablishRegistrationSubscriptionsAsync(CancellationToken ct)
    {
        await _subscriptionLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Read under the lock so the value matches the connection this pass is subscribing on.
            // A later mismatch stops the pass before the established flag is set.
            var expectedGeneration = Interlocked.Read(ref _connectionGeneration);
            if (_natsInfoClient.IsConnected)
            {
                await SubscribeToRegistrationTopicsAsync(_natsInfoClient, ct, expectedGeneration).ConfigureAwait(false);
                _logger.LogInformation("Registration subscriptions established for SerialNumber={serial}", SerialNumber);
            }
            else
            {
                _logger.LogDebug("Info client not connected during EstablishRegistrationSubscriptionsAsync for SerialNumber={serial}, skipping", SerialNumber);
            }
        }
        catch (System.InvalidOperationException ex) when (ex.Message.Contains("already exists"))
        {
            _logger.LogWarning(ex, "Subscription already exists during reconnection for RegistrationAgent SerialNumber={serial}. This may indicate cleanup issue.", SerialNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to subscribe to registration subjects for SerialNumber={serial}", SerialNumber);
        }
        finally
        {
            // Released in finally, so a failed or cancelled subscribe never leaves the lock held
            // for later connection events.
            _subscriptionLock.Release();
        }
    }

    /// <summary>
    /// Handles relay server connection establishment. Restores operations subscriptions.
    /// </summary>
    private async Task OnRelayServerConnectionEstablishedAsync(CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Relay server connection established for SerialNumber={serial}. Restoring relay server subscriptions if needed.", SerialNumber);
            
            // Relay server subscriptions will be restored when JWT is available
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore operations subjects for SerialNumber={serial}", SerialNumber);
        }
    }

    /// <summary>
    /// Handles relay server connection loss. Operations subscriptions will be restored on reconnection.
    /// </summary>
    protected void OnRelayServerConnectionLost()
    {
        _logger.LogWarning("Relay server connection lost for SerialNumber={serial}. Relay server subscriptions will be restored on reconnection.", SerialNumber);
    }

    /// <summary>
    /// Handles service stopping. Unsubscribes from watcher, discovery connection, and relay connection events.
    /// </summary>
    protected override void OnStopping()
    {
        // Handlers are detached before the subscriptions and the lock are disposed, so no new
        // connection event can try to take a disposed lock.
        _registrationWatcher.Registered -= OnRegistrationDetected;
        _connectionManager.NatsInfoConnected -= OnInfoServerConnectedHandler;
        _connectionManager.NatsInfoReconnected -= OnInfoServerReconnectedHandler;
        _connectionManager.NatsInfoDisconnected -= OnInfoServerDisconnectedHandler;
        _connectionManager.NatsRelayConnected -= OnRelayServerConnectedHandler;
        _connectionManager.NatsRelayReconnected -= OnRelayServerReconnectedHandler;
        _connectionManager.NatsRelayDisconnected -= OnRelayServerDisconnectedHandler;
        
        // Waits for a subscription pass in progress, so none stores a subscription after this
        // teardown or releases the lock after it is disposed
        TakeSubscriptionLockForStop(_subscriptionLock);
        // Dispose ephemeral subscriptions, removing them from the info client so a later agent can subscribe
        _natsInfoClient.UnsubscribeByDeviceAsync(SerialNumber).GetAwaiter().GetResult();
        _ephemeralPublicKeySubscription?.Dispose();
        _ephemeralPublicKeySubscription = null;
        
        _ephemeralJwtSubscription?.Dispose();
        _ephemeralJwtSubscription = null;
        
        _ephemeralTestSubscription?.Dispose();
        _ephemeralTestSubscription = null;
        
        // After this, any WaitAsync on the lock throws ObjectDisposedException. That is why the
        // event detach above must run first.
        _subscriptionLock.Dispose();
    }

  
    private async Task HandlePublicKeyRequestAsync(byte[] data, string? replyTo, CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Received public key request for SerialNumber={serial}. ReplyTo: {replyTo}", SerialNumber, replyTo ?? "none");

            // A request with no reply subject has nowhere to send the key, so it is dropped
            // without calling the handler.
            if (string.IsNullOrEmpty(replyTo))
            {
                _logger.LogWarning("Public key request for SerialNumber={serial} has no reply-to address. Ignoring.", SerialNumber);
                return;
            }

            var response = await _handler.HandlePublicKeyRequestAsync(data, ct).ConfigureAwait(false);
            // The reply goes through the info client, the same connection the request arrived on.
            await _natsInfoClient.PublishAsync(replyTo, response, ct).ConfigureAwait(false);
            
            _logger.LogInformation("Responded to public key request for SerialNumber={serial} on {replyTo}", SerialNumber, replyTo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling public key request for SerialNumber={serial}", SerialNumber);
        }
    }

    private async Task HandleJwtDeliveryAsync(byte[] data, string? replyTo, CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Received JWT delivery for SerialNumber={serial}", SerialNumber);

            if (string.IsNullOrEmpty(replyTo))
            {
                _logger.LogWarning("JWT delivery for SerialNumber={serial} has no reply-to address. Ignoring.", SerialNumber);
                return;
            }

            var (responseBytes, deviceId, jwt) = await _handler.HandleJwtResponseAsync(data, ct).ConfigureAwait(false);

            // Send response BEFORE fully processing to avoid disconnection during file writes
            await _natsInfoClient.PublishAsync(replyTo, responseBytes, ct).ConfigureAwait(false);

            _logger.LogInformation("JWT processed successfully for SerialNumber={serial}. Registration files should now exist.", SerialNumber);

            // Validate the returned values
            if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(jwt))
            {
                _logger.LogError("HandleJwtResponseAsync returned invalid deviceId or JWT for SerialNumber={serial}", SerialNumber);
                return;
            }

            // The watcher will fire and call OnRegistrationDetected, which will
            // fire RegistrationReady to subscribe to /info/<device_id> and /relay/<device_id>
            
            DeviceContext.UpdateRegistration(deviceId, jwt);
            _logger.LogInformation("Updated DeviceContext for SerialNumber={serial} with DeviceId={deviceId}", SerialNumber, deviceId);

            // Recreate relay client now that JWT is present
            RecreateRelayClientWithJwt();

            // Publish provisioned message to device-specific subject
            await PublishProvisionedAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling JWT delivery for SerialNumber={serial}", SerialNumber);
        }
    }

    /// <summary>
    /// Recreates the relay client so it embeds the current JWT from DeviceContext.
    /// </summary>
    private void RecreateRelayClientWithJwt()
    {
        try
        {
            _logger.LogInformation("Recreating relay client with JWT for SerialNumber={serial}", SerialNumber);
            _natsRelayClient = _connectionManager.GetNatsRelayClientForDeviceContext(DeviceContext);
            _logger.LogInformation("Successfully recreated relay client with JWT for SerialNumber={serial}", SerialNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to recreate relay client with JWT for SerialNumber={serial}", SerialNumber);
            throw; // Re-throw so the caller can handle it
        }
    }

    private async Task PublishProvisionedAsync(CancellationToken ct)
    {
        try
        {
            _logger.LogDebug("Preparing to publish provisioned message for SerialNumber={serial}", SerialNumber);

            // Ask the handler to prepare everything
            var result = await _handler.PrepareProvisionedMessageAsync(ct).ConfigureAwait(false);

            // A null result means the handler could not build the message, so nothing is
            // published.
            if (result == null)
            {
                _logger.LogWarning("Cannot publish provisioned message for SerialNumber={serial}: message preparation failed", SerialNumber);
                return;
            }

            var (payload, jwt) = result.Value;

            // Load WorkplaceInformation as domain object
            WorkplaceInformation? workplaceInfo = await _handler
                .LoadWorkplaceInformationAsync(ct)
                .ConfigureAwait(false);

            // Also covers a null WorkplaceInformation. The subject is built from this DeviceId,
            // not from the deviceId returned with the JWT.
            if (string.IsNullOrEmpty(workplaceInfo?.DeviceId))
            {
                _logger.LogWarning(
                    "Skipping provisioned publish for SerialNumber={serial}: WorkplaceInformation.DeviceId is missing.",
                    SerialNumber);
                return;
            }

            // Build final subject
            string subject = TopicBuilder.Provisioned(workplaceInfo.DeviceId);

            _logger.LogInformation("Publishing provisioned message for SerialNumber={serial} to subject {subject}", 
                SerialNumber, subject);

            _logger.LogDebug("Prepared provisioned message for device subject {subject}", subject);

            // Publish directly via NATS using JWT-enabled client
            await _natsRelayClient!.PublishAsync(subject, payload, ct).ConfigureAwait(false);

            _logger.LogInformation("Successfully published provisioned message for SerialNumber={serial}", SerialNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error publishing provisioned message for SerialNumber={serial}", SerialNumber);
        }
    }

    private Task HandleRegisterTestAsync(byte[] data, string? replyTo, CancellationToken ct)
    {
        try
        {
            _logger.LogDebug("Received registration test request for SerialNumber={serial}. ReplyTo: {ReplyTo}", SerialNumber, replyTo ?? "none");

            // Requests without a reply subject are dropped. Requests with one are logged, but no
            // reply is published.
            if (string.IsNullOrEmpty(replyTo))
            {
                _logger.LogWarning("Registration test request for SerialNumber={serial} has no reply-to address. Ignoring.", SerialNumber);
                return Task.CompletedTask;
            }

            // Test requests typically don't require a response
            _logger.LogInformation("Handled registration test request for SerialNumber={serial}", SerialNumber);

            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling registration test request for SerialNumber={serial}", SerialNumber);
            return Task.CompletedTask;
        }
    }

    private void OnRegistrationDetected(object? sender, DeviceRegistrationEventArgs e)
    {
        // Registration watcher may detect MULTIPLE device IDs (service + multiple ephemeral processes)
        // Only handle registration for THIS device: the watcher names a peripheral by its serial
        // number and the compute device by its cloud device ID
        if (!string.Equals(e.DeviceId, SerialNumber, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(e.DeviceId, DeviceContext.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogTrace("Registration event for {eventDeviceId} ignored by agent with SerialNumber={thisSerial}", 
                e.DeviceId, SerialNumber);
            return;
        }

        _logger.LogInformation("Registration detected for SerialNumber={serial}. Firing RegistrationReady.", SerialNumber);
        FireRegistrationReady();
    }

    private void FireRegistrationReady()
    {
        _logger.LogInformation("Firing RegistrationReady event for SerialNumber={serial}", SerialNumber);
        
        try
        {
            // Invoking a multicast delegate stops at the first subscriber that throws, so later
            // subscribers miss the event. The error is logged, not rethrown.
            RegistrationReady?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in RegistrationReady event handler for SerialNumber={serial}", SerialNumber);
        }
    }

    /// <summary>
    /// Subscribes to registration topics on the specified NATS client.
    /// Subscribes ONLY to ephemeral-specific topics using the ephemeral ID given to this agent.
    /// </summary>
    /// <param name="connection">The NATS client manager.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <param name="expectedGeneration">The expected connection generation number.</param>
    private async Task SubscribeToRegistrationTopicsAsync(INatsClientManager connection, CancellationToken ct, long expectedGeneration)
    {
        try
        {
            // Only set up subscriptions once per connection
            if (_ephemeralSubscriptionsEstablished)
            {
                return;
            }

            // Use the ephemeral ID stored in the constructor
            if (string.IsNullOrEmpty(_ephemeralId))
            {
                _logger.LogWarning("EphemeralId is empty for SerialNumber={serial}. Registration subscriptions skipped.", SerialNumber);
                return;
            }

            // Dispose old subscriptions if any
            if (_ephemeralPublicKeySubscription != null)
            {
                await DisposeSubscriptionSafelyAsync(_ephemeralPublicKeySubscription, "ephemeralPublicKey").ConfigureAwait(false);
                _ephemeralPublicKeySubscription = null;
            }

            // Subscribe to ephemeral public key requests
            var ephemeralPublicKeySubject = TopicBuilder.RegisterPublicKey(useIdInSubject: true, ephemeralId: _ephemeralId);
            _ephemeralPublicKeySubject = ephemeralPublicKeySubject;
            _logger.LogInformation("Subscribing to ephemeral public key subject: {Subject} for SerialNumber={serial}", 
                ephemeralPublicKeySubject, SerialNumber);
            _ephemeralPublicKeySubscription = await connection.SubscribeWithReplyAsync<byte[]>(
                ephemeralPublicKeySubject,
                async (data, replyTo) => await HandlePublicKeyRequestAsync(data, replyTo, ct),
                SerialNumber, ct).ConfigureAwait(false);
            
            // Check connection generation before proceeding
            if (Interlocked.Read(ref _connectionGeneration) != expectedGeneration)
            {
                _logger.LogWarning("Connection generation changed during ephemeral subscription setup for SerialNumber={serial}", SerialNumber);
                return;
            }
            _logger.LogInformation("Successfully subscribed to {Subject} for SerialNumber={serial}", ephemeralPublicKeySubject, SerialNumber);

            // Dispose old JWT subscription if any
            if (_ephemeralJwtSubscription != null)
            {
                await DisposeSubscriptionSafelyAsync(_ephemeralJwtSubscription, "ephemeralJwt").ConfigureAwait(false);
                _ephemeralJwtSubscription = null;
            }

            // Subscribe to ephemeral JWT delivery
            var ephemeralJwtSubject = TopicBuilder.RegisterJwt(useIdInSubject: true, ephemeralId: _ephemeralId);
            _ephemeralJwtSubject = ephemeralJwtSubject;
            _logger.LogInformation("Subscribing to ephemeral JWT subject: {Subject} for SerialNumber={serial}", 
                ephemeralJwtSubject, SerialNumber);
            _ephemeralJwtSubscription = await connection.SubscribeWithReplyAsync<byte[]>(
                ephemeralJwtSubject,
                async (data, replyTo) => await HandleJwtDeliveryAsync(data, replyTo, ct),
                SerialNumber, ct).ConfigureAwait(false);
            
            // Check connection generation before proceeding
            if (Interlocked.Read(ref _connectionGeneration) != expectedGeneration)
            {
                _logger.LogWarning("Connection generation changed during ephemeral JWT subscription for SerialNumber={serial}", SerialNumber);
                return;
            }
            _logger.LogInformation("Successfully subscribed to {Subject} for SerialNumber={serial}", ephemeralJwtSubject, SerialNumber);

            // Dispose old test subscription if any
            if (_ephemeralTestSubscription != null)
            {
                await DisposeSubscriptionSafelyAsync(_ephemeralTestSubscription, "ephemeralTest").ConfigureAwait(false);
                _ephemeralTestSubscription = null;
            }

            // Subscribe to ephemeral registration test
            var ephemeralTestSubject = TopicBuilder.RegisterTest(useIdInSubject: true, ephemeralId: _ephemeralId);
            _ephemeralTestSubject = ephemeralTestSubject;
            _logger.LogInformation("Subscribing to ephemeral test subject: {Subject} for SerialNumber={serial}", 
                ephemeralTestSubject, SerialNumber);
            _ephemeralTestSubscription = await connection.SubscribeWithReplyAsync<byte[]>(
                ephemeralTestSubject,
                async (data, replyTo) => await HandleRegisterTestAsync(data, replyTo, ct),
                SerialNumber, ct).ConfigureAwait(false);
            
            // Check connection generation before proceeding
            if (Interlocked.Read(ref _connectionGeneration) != expectedGeneration)
            {
                _logger.LogWarning("Connection generation changed during ephemeral test subscription for SerialNumber={serial}", SerialNumber);
                return;
            }
            _logger.LogInformation("Successfully subscribed to {Subject} for SerialNumber={serial}", ephemeralTestSubject, SerialNumber);

            // Mark subscriptions as established
            _ephemeralSubscriptionsEstablished = true;
            _logger.LogInformation("All ephemeral subscriptions established for SerialNumber={serial}", SerialNumber);
        }
        catch (System.InvalidOperationException ex) when (ex.Message.Contains("already exists"))
        {
            _logger.LogWarning(ex, "Ephemeral subscription already exists during setup for SerialNumber={serial}", SerialNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to subscribe to ephemeral-specific topics for SerialNumber={serial}", SerialNumber);
        }
    }
}
