using NATS.Client.Core;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Providers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Messaging;

/// <summary>
/// Manages dual NATS client connections for different purposes.
/// - info NATS server (Discovery): Used for discovery and initial registration
/// - relay NATS server (Operations): Used for all operational messages after discovery
/// Supports per-device authenticated connections for peripheral devices using JWT.
/// </summary>
public class NatsConnectionManager : IAsyncDisposable
{
    private readonly NatsClientManager _natsInfoClient;
    private readonly NatsClientManager _natsRelayClient;
    private readonly ILogger<NatsConnectionManager> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly PeripheralJwtProvider _jwtProvider;
    private readonly RegistrationOptions _registrationOptions;
    private readonly NatsOptions _options;
    private bool _disposed;

    /// <summary>
    /// Event raised when info NATS server connects.
    /// </summary>
    public event EventHandler? NatsInfoConnected;

    /// <summary>
    /// Event raised when info NATS server disconnects.
    /// </summary>
    public event EventHandler? NatsInfoDisconnected;

    /// <summary>
    /// Event raised when relay NATS server connects.
    /// </summary>
    public event EventHandler? NatsRelayConnected;

    /// <summary>
    /// Event raised when relay NATS server disconnects.
    /// </summary>
    public event EventHandler? NatsRelayDisconnected;

    /// <summary>
    /// Event raised when info NATS server reconnects after a disconnection.
    /// </summary>
    public event EventHandler? NatsInfoReconnected;

    /// <summary>
    /// Event raised when relay NATS server reconnects after a disconnection.
    /// </summary>
    public event EventHandler? NatsRelayReconnected;

    /// <summary>
    /// Gets whether the info NATS server (Discovery) is connected.
    /// </summary>
    public bool IsNatsInfoConnected => _natsInfoClient?.IsConnected ?? false;

    /// <summary>
    /// Gets whether the relay NATS server (Operations) is connected.
    /// </summary>
    public bool IsNatsRelayConnected => _natsRelayClient?.IsConnected ?? false;

    /// <summary>
    /// Both clients are built here but not connected; ConnectAllAsync must be called before either
    /// is usable.
    /// </summary>
    public NatsConnectionManager(
        IOptions<NatsOptions> options,
        ILogger<NatsConnectionManager> logger,
        ILoggerFactory loggerFactory,
        PeripheralJwtProvider jwtProvider,
        IOptions<RegistrationOptions> registrationOptions)
    {
        // The full options are kept for the two server URLs; each client gets its own copy with
        // only NatsUrl changed.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));

        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _jwtProvider = jwtProvider ?? throw new ArgumentNullException(nameof(jwtProvider));
        _registrationOptions = registrationOptions?.Value ?? throw new ArgumentNullException(nameof(registrationOptions));

        // Unreachable, because the null check above already threw for a null loggerFactory.
        if (loggerFactory == null)
        {
            throw new ArgumentNullException(nameof(loggerFactory));
        }

        // A blank URL fails here at construction instead of later inside a client connect.
        if (string.IsNullOrWhiteSpace(_options.NatsInfoServerUrl))
        {
            throw new InvalidOperationException("NatsOptions.NatsInfoServerUrl must be configured.");
        }

        if (string.IsNullOrWhiteSpace(_options.NatsRelayServerUrl))
        {
            throw new InvalidOperationException("NatsOptions.NatsRelayServerUrl must be configured.");
        }

        _logger.LogInformation("Initializing NatsConnectionManager. Discovery={discovery}, Operations={operations}",
            _options.NatsInfoServerUrl, _options.NatsRelayServerUrl);

        // Both clients share the same timeout/reconnect policy. Only the server URL differs:
        // the Discovery client reaches the info/discovery server and the Operations client reaches
        // the relay/message server. Clone per-client options so later configuration changes are isolated.
        var infoOptions = Microsoft.Extensions.Options.Options.Create(new NatsOptions
        {
            NatsUrl = _options.NatsInfoServerUrl,
            ConnectionRetryCount = _options.ConnectionRetryCount,
            MetricsPublishIntervalSec = _options.MetricsPublishIntervalSec,
            DeviceInfoPublishIntervalSec = _options.DeviceInfoPublishIntervalSec
        });

        var relayOptions = Microsoft.Extensions.Options.Options.Create(new NatsOptions
        {
            NatsUrl = _options.NatsRelayServerUrl,
            ConnectionRetryCount = _options.ConnectionRetryCount,
            MetricsPublishIntervalSec = _options.MetricsPublishIntervalSec,
            DeviceInfoPublishIntervalSec = _options.DeviceInfoPublishIntervalSec
        });

        // The two clients are owned by this manager and disposed with it; callers get references,
        // never ownership.
        _natsInfoClient = new NatsClientManager(infoOptions, loggerFactory.CreateLogger<NatsClientManager>());
        _natsRelayClient = new NatsClientManager(relayOptions, loggerFactory.CreateLogger<NatsClientManager>());

        // Wire up events and propagate to this object's events
        _natsInfoClient.Connected += (s, e) =>
        {
            _logger.LogInformation("Discovery NATS server connected (4222).");
            NatsInfoConnected?.Invoke(this, e);
        };

        _natsInfoClient.Disconnected += (s, e) =>
        {
            _logger.LogWarning("Discovery NATS server disconnected (4222).");
            NatsInfoDisconnected?.Invoke(this, e);
        };

        _natsInfoClient.Reconnected += (s, e) =>
        {
            _logger.LogInformation("Discovery NATS server reconnected (4222).");
            NatsInfoReconnected?.Invoke(this, e);
        };

        _natsRelayClient.Connected += (s, e) =>
        {
            _logger.LogInformation("Operations NATS server connected (4224).");
            NatsRelayConnected?.Invoke(this, e);
        };

        _natsRelayClient.Disconnected += (s, e) =>
        {
            _logger.LogWarning("Operations NATS server disconnected (4224).");
            NatsRelayDisconnected?.Invoke(this, e);
        };

        _natsRelayClient.Reconnected += (s, e) =>
        {
            _logger.LogInformation("Operations NATS server reconnected (4224).");
            NatsRelayReconnected?.Invoke(this, e);
        };
    }

