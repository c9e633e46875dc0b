/*
 * Manages one NATS connection for the service. It connects with a bounded retry loop, then leaves
 * a background monitor that polls the connection state every second, reconnects, and raises
 * Connected, Disconnected or Reconnected. Publish and subscribe calls need the connection to be
 * Open and throw otherwise, so ConnectAsync must succeed first. Each subscription starts a
 * background task that drains the library's message stream and calls the handler for each message.
 * It is also recorded in a lock-guarded list with its subject and optional device id. That list
 * drives removal by subject, by device, and in DisposeAsync, which releases subscriptions before
 * the connection.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NATS.Client.Core;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Contracts;

namespace Welvitec.AgentManager.Service.Messaging {
    /// <summary>
    /// The connection is closed either by DisposeAsync or when ConnectAsync replaces a connection
    /// that is not Open.
    /// </summary>
    public class NatsClientManager : INatsClientManager, IAsyncDisposable {
        /// <summary>
        /// Tracks whether this client counts itself connected. ConnectAsync and the monitor loop
        /// set it, and OnNatsDisconnected and OnNatsReconnected read it so each event fires once
        /// per transition. Publish and subscribe do not consult it; they check the connection state
        /// directly.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Holds every live subscription made through this class, with its subject and device id.
        /// Adds, removals and snapshots happen under _subscriptionLock. Disposal awaits run on
        /// snapshot arrays outside the lock, because C# does not allow await inside a lock.
        /// </summary>
        private readonly List<SubscriptionInfo> _subscriptions = new();
        private readonly object _subscriptionLock = new();

        /// <summary>
        /// Raised after the first successful connection, either from ConnectAsync or from the
        /// monitor when all initial attempts failed. Reconnected is raised instead when a
        /// connection comes back after a drop.
        /// </summary>
        public event EventHandler? Connected;
        public event EventHandler? Disconnected;
        public event EventHandler? Reconnected;

        /// <summary>
        /// Reflects the event-level flag rather than the live library state, so it can lag a drop
        /// until the monitor's next check.
        /// </summary>
        public bool IsConnected => _isConnected;

        /// <summary>
        /// Record equality compares all four members, and each entry gets a fresh Guid. So removing
        /// a snapshot entry from the list removes exactly that entry, even when subject and device
        /// repeat. A null DeviceId means the entry is never matched by UnsubscribeByDeviceAsync.
        /// </summary>
        private record SubscriptionInfo(Guid Id, string Subject, IAsyncDisposable Subscription, string? DeviceId = null);

        private readonly ILogger<NatsClientManager> _logger;
        private readonly NatsOptions _options;
        /// <summary>
        /// Created by ConnectAsync and reused for every retry and every monitor reconnect. It is
        /// set to null only in DisposeAsync, which also ends the monitor loop.
        /// </summary>
        private NatsConnection? _connection;
        /// <summary>
        /// Set at the end of DisposeAsync. Once it is true, public operations throw
        /// ObjectDisposedException and the monitor loop exits on its next check.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Stores only configuration and the logger; no connection exists until ConnectAsync runs.
        /// A null logger or a null options value throws ArgumentNullException.
        /// </summary>
        public NatsClientManager(
            IOptions<NatsOptions> options,
            ILogger<NatsClientManager> logger) {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _options = options.Value ?? throw new ArgumentNullException(nameof(options));
        }

        public async Task ConnectAsync(CancellationToken ct = default) {
            // Returns early only when the current connection is Open. In any other state, a new
            // NatsConnection replaces the previous one, which is disposed.
            if (_connection != null && _connection.ConnectionState == NatsConnectionState.Open) {
                _logger.LogInformation("NATS connection already established.");
                return;
            }

            // Only the URL differs from the library defaults; every other connection setting comes
            // from NatsOpts.Default.
            var opts = NatsOpts.Default with {
                Url = _options.NatsUrl
            };

            // The old connection is disposed before the new one is assigned, so at most one
            // connection object is held when ConnectAsync is called again.
            if (_connection != null) {
                await _connection.DisposeAsync();
            }
            _connection = new NatsConnection(opts);
            // A ConnectionRetryCount of zero or less skips the loop entirely. No attempt is made,
            // no event fires, no monitor starts, and the method returns normally.
            int retryCount = 0;
            int maxRetries = _options.ConnectionRetryCount;
            // Waits between attempts start at 500 ms and double up to a 5000 ms cap. With
            // ConnectionRetryCount 5, the waits after failures one to four are 500, 1000, 2000 and
            // 4000 ms, and the fifth failure throws without waiting.
            int delayMilliseconds = 500;
            while (retryCount < maxRetries) {
                try {
                    _logger.LogInformation("Attempting to connect to NATS server at {Url} (attempt {Attempt}/{MaxRetries})",
                        _options.NatsUrl, retryCount + 1, maxRetries);
                    
                    // The same NatsConnection is retried on each pass. ct is not passed here, so
                    // it only cuts short the delay between attempts.
                    await _connection.ConnectAsync();
                    // The flag is set before Connected fires, so handlers that read IsConnected
                    // see true.
                    _isConnected = true;
                    
                    // Fire connected event after successful ConnectAsync
                    Connected?.Invoke(this, EventArgs.Empty);
                    
                    _logger.LogInformation("NATS connection established to {Url}", _options.NatsUrl);
                    
                    // Start monitoring connection
                    _ = MonitorConnectionAsync();
                    
                    break;
                }
                catch (Exception ex) {
                    retryCount++;
                    
                    // On the last attempt the monitor is still started before throwing, so the
                    // caller gets the exception while background reconnection carries on. Because
                    // _isConnected is false here, the monitor's first success raises Connected
                    // rather than Reconnected.
                    if (retryCount >= maxRetries) {
                        _isConnected = false;
                        
                        // Fire disconnected event if connection failed
                        Disconnected?.Invoke(this, EventArgs.Empty);
                        
                        _logger.LogError(ex,
                            "Failed to connect to NATS server at {Url} after {MaxRetries} attempts. Ensure that workplace_nats_relay-windows.exe process is running.",
                            _options.NatsUrl, maxRetries);
                        
                        // Start monitoring connection even if initial connection fails
                        _ = MonitorConnectionAsync();
                        
                        throw new InvalidOperationException(
                            $"Failed to connect to NATS server at {_options.NatsUrl} after {maxRetries} attempts. " +
                            $"Ensure that workplace_nats_relay-windows.exe process is running.", ex);
                    }
                    
                    _logger.LogWarning(ex,
                        "Failed to connect to NATS server at {Url} (attempt {Attempt}/{MaxRetries}). Retrying in {Delay}ms...",
                        _options.NatsUrl, retryCount, maxRetries, delayMilliseconds);
                    
                    // If ct is cancelled during this delay, the exception is thrown from inside
                    // the catch block and leaves ConnectAsync as an OperationCanceledException. In
                    // that case no Disconnected event fires and no monitor is started.
                    await Task.Delay(delayMilliseconds, ct);
                    
                    // Exponential backoff with cap
                    delayMilliseconds = Math.Min(delayMilliseconds * 2, 5000);
                }
            }
        }

        /// <summary>
        /// Called when connection to NATS is lost. Fires the Disconnected event.
        /// </summary>
        private void OnNatsDisconnected()
        {
            // The guard makes the event fire once per loss, even though the monitor keeps seeing a
            // non-Open state on every pass until reconnection succeeds.
            if (_isConnected)
            {
                _isConnected = false;
                Disconnected?.Invoke(this, EventArgs.Empty);
                _logger.LogWarning("NATS connection lost. Attempting to reconnect...");
            }
        }

        /// <summary>
        /// Called when connection to NATS is re-established. Fires the Reconnected event.
        /// </summary>
        private void OnNatsReconnected()
        {
            // Only a false-to-true transition raises Reconnected. The monitor clears the flag
            // through OnNatsDisconnected before it reconnects, so after a drop this guard passes.
            if (!_isConnected)
            {
                _isConnected = true;
                Reconnected?.Invoke(this, EventArgs.Empty);
                _logger.LogInformation("NATS connection re-established.");
            }
        }

        /// <summary>
        /// Rejects calls after disposal or while the connection is not Open. Errors from the
        /// library are logged with the subject and rethrown unchanged.
        /// </summary>
        public async Task PublishAsync<T>(string subject, T message, NatsHeaders? headers, CancellationToken ct = default) {
            if (_disposed) {
                throw new ObjectDisposedException(nameof(NatsClientManager));
            }

            if (_connection == null || _connection.ConnectionState != NatsConnectionState.Open) {
                throw new InvalidOperationException("NATS connection is not established.");
            }

            try {
                // Headers are attached only when supplied, and no reply subject is set on
                // published messages.
                if (headers != null) {
                    await _connection.PublishAsync<T>(subject, message, headers, replyTo: null, serializer: null, opts: null, ct);
                } else {
                    await _connection.PublishAsync<T>(subject, message, headers: null, replyTo: null, serializer: null, opts: null, ct);
                }
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Error publishing message to subject {Subject}", subject);
                throw;
            }
        }

        /// <summary>
        /// This overload sends without headers and goes through the same disposal and Open-state
        /// checks.
        /// </summary>
        public async Task PublishAsync<T>(string subject, T message, CancellationToken ct = default) {
            await PublishAsync(subject, message, headers: null, ct);
        }

        /// <summary>
        /// A null device id makes the duplicate check match any existing subscription on the
        /// subject, whatever its device. So this overload fails whenever the subject is already in
        /// use.
        /// </summary>
        public Task<IDisposable> SubscribeAsync<T>(string subject, Func<T, Task> handler, CancellationToken ct = default) {
            return SubscribeAsync(subject, handler, deviceId: null, ct);
        }

        /// <summary>
        /// Registration order is: reject on disposal or closed connection, reject duplicates, open
        /// the library subscription, start the reader task, then record the entry. The returned
        /// handle is the same object stored in the list.
        /// </summary>
        public Task<IDisposable> SubscribeAsync<T>(string subject, Func<T, Task> handler, string? deviceId, CancellationToken ct = default) {
            if (_disposed) {
                throw new ObjectDisposedException(nameof(NatsClientManager));
            }

            if (_connection == null || _connection.ConnectionState != NatsConnectionState.Open) {
                throw new InvalidOperationException("NATS connection is not established.");
            }

            try {
                // Check for duplicate subscription (multi-device protection)
                lock (_subscriptionLock) {
                    // A null deviceId matches every entry on the subject, while a given deviceId
                    // matches only entries with that same id. For example, with an entry for
                    // subject s1 and device null, a call for s1 with device A passes. After that,
                    // another call for s1 with device null fails, because the A entry now matches.
                    var existing = _subscriptions.FirstOrDefault(s => 
                        s.Subject == subject && 
                        (deviceId == null || s.DeviceId == deviceId));
                    
                    if (existing != null) {
                        // Same subject + deviceId already subscribed - throw exception for proper error handling
                        throw new InvalidOperationException(
                            $"Subscription already exists for subject '{subject}' and device '{deviceId ?? "null"}'. " +
                            $"Unsubscribe first before creating a new subscription. Existing subscription ID: {existing.Id}");
                    }
                }

                // ct here and on Task.Run ties the library subscription and the reader task to the
                // caller's token. This is separate from the subscription's own Token, which is
                // checked inside the loop.
                var messages = _connection.SubscribeAsync<T>(subject, cancellationToken: ct);

                var id = Guid.NewGuid();
                var subscription = new NatsSubscription<T>(messages, subject, _logger);

                // Start background task to process messages
                var subscriptionToken = subscription.Token;
                // The reader runs in the background and is not awaited. A handler exception is
                // logged and the loop moves on to the next message, so one bad message does not
                // end the subscription.
                _ = Task.Run(async () => {
                    try {
                        await foreach (var msg in messages) {
                            // The subscription token is checked only when a message arrives. After
                            // cancellation the loop stops at the next message, or earlier if the
                            // stream ends or throws OperationCanceledException.
                            if (subscriptionToken.IsCancellationRequested) {
                                break;
                            }
                            try {
                                await handler(msg.Data);
                                _logger.LogDebug("Handled message from subject {Subject}", subject);
                            }
                            catch (Exception ex) {
                                _logger.LogError(ex, "Error handling message from subject {Subject}", subject);
                            }
                        }
                    }
                    catch (OperationCanceledException) {
                        // Expected when subscription is cancelled
                    }
                }, ct);

                // Track subscription for management (with deviceId for multi-device support)
                lock (_subscriptionLock) {
                    // The entry is added only after the reader has started; if anything before
                    // this throws, nothing is recorded.
                    _subscriptions.Add(new SubscriptionInfo(id, subject, subscription, deviceId));
                }

                _logger.LogInformation("Subscribed to subject {Subject} with ID {SubscriptionId}, DeviceId={DeviceId}. Total: {Count}", 
                    subject, id, deviceId ?? "none", _subscriptions.Count);
                
                return Task.FromResult<IDisposable>(subscription);
            }
            catch (InvalidOperationException) {
                // Re-throw duplicate subscription exceptions - let caller handle
                throw;
            }
            catch (Exception ex) {
                // InvalidOperationException, including the duplicate rejection, is rethrown by the
                // handler above without logging. Every other exception is logged with the subject
                // before it is rethrown.
                _logger.LogError(ex, "Error subscribing to subject {Subject}", subject);
                throw;
            }
        }

        /// <summary>
        /// The same null-device rule applies as in the plain overload: any existing subscription on
        /// the subject blocks this call.
        /// </summary>
        public Task<IDisposable> SubscribeWithReplyAsync<T>(string subject, Func<T, string?, Task> handler, CancellationToken ct = default) {
            return SubscribeWithReplyAsync(subject, handler, deviceId: null, ct);
        }

        /// <summary>
        /// Works like SubscribeAsync, except the handler also receives the message's reply subject.
        /// That subject is null when the sender expects no reply, and answering on it is left to
        /// the handler.
        /// </summary>
        public Task<IDisposable> SubscribeWithReplyAsync<T>(string subject, Func<T, string?, Task> handler, string? deviceId, CancellationToken ct = default) {
            if (_disposed) {
                throw new ObjectDisposedException(nameof(NatsClientManager));
            }

            if (_connection == null || _connection.ConnectionState != NatsConnectionState.Open) {
                throw new InvalidOperationException("NATS connection is not established.");
            }

            try {
                // Check for duplicate subscription (multi-device protection)
                lock (_subscriptionLock) {
                    var existing = _subscriptions.FirstOrDefault(s => 
                        s.Subject == subject && 
                        (deviceId == null || s.DeviceId == deviceId));
                    
                    if (existing != null) {
                        // Same subject + deviceId already subscribed - throw exception for proper error handling
                        throw new InvalidOperationException(
                            $"Subscription with reply already exists for subject '{subject}' and device '{deviceId ?? "null"}'. " +
                            $"Unsubscribe first before creating a new subscription. Existing subscription ID: {existing.Id}");
                    }
                }

                var messages = _connection.SubscribeAsync<T>(subject, cancellationToken: ct);

                var id = Guid.NewGuid();
                var subscription = new NatsSubscription<T>(messages, subject, _logger);

                // Start background task to process messages with reply support
                var subscriptionToken = subscription.Token;
                _ = Task.Run(async () => {
                    try {
                        await foreach (var msg in messages) {
                            if (subscriptionToken.IsCancellationRequested) {
                                break;
                            }
                            try {
                                await handler(msg.Data, msg.ReplyTo);
                                _logger.LogDebug("Handled message from subject {Subject} with replyTo {ReplyTo}", subject, msg.ReplyTo ?? "null");
                            }
                            catch (Exception ex) {
                                _logger.LogError(ex, "Error handling message from subject {Subject}", subject);
                            }
                        }
                    }
                    catch (OperationCanceledException) {
                        // Expected when subscription is cancelled
                    }
                }, ct);

                // Track subscription for management (with deviceId for multi-device support)
                lock (_subscriptionLock) {
                    _subscriptions.Add(new SubscriptionInfo(id, subject, subscription, deviceId));
                }

                _logger.LogInformation("Subscribed to subject {Subject} with replyTo. ID {SubscriptionId}, DeviceId={DeviceId}. Total: {Count}", 
                    subject, id, deviceId ?? "none", _subscriptions.Count);
                
                return Task.FromResult<IDisposable>(subscription);
            }
            catch (InvalidOperationException) {
                // Re-throw duplicate subscription exceptions - let caller handle
                throw;
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Error subscribing to subject {Subject}", subject);
                throw;
            }
        }

        /// <summary>
        /// Subscribe to a NATS subject with full NatsMsg access (including ReplyTo).
        /// This method is used by tunnel dispatchers that need to access the full message envelope.
        /// </summary>
        /// <typeparam name="T">The type of message payload.</typeparam>
        /// <param name="subject">NATS subject to subscribe to.</param>
        /// <param name="handler">Handler that receives the full NatsMsg envelope.</param>
        /// <param name="deviceId">Optional device identifier for tracking.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Disposable subscription that can be used to unsubscribe.</returns>
        public Task<IDisposable> SubscribeWithReplyAsync<T>(string subject, Func<NatsMsg<T>, Task> handler, string? deviceId, CancellationToken ct = default) {
            // Entries from this overload share one list with the other overloads. So a
            // subscription from any overload on the same subject and matching device blocks this
            // one, and the reverse.
            if (_disposed) {
                throw new ObjectDisposedException(nameof(NatsClientManager));
            }

            if (_connection == null || _connection.ConnectionState != NatsConnectionState.Open) {
                throw new InvalidOperationException("NATS connection is not established.");
            }

            try {
                // Check for duplicate subscription
                lock (_subscriptionLock) {
                    var existing = _subscriptions.FirstOrDefault(s => 
                        s.Subject == subject && 
                        (deviceId == null || s.DeviceId == deviceId));
                    
                    if (existing != null) {
                        throw new InvalidOperationException(
                            $"Subscription with reply (NatsMsg) already exists for subject '{subject}' and device '{deviceId ?? "null"}'. " +
                            $"Unsubscribe first before creating a new subscription. Existing subscription ID: {existing.Id}");
                    }
                }

                var messages = _connection.SubscribeAsync<T>(subject, cancellationToken: ct);

                var id = Guid.NewGuid();
                var subscription = new NatsSubscription<T>(messages, subject, _logger);

                // Start background task to process messages with full NatsMsg access
                var subscriptionToken = subscription.Token;
                _ = Task.Run(async () => {
                    try {
                        await foreach (var msg in messages) {
                            if (subscriptionToken.IsCancellationRequested) {
                                break;
                            }
                            try {
                                // The handler gets the envelope as delivered. Exceptions are
                                // logged and the loop continues, as in the other readers.
                                await handler(msg);
                                _logger.LogDebug("Handled message (NatsMsg) from subject {Subject} with replyTo {ReplyTo}", 
                                    subject, msg.ReplyTo ?? "null");
                            }
                            catch (Exception ex) {
                                _logger.LogError(ex, "Error handling message (NatsMsg) from subject {Subject}", subject);
                            }
                        }
                    }
                    catch (OperationCanceledException) {
                        // Expected when subscription is cancelled
                    }
                }, ct);

                // Track subscription for management (with deviceId for multi-device support)
                lock (_subscriptionLock) {
                    _subscriptions.Add(new SubscriptionInfo(id, subject, subscription, deviceId));
                }

                _logger.LogInformation("Subscribed to subject {Subject} with NatsMsg handler. ID {SubscriptionId}, DeviceId={DeviceId}. Total: {Count}", 
                    subject, id, deviceId ?? "none", _subscriptions.Count);
                
                return Task.FromResult<IDisposable>(subscription);
            }
            catch (InvalidOperationException) {
                throw;
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Error subscribing to subject {Subject}", subject);
                throw;
            }
        }

        /// <summary>
        /// Removes every tracked subscription on the subject regardless of device id, including
        /// ones created for several different devices.
        /// </summary>
        public async Task UnsubscribeAsync(string subject, CancellationToken ct = default) {
            if (_disposed) {
                throw new ObjectDisposedException(nameof(NatsClientManager));
            }

            // Find all subscriptions for this subject
            SubscriptionInfo[] matchingSubscriptions;
            lock (_subscriptionLock) {
                // The snapshot is taken under the lock and disposal happens outside it. Entries
                // added after the snapshot are left alone.
                matchingSubscriptions = _subscriptions.Where(s => s.Subject == subject).ToArray();
            }

            if (matchingSubscriptions.Length == 0) {
                _logger.LogWarning("No subscriptions found for subject {Subject}", subject);
                return;
            }

            foreach (var subInfo in matchingSubscriptions) {
                try {
                    await subInfo.Subscription.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex) {
                    _logger.LogError(ex, "Error unsubscribing from subject {Subject}, ID {SubscriptionId}", subject, subInfo.Id);
                }
                finally {
                    lock (_subscriptionLock) {
                        _subscriptions.Remove(subInfo);
                    }
                    _logger.LogInformation("Unsubscribed from subject {Subject}, ID {SubscriptionId}", subject, subInfo.Id);
                }
            }

            // Log total remaining subscriptions
            int totalRemaining;
            lock (_subscriptionLock) {
                totalRemaining = _subscriptions.Count;
            }
            _logger.LogInformation("Unsubscribed {Count} subscription(s) from subject {Subject}. Remaining: {Total}", 
                matchingSubscriptions.Length, subject, totalRemaining);
        }

        /// <summary>
        /// Unsubscribe all subscriptions for a specific device.
        /// </summary>
        /// <param name="deviceId">Device ID to unsubscribe subscriptions for</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>Task that completes when all device subscriptions are unsubscribed</returns>
        public async Task UnsubscribeByDeviceAsync(string deviceId, CancellationToken ct = default)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(NatsClientManager));
            }

            // A null, empty or whitespace id returns without doing anything. Entries registered
            // with a null device id can therefore only be removed by subject or at disposal.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                _logger.LogWarning("UnsubscribeByDeviceAsync called with null/empty deviceId.");
                return;
            }

            // Find all subscriptions for this device
            SubscriptionInfo[] deviceSubscriptions;
            lock (_subscriptionLock)
            {
                deviceSubscriptions = _subscriptions.Where(s => s.DeviceId == deviceId).ToArray();
            }

            if (deviceSubscriptions.Length == 0)
            {
                _logger.LogDebug("No subscriptions found for device {DeviceId}", deviceId);
                return;
            }

            // Log before unsubscribing
            int totalBefore;
            // This count is read under a separate lock, so it can include changes made after the
            // snapshot above.
            lock (_subscriptionLock)
            {
                totalBefore = _subscriptions.Count;
            }
            _logger.LogInformation("Unsubscribing {Count} subscription(s) for device {DeviceId}. Total subscriptions before: {Total}", 
                deviceSubscriptions.Length, deviceId, totalBefore);

            int successCount = 0;
            int failureCount = 0;

            // Each entry is disposed on its own; a failure is counted and logged but does not stop
            // the rest. Example: with three entries where the second throws, the log shows Success
            // 2 and Failed 1, and all three are removed from the list.
            foreach (var subInfo in deviceSubscriptions)
            {
                try
                {
                    await subInfo.Subscription.DisposeAsync().ConfigureAwait(false);
                    successCount++;
                    _logger.LogDebug("Unsubscribed device {DeviceId} from subject {Subject}, ID {SubscriptionId}", 
                        deviceId, subInfo.Subject, subInfo.Id);
                }
                catch (Exception ex)
                {
                    failureCount++;
                    _logger.LogError(ex, "Error disposing subscription {SubscriptionId} for device {DeviceId}, subject {Subject}. Subscription will still be removed from tracking.", 
                        subInfo.Id, deviceId, subInfo.Subject);
                }
                finally
                {
                    lock (_subscriptionLock)
                    {
                        _subscriptions.Remove(subInfo);
                    }
                }
            }

            // Log total remaining subscriptions
            int totalRemaining;
            lock (_subscriptionLock)
            {
                totalRemaining = _subscriptions.Count;
            }
            _logger.LogInformation("Unsubscribed {Count} subscription(s) for device {DeviceId}. Success: {Success}, Failed: {Failed}, Remaining: {Total}", 
                deviceSubscriptions.Length, deviceId, successCount, failureCount, totalRemaining);
        }

        /// <summary>
        /// Disposes all subscriptions and closes the NATS connection.
        /// This method ensures all managed subscriptions are properly cleaned up
        /// before closing the underlying connection, preventing resource leaks.
        /// </summary>
        public async ValueTask DisposeAsync() {
            // Returns at once when an earlier call has completed; the flag is set only at the very
            // end of this method.
            if (_disposed) {
                return;
            }

            _logger.LogInformation("Disposing NatsClientManager...");

            // 1. Dispose all tracked subscriptions first
            SubscriptionInfo[] subscriptionsToDispose;
            // Copying and clearing in one locked step leaves unsubscribe calls made during
            // disposal with no entries to find.
            lock (_subscriptionLock) {
                subscriptionsToDispose = _subscriptions.ToArray();
                _subscriptions.Clear();
            }

            // Subscriptions are released first, while the connection still exists. A failing
            // disposal is logged as a warning and the remaining ones continue.
            foreach (var subInfo in subscriptionsToDispose) {
                try {
                    await subInfo.Subscription.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex) {
                    _logger.LogWarning(ex, "Error disposing subscription {SubscriptionId} for subject {Subject}",
                        subInfo.Id, subInfo.Subject);
                }
            }

            // 2. Dispose the connection last (NatsConnection implements IAsyncDisposable)
            if (_connection != null) {
                try {
                    await _connection.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex) {
                    _logger.LogWarning(ex, "Error disposing NATS connection");
                }
                // Clearing the field makes the monitor loop break on its next check, even before
                // _disposed is set below.
                _connection = null;
            }

            _logger.LogInformation("NATS connection disposed.");
            _disposed = true;
        }

        /// <summary>
        /// Monitors the NATS connection state and attempts to reconnect if needed.
        /// </summary>
        private async Task MonitorConnectionAsync() {
            // Each pass of this poll loop checks the connection state. If it is not Open, the loop
            // raises Disconnected once and then calls ConnectAsync on the same connection object.
            int consecutiveFailures = 0;
            int backoffDelayMs = 1000;
            // Whether this client has been connected before, so a later success is a reconnection.
            var everConnected = _isConnected;
            
            // The loop ends only when _disposed is set or _connection is cleared. Its Task.Delay
            // calls take no token, so shutdown is noticed only after the current wait, which can
            // last up to 31 seconds.
            while (!_disposed) {
                if (_connection == null) {
                    break;
                }

                if (_connection.ConnectionState != NatsConnectionState.Open) {
                    if (_isConnected) {
                        OnNatsDisconnected();
                    }

                    // Attempt reconnection
                    try {
                        _logger.LogInformation(
                            "Attempting NATS connection to {Url} (failure count: {Failures})...",
                            _options.NatsUrl, consecutiveFailures);
                        
                        await _connection.ConnectAsync();
                        
                        // The branch below picks Reconnected or Connected from whether this client
                        // had been connected before this success.
                        var wasConnected = everConnected;
                        // everConnected becomes true on the first success here, so every later
                        // success in this loop raises Reconnected.
                        everConnected = true;
                        consecutiveFailures = 0;
                        backoffDelayMs = 1000; // Reset backoff on success
                        
                        if (wasConnected) {
                            // This was a reconnection; OnNatsReconnected sets _isConnected
                            OnNatsReconnected();
                            _logger.LogInformation("NATS reconnection successful to {Url}", _options.NatsUrl);
                        } else {
                            // This was initial connection via monitor loop (if connection was lost during ConnectAsync)
                            _isConnected = true;
                            Connected?.Invoke(this, EventArgs.Empty);
                            _logger.LogInformation("NATS connection established to {Url} (via monitor)", _options.NatsUrl);
                        }
                    }
                    catch (Exception ex) {
                        // The delay doubles before it is used, so the waits after consecutive
                        // failures are 2, 4, 8 and 16 seconds, then 30 seconds each time. Each
                        // wait is followed by the one-second poll delay, so the first retry after
                        // a failure comes 3 seconds later.
                        consecutiveFailures++;
                        
                        _logger.LogWarning(ex,
                            "NATS reconnection attempt {Attempt} failed. Waiting {Delay}ms before retry.",
                            consecutiveFailures, backoffDelayMs);
                        
                        // Exponential backoff with cap at 30 seconds
                        backoffDelayMs = Math.Min(backoffDelayMs * 2, 30000);
                        await Task.Delay(backoffDelayMs);
                    }
                }
                else {
                    // Connection is OK, reset failure tracking
                    consecutiveFailures = 0;
                    // An Open connection resets the counters, so a later drop starts again from
                    // the short backoff.
                    backoffDelayMs = 1000;
                }

                await Task.Delay(1000); // Check every second
            }

            // Reached once the loop exits because of disposal or a cleared connection.
            _logger.LogInformation("Connection monitor stopped for NATS server at {Url}", _options.NatsUrl);
        }
    }
}
