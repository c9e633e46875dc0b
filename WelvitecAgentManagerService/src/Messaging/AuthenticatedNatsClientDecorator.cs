using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Providers;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welvitec.AgentManager.Service.Messaging;

/// <summary>
/// Decorator for INatsClientManager that automatically injects JWT authentication headers
/// Used only for peripheral device messaging to WIB server.
/// 
/// Supports two modes:
/// 1. Gateway/Forwarded Mode: Uses JwtProvider to look up JWT by deviceId (for forwarded peripherals)
/// 2. Direct Connection Mode: Uses stored JWT directly (for unforwarded peripherals connecting directly to WIB)
/// </summary>
public class AuthenticatedNatsClientDecorator : INatsClientManager
{
    private readonly INatsClientManager _inner;
    /// <summary>
    /// Exactly one of _jwtProvider and _jwt is set, depending on which constructor ran.
    /// </summary>
    private readonly PeripheralJwtProvider? _jwtProvider;
    private readonly string? _jwt; // Direct JWT for unforwarded peripherals
    private readonly string _deviceId;
    private readonly ILogger<AuthenticatedNatsClientDecorator> _logger;

    /// <summary>
    /// Creates a decorator that uses JwtProvider to look up JWT by deviceId (Gateway/Forwarded mode)
    /// </summary>
    public AuthenticatedNatsClientDecorator(
        INatsClientManager inner,
        PeripheralJwtProvider jwtProvider,
        string deviceId,
        ILogger<AuthenticatedNatsClientDecorator> logger)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _jwtProvider = jwtProvider ?? throw new ArgumentNullException(nameof(jwtProvider));
        _deviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _logger.LogDebug(
            "Created AuthenticatedNatsClientDecorator for peripheral device {DeviceId}",
            _deviceId);
    }

    /// <summary>
    /// Creates a decorator that uses a direct JWT (Direct Connection mode - unforwarded peripheral)
    /// </summary>
    public AuthenticatedNatsClientDecorator(
        INatsClientManager inner,
        string jwt,
        ILogger<AuthenticatedNatsClientDecorator> logger)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _jwt = jwt ?? throw new ArgumentNullException(nameof(jwt));
        // Direct mode has no real device id; this fixed value only appears in log and exception
        // messages.
        _deviceId = "direct-jwt"; // Placeholder for direct JWT mode
    }

    /// <summary>
    /// Publishes a message with JWT authentication header
    /// </summary>
    public async Task PublishAsync<T>(string subject, T data, NatsHeaders? headers, CancellationToken ct)
    {
        // Determine which JWT to use
        string? jwt = null;
        
        // The stored JWT takes precedence; the provider is consulted on each publish, so a JWT
        // refreshed in the provider is picked up without rebuilding the decorator.
        if (_jwt != null)
        {
            // Direct Connection Mode: Use stored JWT directly
            jwt = _jwt;
        }
        else if (_jwtProvider != null)
        {
            // Gateway/Forwarded Mode: Look up JWT by deviceId
            jwt = _jwtProvider.GetJwt(_deviceId);
        }
        else
        {
            // Reached only if neither constructor populated a JWT source.
            throw new InvalidOperationException("Neither JWT nor JwtProvider is available");
        }
        // Publishing without a JWT is refused with an exception instead of sending an
        // unauthenticated message.
        if (string.IsNullOrEmpty(jwt))
        {
            _logger.LogError(
                "Cannot publish for peripheral device {DeviceId}: JWT not found. Subject: {Subject}",
                _deviceId, subject);
            throw new InvalidOperationException(
                $"JWT not available for peripheral device {_deviceId}. Cannot publish to subject '{subject}'.");
        }

        // Add authentication header, preserving any existing headers
        headers ??= new NatsHeaders();
        // Overwrites any Authorization header the caller supplied, while keeping all other headers
        // in the passed collection; a caller-owned headers object is modified in place.
        headers["Authorization"] = $"NATS_JWT {jwt}";

        _logger.LogTrace(
            "Added JWT authentication header for peripheral device {DeviceId} publishing to subject {Subject}",
            _deviceId, subject);

        // Delegate to inner client
        await _inner.PublishAsync(subject, data, headers, ct).ConfigureAwait(false);

        // Guarded so typeof(T).Name is evaluated only when debug logging is enabled.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug(
                "Published authenticated message for device {DeviceId} to subject {Subject}, DataType: {DataType}",
                _deviceId, subject, typeof(T).Name);
        }
    }

    /// <summary>
    /// Convenience overload for PublishAsync without headers (calls the main overload with null headers)
    /// </summary>
    public Task PublishAsync<T>(string subject, T data, CancellationToken ct)
        => PublishAsync(subject, data, headers: null, ct);

    // Forward all other INatsClientManager methods to inner client unchanged
    public bool IsConnected => _inner.IsConnected;

    /// <summary>
    /// Handlers are attached to the inner client directly, so unsubscribing must go through the
    /// same decorator or the inner client.
    /// </summary>
    public event EventHandler? Connected
    {
        add => _inner.Connected += value;
        remove => _inner.Connected -= value;
    }

    public event EventHandler? Disconnected
    {
        add => _inner.Disconnected += value;
        remove => _inner.Disconnected -= value;
    }

    public event EventHandler? Reconnected
    {
        add => _inner.Reconnected += value;
        remove => _inner.Reconnected -= value;
    }

    /// <summary>
    /// Connection and subscriptions pass through without JWT injection; only publishing is
    /// authenticated.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct) 
        => _inner.ConnectAsync(ct);

    public Task<IDisposable> SubscribeAsync<T>(string subject, Func<T, Task> handler, string? deviceId = null, CancellationToken ct = default) 
        => _inner.SubscribeAsync(subject, handler, deviceId, ct);

    public Task<IDisposable> SubscribeWithReplyAsync<T>(string subject, Func<T, string, Task> handler, string? deviceId = null, CancellationToken ct = default)  
        => _inner.SubscribeWithReplyAsync(subject, handler, deviceId, ct);

    public Task<IDisposable> SubscribeWithReplyAsync<T>(string subject, Func<NatsMsg<T>, Task> handler, string? deviceId = null, CancellationToken ct = default)
        => _inner.SubscribeWithReplyAsync(subject, handler, deviceId, ct);

    public Task UnsubscribeAsync(string subject, CancellationToken ct = default) 
        => _inner.UnsubscribeAsync(subject, ct);

    public Task UnsubscribeByDeviceAsync(string deviceId, CancellationToken ct = default)
        => _inner.UnsubscribeByDeviceAsync(deviceId, ct);
}