    /// <summary>
    /// Gets the NATS client for discovery operations (port 4222).
    /// Used by DeviceManager and services that need to communicate with the discovery server.
    /// </summary>
    /// <returns>The INatsClientManager instance for the discovery server.</returns>
    public INatsClientManager GetNatsInfoClient()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NatsConnectionManager));
        }

        return _natsInfoClient;
    }

    /// <summary>
    /// Gets the NATS client for operational messages (port 4224) for a peripheral device.
    /// Returns an authenticated decorator that automatically injects the device's JWT.
    /// </summary>
    /// <param name="deviceId">The serial number of the peripheral device.</param>
    /// <returns>An INatsClientManager with automatic JWT authentication.</returns>
    public INatsClientManager GetNatsRelayClientForDevice(string deviceId)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NatsConnectionManager));
        }

        // A blank deviceId falls back to the shared unsigned client instead of throwing, so such
        // traffic goes out without a device token.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            _logger.LogWarning("GetNatsRelayClientForDevice called with null/empty deviceId. Returning plain client.");
            return _natsRelayClient;
        }

        // Check if this is a peripheral device
        if (_registrationOptions.IsPeripheralDevice(deviceId))
        {
            _logger.LogDebug("Creating authenticated NATS relay client for peripheral device {DeviceId}", deviceId);

            // Return authenticated decorator that injects JWT on every message
            return new AuthenticatedNatsClientDecorator(
                _natsRelayClient,
                _jwtProvider,
                deviceId,
                _loggerFactory.CreateLogger<AuthenticatedNatsClientDecorator>());
        }

        // Compute device - return plain shared client
        _logger.LogTrace("Returning plain NATS relay client for compute device {DeviceId}", deviceId);
        return _natsRelayClient;
    }

    /// <summary>
    /// Gets the operations NATS client (port 4224) for a device identified by a <see cref="DeviceContext"/>.
    /// Returns an authenticated decorator backed by the device's JWT when the context
    /// belongs to a registered peripheral, or the plain shared relay client otherwise.
    /// </summary>
    /// <param name="deviceContext">The device context (serial number, JWT, peripheral flag).</param>
    public INatsClientManager GetNatsRelayClientForDeviceContext(DeviceContext? deviceContext)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NatsConnectionManager));
        }

        if (deviceContext == null)
        {
            _logger.LogWarning("GetNatsRelayClientForDeviceContext called with null deviceContext. Returning plain client.");
            return _natsRelayClient;
        }

        // Check if this is a peripheral device using the context
        if (deviceContext.IsPeripheral && !string.IsNullOrWhiteSpace(deviceContext.Jwt))
        {
            _logger.LogDebug("Creating authenticated NATS relay client for peripheral: Serial={serial}, DeviceId={deviceId}",
                deviceContext.SerialNumber, deviceContext.DeviceId ?? "unregistered");

            // Return authenticated decorator that injects JWT on every message
            return new AuthenticatedNatsClientDecorator(
                _natsRelayClient,
                deviceContext.Jwt,
                _loggerFactory.CreateLogger<AuthenticatedNatsClientDecorator>());
        }

        // Compute device - return plain shared client
        _logger.LogTrace("Returning plain NATS relay client for device: Serial={serial}, IsPeripheral={isPeripheral}, HasJwt={hasJwt}",
            deviceContext.SerialNumber, deviceContext.IsPeripheral, !string.IsNullOrWhiteSpace(deviceContext.Jwt));
        return _natsRelayClient;
    }

    /// <summary>
    /// Gets the NATS client for operational messages (port 4224).
    /// Used for compute device communication.
    /// For peripheral device communication, use GetNatsRelayClientForDevice(deviceId).
    /// </summary>
    /// <returns>The plain INatsClientManager instance for operational messages.</returns>
    public INatsClientManager GetNatsRelayClient()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NatsConnectionManager));
        }

        return _natsRelayClient;
    }

    /// <summary>
    /// Connects both clients to their respective servers.
    /// </summary>
    public async Task ConnectAllAsync(CancellationToken ct = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NatsConnectionManager));
        }

        _logger.LogInformation("Connecting to both NATS servers...");

        // The outer catch only logs and rethrows what the info step throws; the relay step never
        // reaches it.
        try
        {
            // Connect to both servers
            try
            {
                // Discovery is required: a failure here aborts startup and the relay connect is
                // never attempted.
                await _natsInfoClient.ConnectAsync(ct).ConfigureAwait(false);
                _logger.LogInformation("Info NATS server connected (4222) at {Url}", _options.NatsInfoServerUrl);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to connect to info NATS server at {Url}. Discovery will not work.", _options.NatsInfoServerUrl);
                throw;
            }

            try
            {
                // The relay is optional at startup; a failure is logged and ConnectAllAsync still
                // returns normally with the relay disconnected.
                await _natsRelayClient.ConnectAsync(ct).ConfigureAwait(false);
                _logger.LogInformation("Relay NATS server connected (4224) at {Url}", _options.NatsRelayServerUrl);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Relay NATS server at {Url} not available. Background monitor will retry connection.", _options.NatsRelayServerUrl);
                // Continue - BackgroundMonitorService will reconnect when relay is available
            }

            _logger.LogInformation("NATS connection status: Info={InfoConnected} ({InfoUrl}), Relay={RelayConnected} ({RelayUrl})",
                _natsInfoClient.IsConnected, _options.NatsInfoServerUrl,
                _natsRelayClient.IsConnected, _options.NatsRelayServerUrl);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to NATS servers.");
            throw;
        }
    }

    /// <summary>
    /// Disconnects both clients from their servers.
    /// </summary>
    public async Task DisconnectAllAsync()
    {
        // This does not set _disposed, so the getters still return the now-disposed clients
        // afterwards.
        _logger.LogInformation("Disconnecting from both NATS servers...");

        var disconnectTasks = new List<Task>();

        // Both clients are disposed, connected or not, so one that is down at this moment does not
        // keep reconnecting. Task.Run lets both disposals proceed in parallel, so one slow server
        // does not hold up the other.
        disconnectTasks.Add(Task.Run(() => _natsInfoClient.DisposeAsync().AsTask()));
        disconnectTasks.Add(Task.Run(() => _natsRelayClient.DisposeAsync().AsTask()));

        await Task.WhenAll(disconnectTasks).ConfigureAwait(false);

        _logger.LogInformation("Disconnected from NATS servers.");
    }

    /// <summary>
    /// Disposes all resources used by this manager.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _logger.LogInformation("Disposing NatsConnectionManager...");

        // Both disposals share one try, so if the info client throws, the relay client is not
        // disposed.
        try
        {
            if (_natsInfoClient != null)
            {
                await _natsInfoClient.DisposeAsync().ConfigureAwait(false);
            }

            if (_natsRelayClient != null)
            {
                await _natsRelayClient.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing NATS clients.");
        }

        // The flag is set even after a disposal error, so a second call will not retry.
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
