/*
 * Runs a per-device maintenance agent over a NATS relay client. It answers reboot,
 * firmware-update, unregister and engineering-log upload requests, and it publishes metrics,
 * device info and device hierarchy on timers. The constructor gets optional handlers from the
 * handler factory by key, and each subscription, loop or command runs only when its handler
 * exists. Subscriptions are rebuilt when the connection comes up and torn down on connection loss
 * and on stop, and _subscriptionLock serializes these passes. Stopping sets _stopped, which both
 * blocks later subscription passes and ends the publish loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Providers;
using Welvitec.AgentManager.Service.Services;
using Biampworkplace.Device.Common.V1;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NATS.Client.Core;
using Google.Protobuf;

#pragma warning disable CS8623, CS8625, CS8604, CS8618

namespace Welvitec.AgentManager.Service.Agents;

public partial class MaintenanceAndMonitoringAgent : BaseAgent, IMaintenanceAndMonitoringAgent
{
    /// <summary>
    /// Registration options are kept so they can be passed to the handler factory. The remaining
    /// fields are collaborators that the constructor checks for null.
    /// </summary>
    private readonly RegistrationOptions _registrationOptions;
    private readonly DeviceInfoDataProvider _deviceInfoProvider;
    private readonly RegistrationWatcher _registrationWatcher;
    private readonly IDeviceBusyStateService _busyStateService;
    private readonly ICommandGateService _commandGate;
    /// <summary>
    /// Each of these is null when the factory returned no handler for that key. The agent then
    /// skips the matching subscription, publish loop or command.
    /// </summary>
    private readonly IRebootHandler? _rebootHandler;
    private readonly IFirmwareUpdateHandler? _firmwareUpdateHandler;
    private readonly IUploadEngLogsHandler? _uploadEngLogsHandler;
    private readonly IDeviceInfoHandler? _deviceInfoHandler;
    private readonly IMetricsHandler? _metricsHandler;
    private readonly ILaunchHandler? _launchHandler;
    private readonly IUnregisterHandler? _unregisterHandler;
    private readonly IDeviceHierarchyHandler? _deviceHierarchyHandler;
    private readonly IHandlerFactory _handlerFactory;
    /// <summary>
    /// Subscription handles are set by the setup pass and cleared to null whenever subscriptions
    /// are torn down. They are disposed directly only as a fallback, when UnsubscribeByDeviceAsync
    /// throws.
    /// </summary>
    private IDisposable? _fwSubscription;
    private IDisposable? _rebootSubscription;
    private IDisposable? _unregisterSubscription;
    private IDisposable? _uploadEngLogsSubscription;
    /// <summary>
    /// These are the publish-loop tasks started in OnStartedAsync. Each one ends when its token is
    /// cancelled or _stopped is set.
    /// </summary>
    private Task? _metricsTask;
    private Task? _deviceInfoTask;
    private Task? _deviceHierarchyTask;
    // Generation counter: incremented on every NATS connection-loss event.
    // Each subscription-setup method captures the generation at its start and
    // verifies it has not changed after each await. If the generation has
    // advanced, the connection was lost mid-setup and the stale subscription
    // is disposed immediately to prevent subscription leaks.
    private long _connectionGeneration;
    /// <summary>
    /// This binary semaphore serializes the subscription setup pass, the connection-loss cleanup
    /// and OnStopping, so that two of them never touch the subscription fields at once.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionLock = new(1, 1);
    /// <summary>
    /// The field is volatile so that the publish loops and the setup pass, running on thread-pool
    /// threads, see the value written by OnStopping without taking a lock.
    /// </summary>
    private volatile bool _stopped;

    public MaintenanceAndMonitoringAgent(
        DeviceContext deviceContext,
        ILoggerFactory loggerFactory,
        DeviceInfoDataProvider deviceInfoProvider,
        NatsConnectionManager connectionManager,
        IOptions<NatsOptions> natsOptions,
        RegistrationWatcher registrationWatcher,
        IOptions<RegistrationOptions> registrationOptions,
        IHandlerFactory handlerFactory,
        IReadOnlyList<string> handlerKeys,
        IGrpcClient grpcClient,
        IDeviceBusyStateService busyStateService,
        ICommandGateService commandGate)
        : base(loggerFactory.CreateLogger<MaintenanceAndMonitoringAgent>(), connectionManager, natsOptions, deviceContext)
    {
        // Only the Value is checked here; a null options wrapper itself fails when .Value is read.
        _registrationOptions = registrationOptions.Value ?? throw new ArgumentNullException(nameof(registrationOptions));
        _deviceInfoProvider = deviceInfoProvider ?? throw new ArgumentNullException(nameof(deviceInfoProvider));
        _registrationWatcher = registrationWatcher ?? throw new ArgumentNullException(nameof(registrationWatcher));
        _handlerFactory = handlerFactory ?? throw new ArgumentNullException(nameof(handlerFactory));
        _busyStateService = busyStateService ?? throw new ArgumentNullException(nameof(busyStateService));
        _commandGate = commandGate ?? throw new ArgumentNullException(nameof(commandGate));

        // The factory builds only the handlers named in handlerKeys. Each one is wired to this
        // device's relay client and the shared options, and any handler not requested comes back
        // null.
        var handlers = _handlerFactory.CreateMaintenanceHandlersByKeys(
            deviceContext,
            _deviceInfoProvider,
            connectionManager.GetNatsRelayClientForDeviceContext(deviceContext),
            _natsOptions,
            _registrationOptions,
            handlerKeys,
            loggerFactory,
            grpcClient);
        _rebootHandler = handlers.Reboot;
        _firmwareUpdateHandler = handlers.Firmware;
        _uploadEngLogsHandler = handlers.UploadEngLogs;
        _deviceInfoHandler = handlers.DeviceInfo;
        _metricsHandler = handlers.Metrics;
        _launchHandler = handlers.Launch;
        _unregisterHandler = handlers.Unregister;
        _deviceHierarchyHandler = handlers.DeviceHierarchy;

        // Configuration changes reload the device info provider for as long as the agent runs.
        // OnStopping detaches this handler.
        _registrationWatcher.ConfigFileChanged += OnConfigFileChangedHandler;
    }

    /// <summary>
    /// This Id appears in every topic built below. It is also the key given to the relay client
    /// when subscribing and when unsubscribing by device.
    /// </summary>
    public override string Id
        => DeviceContext.GetEffectiveId();

    public override string Type => "MAINTENANCE";

    /// <summary>
    /// A publish loop is started for each periodic handler that exists, before the base start logic
    /// runs. All the loops share ct, so cancelling it ends every loop.
    /// </summary>
    protected override async Task OnStartedAsync(CancellationToken ct)
    {
        _logger.LogInformation("Maintenance and monitoring agent starting. Id: {AgentId}", Id);

        // Start periodic publishing for metrics, device info and device hierarchy
        if (_metricsHandler != null)
        {
            // Task.Run receives ct as well, so a token that is already cancelled keeps the loop
            // from starting at all.
            _metricsTask = Task.Run(() => PublishMetricsLoop(ct), ct);
        }

        if (_deviceInfoHandler != null)
        {
            _deviceInfoTask = Task.Run(() => PublishDeviceInfoLoop(ct), ct);
        }

        if (_deviceHierarchyHandler != null)
        {
            _deviceHierarchyTask = Task.Run(() => PublishDeviceHierarchyLoop(ct), ct);
        }

        await base.OnStartedAsync(ct);
    }

    /// <summary>
    /// Rebuilds this agent's request subscriptions in a fixed order: unregister, firmware, reboot,
    /// then engineering logs. Each one is added only if its handler exists, and the existing
    /// subscriptions are dropped first.
    /// </summary>
    protected override async Task OnNatsConnectionEstablishedAsync(CancellationToken ct)
    {
        // Do not subscribe if the agent has already been stopped.
        // This guards against a race where OnStopping() has already called
        // UnsubscribeByDeviceAsync() but a re-subscribe fires afterwards
        // (e.g. the connection-established event fired just before the agent
        // was told to stop), which would leave permanently orphaned subs.
        if (_stopped)
        {
            _logger.LogDebug("OnNatsConnectionEstablishedAsync skipped — agent already stopped. Id={Id}", Id);
            return;
        }
        // If ct is cancelled while waiting, WaitAsync throws before the try block is entered. The
        // lock is then never taken, so the finally block does not release it.
        await _subscriptionLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Capture the current generation before any async work.
            // If the connection drops between operations the generation increments
            // and the in-progress setup aborts, preventing orphaned subscriptions.
            var currentGeneration = Interlocked.Read(ref _connectionGeneration);

            _logger.LogInformation("OnNatsConnectionEstablishedAsync: Id={Id}, IsPeripheral={IsPeripheral}, IsRegistered={IsRegistered}",
                Id, DeviceContext.IsPeripheral, DeviceContext.IsRegistered);

            // A peripheral gets no subscriptions until it is registered. A main device is
            // subscribed whether or not it is registered.
            if (DeviceContext.IsPeripheral && !DeviceContext.IsRegistered)
            {
                _logger.LogWarning("Peripheral {Serial} not registered yet. Cannot subscribe to NATS topics.",
                    DeviceContext.SerialNumber);
                return;
            }

            // When the relay client reports that it is disconnected, nothing is subscribed. The
            // lock is still released by the finally block.
            if (!GetNatsRelayClient().IsConnected)
            {
                _logger.LogDebug("Relay client not connected during OnNatsConnectionEstablishedAsync for {AgentId}, skipping", Id);
                return;
            }

            // Dispose existing subscriptions before creating new ones (reconnection scenario)
            await DisposeSubscriptionsSafelyAsync().ConfigureAwait(false);

            // Each message callback uses the token of this setup pass, so cancelling that token
            // also cancels reboot, firmware and unregister work that is still in progress.
            var capturedToken = ct;

            // Unregister subscription
            if (_unregisterHandler != null)
            {
                var unregisterSubject = TopicBuilder.Unregister(Id);
                _logger.LogInformation("Subscribing to unregister topic: {subject} for {AgentId}", unregisterSubject, Id);
                // Id is passed with the subscription, and the same key is later given to
                // UnsubscribeByDeviceAsync. This lets one call remove all of this agent's
                // subscriptions together.
                _unregisterSubscription = await GetNatsRelayClient().SubscribeWithReplyAsync<byte[]>(
                    unregisterSubject,
                    async msg => await HandleUnregisterMessage(msg, unregisterSubject, capturedToken),
                    Id,
                    ct).ConfigureAwait(false);

                // The counter is compared with the value read at the start of the pass. If it
                // differs, for example 3 captured and 4 now, every subscription made so far in
                // this pass is removed and the pass stops.
                if (Interlocked.Read(ref _connectionGeneration) != currentGeneration)
                {
                    _logger.LogWarning("Connection generation changed during unregister subscription for {AgentId}", Id);
                    await DisposeSubscriptionsSafelyAsync().ConfigureAwait(false);
                    return;
                }

                _logger.LogInformation("Subscribed to unregister topic: {subject}", unregisterSubject);
            }

            // Firmware update subscription
            string? subject;
            if (_firmwareUpdateHandler != null)
            {
                subject = TopicBuilder.FirmwareUpdate(Id);
                _logger.LogInformation("Subscribing to firmware update topic: {subject} for {AgentId}", subject, Id);
                _fwSubscription = await GetNatsRelayClient().SubscribeWithReplyAsync<byte[]>(
                    subject,
                    async msg => await HandleFirmwareUpdateMessage(msg, capturedToken),
                    Id,
                    ct).ConfigureAwait(false);

                if (Interlocked.Read(ref _connectionGeneration) != currentGeneration)
                {
                    _logger.LogWarning("Connection generation changed during firmware subscription for {AgentId}", Id);
                    await DisposeSubscriptionsSafelyAsync().ConfigureAwait(false);
                    return;
                }

                _logger.LogInformation("Subscribed to firmware update topic: {subject}", subject);
            }

            // Reboot subscription
            if (_rebootHandler != null)
            {
                subject = TopicBuilder.Reboot(Id);
                _logger.LogInformation("Subscribing to reboot topic: {subject} for {AgentId}", subject, Id);
                _rebootSubscription = await GetNatsRelayClient().SubscribeWithReplyAsync<byte[]>(
                    subject,
                    async msg => await HandleRebootMessage(msg, capturedToken),
                    Id,
                    ct).ConfigureAwait(false);

                if (Interlocked.Read(ref _connectionGeneration) != currentGeneration)
                {
                    _logger.LogWarning("Connection generation changed during reboot subscription for {AgentId}", Id);
                    await DisposeSubscriptionsSafelyAsync().ConfigureAwait(false);
                    return;
                }

                _logger.LogInformation("Subscribed to reboot topic: {subject}", subject);
            }

            // Upload eng logs subscription (only for main device, not peripheral)
            if (!DeviceContext.IsPeripheral && _uploadEngLogsHandler != null)
            {
                subject = TopicBuilder.UploadEngLogs(Id);
                _logger.LogInformation("Subscribing to upload eng logs topic: {subject} for {AgentId}", subject, Id);
                _uploadEngLogsSubscription = await GetNatsRelayClient().SubscribeWithReplyAsync<byte[]>(
                    subject,
                    async msg => await HandleUploadEngLogsMessage(msg, capturedToken),
                    Id,
                    ct).ConfigureAwait(false);

                if (Interlocked.Read(ref _connectionGeneration) != currentGeneration)
                {
                    _logger.LogWarning("Connection generation changed during upload eng logs subscription for {AgentId}", Id);
                    await DisposeSubscriptionsSafelyAsync().ConfigureAwait(false);
                    return;
                }

                _logger.LogInformation("Subscribed to upload eng logs topic: {subject}", subject);
            }

            _logger.LogInformation("All subscriptions established for MaintenanceAndMonitoringAgent {AgentId}", Id);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("already exists"))
        {
            _logger.LogWarning(ex, "Subscription already exists during reconnection for {AgentId}. This may indicate cleanup issue.", Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to establish subscriptions for MaintenanceAndMonitoringAgent {AgentId}", Id);
        }
        finally
        {
            _subscriptionLock.Release();
        }
    }

    /// <inheritdoc />
    /// <summary>
    /// Called when the NATS connection is lost.
    /// Disposes NATS subscriptions; they are restored when the connection is re-established.
    /// </summary>
    protected override void OnNatsConnectionLost()
    {
        // Run asynchronously to avoid the deadlock where the subscription lock
        // and the NATS client's disconnect lock are acquired concurrently.
        _ = Task.Run(async () =>
        {
            // This wait has no cancellation token, so the cleanup waits as long as a setup pass or
            // a stop holds the lock.
            await _subscriptionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                _logger.LogWarning("Agent {AgentId} detected NATS disconnect. Cleaning up subscriptions.", Id);

                // Increment generation FIRST so in-progress subscription setups detect
                // the connection loss and dispose their subscription rather than hold a ref.
                Interlocked.Increment(ref _connectionGeneration);

                // Back up again: the reconnect's setup pass has replaced the subscriptions or will
                // replace them, so these are not the dead ones.
                if (GetNatsRelayClient().IsConnected)
                    return;

                // Dispose subscriptions (server has already dropped them), but leave agent running.
                await DisposeSubscriptionsSafelyAsync().ConfigureAwait(false);

                _logger.LogDebug("Subscriptions cleaned up for {AgentId}. Will restore on reconnection.", Id);
            }
            catch (ObjectDisposedException)
            {
                _logger.LogDebug("Subscription lock already disposed for {AgentId} during connection lost cleanup.", Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during connection lost cleanup for {AgentId}", Id);
            }
            finally
            {
                _subscriptionLock.Release();
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes every subscription owned by this agent and clears all four handle fields. The shown
    /// callers hold _subscriptionLock while calling it.
    /// </summary>
    private async Task DisposeSubscriptionsSafelyAsync()
    {
        // Prefer using the client's built-in unsubscribe-by-device (it handles removal from its subscription map)
        try
        {
            // The device-wide unsubscribe removes everything registered under Id, including
            // subscriptions whose handles were never stored because their pass stopped early.
            await GetNatsRelayClient().UnsubscribeByDeviceAsync(Id).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during UnsubscribeByDeviceAsync for {AgentId}, falling back to local dispose", Id);

            // Fallback: attempt to dispose any local subscription objects we hold
            await DisposeSubscriptionSafelyAsync(_fwSubscription, "firmware").ConfigureAwait(false);
            await DisposeSubscriptionSafelyAsync(_rebootSubscription, "reboot").ConfigureAwait(false);
            await DisposeSubscriptionSafelyAsync(_unregisterSubscription, "unregister").ConfigureAwait(false);
            await DisposeSubscriptionSafelyAsync(_uploadEngLogsSubscription, "upload_eng_logs").ConfigureAwait(false);
        }

        // Clear local references so future reconnection logic won't complain
        _fwSubscription = null;
        _rebootSubscription = null;
        _unregisterSubscription = null;
        _uploadEngLogsSubscription = null;
    }

    /// <summary>
    /// A null handle is skipped. Async disposal is used when the subscription supports it, and any
    /// error is logged instead of thrown.
    /// </summary>
    private async Task DisposeSubscriptionSafelyAsync(IDisposable? subscription, string name)
    {
        if (subscription == null) return;

        try
        {
            if (subscription is IAsyncDisposable asyncDisposable)
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            else
                subscription.Dispose();

            _logger.LogDebug("Disposed {Name} subscription for {AgentId}", name, Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing {Name} subscription for {AgentId}", name, Id);
        }
    }

    /// <summary>
    /// This method runs synchronously and blocks the caller. The order matters: set the flag,
    /// detach the config event, take the lock, unsubscribe, clear the handles, then dispose the
    /// lock.
    /// </summary>
    protected override void OnStopping()
    {
        _logger.LogInformation("Maintenance and monitoring agent stopping. Id: {AgentId}", Id);

        // Prevent any further subscription attempts (e.g. if OnNatsConnectionEstablishedAsync
        // fires between now and when the agent is actually killed).
        _stopped = true;

        // Detaching here stops config-file changes from reloading device info after the agent
        // stops.
        _registrationWatcher.ConfigFileChanged -= OnConfigFileChangedHandler;

        // Waits for a setup pass or cleanup in progress, so none subscribes after the unsubscribe
        // below or releases the lock after it is disposed. The lock is then kept until disposal.
        TakeSubscriptionLockForStop(_subscriptionLock);

        // Block until all subscriptions are unsubscribed from NATS before letting
        // the agent dispose itself.
        try
        {
            // Blocking on the async call here means the method does not return until the relay
            // client has finished removing this agent's subscriptions or has thrown.
            GetNatsRelayClient().UnsubscribeByDeviceAsync(Id).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during UnsubscribeByDeviceAsync in OnStopping for {AgentId}", Id);
            // Fall back to disposing the local subscription references directly.
            _fwSubscription?.Dispose();
            _rebootSubscription?.Dispose();
            _unregisterSubscription?.Dispose();
            _uploadEngLogsSubscription?.Dispose();
        }
        _fwSubscription = null;
        _rebootSubscription = null;
        _unregisterSubscription = null;
        _uploadEngLogsSubscription = null;

        // After this point any later WaitAsync on the semaphore throws ObjectDisposedException.
        // The connection-loss task catches that exception.
        _subscriptionLock.Dispose();
    }
    /// <summary>
    /// Gates, marks busy, acknowledges and then reboots. busyAcquired makes sure ClearBusy runs
    /// only when this call set the busy state, so a rejected request never clears the state held by
    /// another command.
    /// </summary>
    private async Task HandleRebootMessage(NatsMsg<byte[]> msg, CancellationToken token)
    {
        var serialNumber = DeviceContext.SerialNumber;
        var busyAcquired = false;
        try
        {
            if (_rebootHandler == null)
            {
                _logger.LogWarning("RebootHandler not available for Id={Id}", Id);
                return;
            }

            var replyTo = msg.ReplyTo;
            var requestHeaders = new NatsHeaders();
            // Only content-type is copied from the request. It is then attached to every reply
            // this method sends, both rejections and success.
            if (msg.Headers != null && msg.Headers.TryGetValue("content-type", out var contentType))
            {
                requestHeaders["content-type"] = contentType;
            }

            // Check whether the command gate allows a reboot.
            var gateDeny = _commandGate.CheckRebootAllowed(serialNumber, DeviceContext.IsPeripheral);
            if (gateDeny != null)
            {
                await GetNatsRelayClient().SendBusyRejectionReplyAsync(replyTo, gateDeny, _logger, token, "Reboot", requestHeaders).ConfigureAwait(false);
                return;
            }

            // Acquire busy lock.
            if (!_busyStateService.TrySetBusy(serialNumber, DeviceBusyReason.Reboot, DeviceContext.IsPeripheral))
            {
                _logger.LogWarning("Reboot TrySetBusy failed after gate passed for {Serial} (Id={Id}). Race condition – dropping command.", serialNumber, Id);
                await GetNatsRelayClient().SendBusyRejectionReplyAsync(replyTo, "Device became busy between gate check and lock acquisition.", _logger, token, "Reboot", requestHeaders).ConfigureAwait(false);
                return;
            }
            busyAcquired = true;

            _logger.LogInformation("Received RebootRequest for {Id}", Id);

            // Send immediate command-sent acknowledgement so the client can release waiting
            var commandReply = new RebootResponse
            {
                Header = new Biampworkplace.Device.Core.V1.ResponseHeader
                {
                    IdType = "device_id",
                    Id = Id,
                    Service = "common",
                    Command = "reboot",
                    Status = Biampworkplace.Device.Core.V1.ResponseHeader.Types.StatusCode.Success,
                    StatusMessage = "{\"success\":true}"
                }
            };
            await GetNatsRelayClient().SendCommandReplyAsync(replyTo, _logger, token, commandReply.ToByteArray(), "Reboot", requestHeaders).ConfigureAwait(false);

            // Execute the actual reboot 
            await _rebootHandler.RebootAsync(DeviceContext, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            _logger.LogInformation("Reboot handling cancelled for {Id}", Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling reboot message. Id={Id}", Id);
        }
        finally
        {
            if (busyAcquired)
                _busyStateService.ClearBusy(serialNumber);
        }
    }

    /// <summary>
    /// Parses the protobuf request, validates it, checks the gate and busy state, acknowledges,
    /// then runs the update. A parse failure, a blank serial, a missing handler or a blank file
    /// location ends the request with a log entry and no reply.
    /// </summary>
    private async Task HandleFirmwareUpdateMessage(NatsMsg<byte[]> msg, CancellationToken token)
    {
        _logger.LogInformation("Received FirmwareUpdateRequest for {id}", Id);
        var serialNumber = DeviceContext.SerialNumber;
        var busyAcquired = false;

        try
        {
            var replyTo = msg.ReplyTo;
            var payload = msg.Data;

            var requestHeaders = new NatsHeaders();
            if (msg.Headers != null && msg.Headers.TryGetValue("content-type", out var contentType))
            {
                requestHeaders["content-type"] = contentType;
            }

            UpdateFwRequest req;
            try
            {
                // The payload must be a protobuf-encoded UpdateFwRequest. Any parse exception is
                // caught here and logged, and the method returns without replying.
                req = UpdateFwRequest.Parser.ParseFrom(payload);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FirmwareUpdate payload could not be deserialized as UpdateFwRequest for Id={Id}. " +
                    "Verify the NATS publisher is sending a protobuf-encoded UpdateFwRequest.", Id);
                return;
            }

            var fileLocation = req.FileLocation;

            // The serial used here comes from DeviceContext, not from the request payload.
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                _logger.LogWarning("FirmwareUpdate payload missing 'serial'. Id={Id}", Id);
                return;
            }

            if (_firmwareUpdateHandler == null)
            {
                _logger.LogWarning("FirmwareUpdateHandler not available for Id={Id}", Id);
                return;
            }

            // The file location is the only request field used. A blank value is logged at
            // critical level and the update is not attempted.
            if (string.IsNullOrWhiteSpace(fileLocation))
            {
                _logger.LogCritical(
                    "FirmwareUpdate payload missing 'archiveUrl' for device Id={Id} – firmware update requires an explicit download URL.",
                    Id);
                return;
            }

            // Check whether the command gate allows a firmware update.
            var gateDeny = _commandGate.CheckFirmwareUpdateAllowed(serialNumber, DeviceContext.IsPeripheral);
            if (gateDeny != null)
            {
                await GetNatsRelayClient().SendBusyRejectionReplyAsync(replyTo, gateDeny, _logger, token, "FirmwareUpdate", requestHeaders).ConfigureAwait(false);
                return;
            }

            // Acquire busy lock.
            if (!_busyStateService.TrySetBusy(serialNumber, DeviceBusyReason.FirmwareUpdate, DeviceContext.IsPeripheral))
            {
                _logger.LogWarning("Firmware update command DROPPED for device {Serial} (Id={Id}): device is currently busy.",
                    serialNumber, Id);
                await GetNatsRelayClient().SendBusyRejectionReplyAsync(replyTo, "Device became busy between gate check and lock acquisition.", _logger, token, "FirmwareUpdate", requestHeaders).ConfigureAwait(false);
                return;
            }
            busyAcquired = true;

            // Send an immediate command-sent reply.
            await GetNatsRelayClient().SendCommandReplyAsync(replyTo, _logger, token, null, "FirmwareUpdate", requestHeaders).ConfigureAwait(false);

            _logger.LogInformation(
                "Triggering firmware update. Id={Id}, Serial={serial}, ArchiveUrl={url}, IsPeripheral={isPeripheral}",
                Id, serialNumber, fileLocation, DeviceContext.IsPeripheral);

            await _firmwareUpdateHandler.UpdateFirmwareAsync(serialNumber, fileLocation, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            _logger.LogInformation("Firmware update handling cancelled for {Id}", Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling firmware update message. Id={Id}", Id);
        }
        finally
        {
            if (busyAcquired)
                _busyStateService.ClearBusy(serialNumber);
        }
    }

    /// <summary>
    /// Publishes an engineering-log upload status message, not a reply, to this device's completion
    /// topic. With a null request header, OrgId is empty and IdType is "device_id". A blank IdType
    /// also falls back to "device_id".
    /// </summary>
    private async Task PublishUploadEngLogsCompleteAsync(Biampworkplace.Device.Core.V1.RequestHeader? requestHeader, bool uploadComplete, CancellationToken token)
    {
        var completion = new Biampworkplace.Device.Englogs.V1.EngLogsUploadComplete
        {
            Header = new Biampworkplace.Device.Core.V1.PublicationHeader
            {
                OrgId = requestHeader?.OrgId ?? string.Empty,
                IdType = string.IsNullOrWhiteSpace(requestHeader?.IdType) ? "device_id" : requestHeader!.IdType,
                Id = Id,
                Service = "englogs",
                PubType = Biampworkplace.Device.Core.V1.PublicationHeader.Types.PubTypes.Status
            },
            UploadComplete = uploadComplete
        };

        var statusTopic = TopicBuilder.EngLogsUploadComplete(Id);
        await GetNatsRelayClient().PublishAsync(statusTopic, completion.ToByteArray(), token).ConfigureAwait(false);
        _logger.LogInformation("Published eng logs upload completion for {Id} to {Topic}. UploadComplete={UploadComplete}", Id, statusTopic, uploadComplete);
    }

    /// <summary>
    /// This runs on the watcher's event. Reload errors are logged and not thrown, so they do not
    /// reach the code that raised the event.
    /// </summary>
    private void OnConfigFileChangedHandler(object? sender, EventArgs e)
    {
        try
        {
            _deviceInfoProvider.Load();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reloading device info config for {AgentId}", Id);
        }
    }

    /// <summary>
    /// Unlike reboot and firmware, this path marks no busy state. It checks the handler and the
    /// command gate, then passes the raw payload, reply subject and request subject to the
    /// unregister handler.
    /// </summary>
    private async Task HandleUnregisterMessage(NatsMsg<byte[]> msg, string? subject, CancellationToken token)
    {
        var serialNumber = DeviceContext.SerialNumber;
        try
        {
            var replyTo = msg.ReplyTo;
            var data = msg.Data ?? Array.Empty<byte>(); // an empty UnregisterRequest arrives as no payload
            var requestHeaders = new NatsHeaders();
            if (msg.Headers != null && msg.Headers.TryGetValue("content-type", out var contentType))
            {
                requestHeaders["content-type"] = contentType;
            }

            if (_unregisterHandler is null)
            {
                _logger.LogWarning("UnregisterHandler not available for Id={Id}", Id);
                return;
            }

            // A denial reason is sent back as a rejection reply, and the unregister handler is not
            // called.
            var deny = _commandGate.CheckUnregisterAllowed(serialNumber, DeviceContext.IsPeripheral);
            if (deny != null)
            {
                await GetNatsRelayClient().SendBusyRejectionReplyAsync(replyTo, deny, _logger, token, "Unregister", requestHeaders).ConfigureAwait(false);
                return;
            }

            await _unregisterHandler.UnregisterAsync(DeviceContext, data, replyTo, subject, token).ConfigureAwait(false);
        }
        catch (Exception ex) { _logger.LogError(ex, "Error handling unregister message"); }
    }

    /// <summary>
    /// Publishes metrics, waits the configured number of seconds, and repeats. When the client is
    /// disconnected a warning replaces the publish. Other errors are logged and the loop goes on;
    /// only cancellation or _stopped ends it.
    /// </summary>
    private async Task PublishMetricsLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !_stopped)
        {
            try
            {
                if (GetNatsRelayClient().IsConnected)
                {
                    await PublishMetricsAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogWarning("NATS client not connected, skipping metrics publish.");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || _stopped)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error publishing metrics");
            }
            try
            {
                // The interval is in seconds. With a value of 30, a publish starts about 30
                // seconds after the previous one finishes. If _stopped is set without cancelling
                // ct, the loop leaves only after the current delay ends.
                await Task.Delay(TimeSpan.FromSeconds(_natsOptions.MetricsPublishIntervalSec), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || _stopped)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Follows the same loop pattern as metrics, using DeviceInfoPublishIntervalSec.
    /// </summary>
    private async Task PublishDeviceInfoLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !_stopped)
        {
            try
            {
                if (GetNatsRelayClient().IsConnected)
                {
                    await PublishDeviceInfoAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogWarning("NATS client not connected, skipping device info publish.");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || _stopped)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error publishing device info");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_natsOptions.DeviceInfoPublishIntervalSec), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || _stopped)
            {
                break;
            }
        } 
    }

    /// <summary>
    /// Follows the same loop pattern, using DeviceHierarchyPublishIntervalSec. A disconnected
    /// client is logged only at debug level here.
    /// </summary>
    private async Task PublishDeviceHierarchyLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !_stopped)
        {
            try
            {
                if (GetNatsRelayClient().IsConnected)
                {
                    await PublishDeviceHierarchyAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogDebug("NATS client not connected, skipping device hierarchy publish.");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || _stopped)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error publishing device hierarchy");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_natsOptions.DeviceHierarchyPublishIntervalSec), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || _stopped)
            {
                break;
            }
        }
    }

    /// <summary>
    /// This does nothing when no device info handler was created. It is public, so it can also
    /// publish outside the timed loop.
    /// </summary>
    public async Task PublishDeviceInfoAsync(CancellationToken ct)
    {
        if (_deviceInfoHandler != null)
        {
            await _deviceInfoHandler.PublishDeviceInfoAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task PublishMetricsAsync(CancellationToken ct)
    {
        if (_metricsHandler != null)
        {
            await _metricsHandler.PublishMetricsAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task PublishDeviceHierarchyAsync(CancellationToken ct)
    {
        if (_deviceHierarchyHandler != null)
        {
            await _deviceHierarchyHandler.PublishDeviceHierarchyAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Calls the unregister handler directly, without the command-gate check that
    /// HandleUnregisterMessage makes. It does nothing when there is no handler.
    /// </summary>
    public async Task UnregisterAsync(DeviceContext deviceContext, byte[] data, string replyTo, string? subject, CancellationToken ct)
    {
        if (_unregisterHandler != null)
        {
            await _unregisterHandler.UnregisterAsync(deviceContext, data, replyTo, subject, ct);
        }
    }

    /// <summary>
    /// The client is looked up from the connection manager on each call, so every use gets
    /// whichever client the manager currently maps to this device context.
    /// </summary>
    protected override INatsClientManager GetNatsRelayClient()
    {
        return _connectionManager.GetNatsRelayClientForDeviceContext(DeviceContext);
    }
}
