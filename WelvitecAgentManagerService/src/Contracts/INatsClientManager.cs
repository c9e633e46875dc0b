using NATS.Client.Core;

namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Manages NATS client connection lifecycle.
/// Provides connection events and methods to publish/subscribe to messages.
/// </summary>
public interface INatsClientManager
{
    // Connection events
    public event EventHandler? Connected;
    /// <summary>
    /// Raised when the connection drops; subscriptions are restored on reconnect, so handlers
    /// should not resubscribe.
    /// </summary>
    public event EventHandler? Disconnected;
    public event EventHandler? Reconnected;

    /// <summary>
    /// Current connection state; check it before publishing when a lost message matters.
    /// </summary>
    public bool IsConnected { get; }

    public Task ConnectAsync(CancellationToken ct = default);

    // Publishing methods
    public Task PublishAsync<T>(string subject, T message, CancellationToken ct = default);
    /// <summary>
    /// Overload that adds NATS headers to the published message.
    /// </summary>
    public Task PublishAsync<T>(string subject, T message, NatsHeaders headers, CancellationToken ct = default);

    // Subscription methods

    /// <summary>
    /// Subscribe to a subject with automatic message deserialization (fire-and-forget).
    /// NATS will track this subscription and automatically restore it after reconnection.
    /// </summary>
    public Task<IDisposable> SubscribeAsync<T>(string subject,
                                               Func<T, Task> handler,
                                               string? deviceId = null,
                                               CancellationToken ct = default);

    /// <summary>
    /// Subscribe to a subject with automatic message deserialization and reply support.
    /// NATS will track this subscription and automatically restore it after reconnection.
    /// </summary>
    public Task<IDisposable> SubscribeWithReplyAsync<T>(string subject,
                                                        Func<T, string, Task> handler,
                                                        string? deviceId = null,
                                                        CancellationToken ct = default);

    /// <summary>
    /// Subscribe to a subject and provide the full NatsMsg (with Data, ReplyTo, Headers, etc.).
    /// This lets you handle replies manually.
    /// </summary>
    public Task<IDisposable> SubscribeWithReplyAsync<T>(string subject,
                                                        Func<NatsMsg<T>, Task> handler,
                                                        string? deviceId = null,
                                                        CancellationToken ct = default);

    // Unsubscribe methods
    public Task UnsubscribeAsync(string subject, CancellationToken ct = default);
    /// <summary>
    /// Removes every subscription that was registered with this device ID.
    /// </summary>
    public Task UnsubscribeByDeviceAsync(string deviceId, CancellationToken ct = default);
}
