using System;
using System.Collections.Concurrent;
using System.IO;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Providers
{
    /// <summary>
    /// Provides JWT tokens for peripheral devices by reading stored credentials files.
    /// </summary>
    public class PeripheralJwtProvider : IDisposable
    {
        private readonly ConcurrentDictionary<string, string> _jwtCache;
        private readonly RegistrationWatcher _watcher;
        private readonly RegistrationOptions _options;
        private readonly ILogger<PeripheralJwtProvider> _logger;
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="PeripheralJwtProvider"/> class.
        /// </summary>
        /// <param name="watcher">The registration watcher service.</param>
        /// <param name="options">Registration configuration options.</param>
        /// <param name="logger">Logger instance.</param>
        public PeripheralJwtProvider(
            RegistrationWatcher watcher,
            IOptions<RegistrationOptions> options,
            ILogger<PeripheralJwtProvider> logger)
        {
            // The cache ignores case, so device ids differing only in case share one JWT entry.
            _jwtCache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Subscribe to registration and unregistration events
            _watcher.Registered += OnDeviceRegistered;
            // Subscribing before the preload means a registration that arrives during the preload
            // is still handled.
            _watcher.Unregistered += OnDeviceUnregistered;

            // Preload JWTs for existing registered devices
            LoadExistingPeripheralJwts();
        }

        /// <summary>
        /// Retrieves the JWT for the specified device ID.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns>The JWT if found; otherwise, null.</returns>
        public string? GetJwt(string deviceId)
        {
            // Returns null without touching the cache or disk for null, empty or whitespace ids.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                _logger.LogWarning("GetJwt called with null or empty deviceId");
                return null;
            }

            // First try cache
            if (_jwtCache.TryGetValue(deviceId, out var cachedJwt))
            {
                _logger.LogTrace("JWT retrieved from cache for device {DeviceId}", deviceId);
                return cachedJwt;
            }

            // A miss reads the file on every call until a JWT is cached; misses themselves are not
            // cached.
            _logger.LogDebug("JWT not in cache for device {DeviceId}. Attempting to load from credentials.creds file.", deviceId);
            
            // Fallback to file loading
            return TryLoadJwtFromCredentialsFile(deviceId);
        }

        /// <summary>
        /// Handles device registration events to load JWT tokens.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The registration event arguments.</param>
        private void OnDeviceRegistered(object? sender, DeviceRegistrationEventArgs e)
        {
            try
            {
                // Only process peripheral devices
                if (!_options.IsPeripheralDevice(e.DeviceId))
                {
                    _logger.LogTrace("Ignoring registration event for non-peripheral device {DeviceId}", e.DeviceId);
                    return;
                }

                _logger.LogInformation("Peripheral device {DeviceId} registered. Loading JWT from credentials.creds.", e.DeviceId);
                // Reloading on each registration replaces any cached JWT, so a re-registration
                // with new credentials takes effect.
                _ = TryLoadJwtFromCredentialsFile(e.DeviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling registration event for device {DeviceId}", e.DeviceId);
            }
        }

        /// <summary>
        /// Handles device unregistration events to remove JWT tokens from cache.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The unregistration event arguments.</param>
        private void OnDeviceUnregistered(object? sender, DeviceRegistrationEventArgs e)
        {
            try
            {
                // Remove from cache regardless of device type for cleanup
                if (_jwtCache.TryRemove(e.DeviceId, out _))
                {
                    _logger.LogInformation("Removed JWT from cache for unregistered device {DeviceId}", e.DeviceId);
                }
                else
                {
                    _logger.LogTrace("No cached JWT found for unregistered device {DeviceId}", e.DeviceId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling unregistration event for device {DeviceId}", e.DeviceId);
            }
        }

        /// <summary>
        /// Attempts to load a JWT from a device's credentials.creds file and cache it.
        /// </summary>
        /// <param name="deviceId">The device identifier.</param>
        /// <returns>The JWT if successfully loaded; otherwise, null.</returns>
        private string? TryLoadJwtFromCredentialsFile(string deviceId)
        {
            try
            {
                var deviceDataDirectory = _options.GetDeviceDataDirectory(deviceId);
                var credentialsFilePath = Path.Combine(deviceDataDirectory, RegistrationFileNames.Credentials);

                if (!File.Exists(credentialsFilePath))
                {
                    _logger.LogWarning("Credentials file not found for peripheral device {DeviceId} at path: {Path}", 
                        deviceId, credentialsFilePath);
                    return null;
                }

                var lines = Helpers.RegistrationFileHelper.ReadLinesWithRetry(credentialsFilePath, _logger, nameof(PeripheralJwtProvider));
                // Null means the retrying read gave up; an empty array means the file has no
                // lines. Both return null.
                if (lines == null || lines.Length == 0)
                {
                    _logger.LogWarning("Credentials file is empty or could not be read for device {DeviceId}", deviceId);
                    return null;
                }

                // Joining the lines back together lets the markers be found even when the JWT
                // spans several lines.
                var content = string.Join(Environment.NewLine, lines);
                var jwtStartMarker = "-----BEGIN NATS USER JWT-----";
                // The end marker has six dashes on each side, unlike the five on the start marker;
                // matching is exact and ordinal.
                var jwtEndMarker = "------END NATS USER JWT------";
                
                var startIndex = content.IndexOf(jwtStartMarker, StringComparison.Ordinal);
                var endIndex = content.IndexOf(jwtEndMarker, StringComparison.Ordinal);
                
                // Uses the first match of each marker; an end marker placed before the start
                // marker counts as bad format.
                if (startIndex < 0 || endIndex < 0 || endIndex <= startIndex)
                {
                    _logger.LogWarning("Invalid credentials file format for device {DeviceId} at {Path}. Missing JWT markers.", 
                        deviceId, credentialsFilePath);
                    return null;
                }

                // The length is measured from the end of the start marker to the start of the end
                // marker; trimming removes the line breaks around the token.
                var jwt = content.Substring(startIndex + jwtStartMarker.Length, endIndex - startIndex - jwtStartMarker.Length).Trim();
                if (string.IsNullOrWhiteSpace(jwt))
                {
                    _logger.LogWarning("JWT content is empty for device {DeviceId}", deviceId);
                    return null;
                }

                // Cache the JWT for future use
                _jwtCache[deviceId] = jwt;
                _logger.LogDebug("Successfully loaded and cached JWT for device {DeviceId} from credentials.creds at {Path}", 
                    deviceId, credentialsFilePath);

                return jwt;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load JWT from credentials.creds file for device {DeviceId}", deviceId);
                return null;
            }
        }

        /// <summary>
        /// Preloads JWTs for peripheral devices that are currently registered.
        /// Called during initialization to handle devices registered before the service startup.
        /// </summary>
        private void LoadExistingPeripheralJwts()
        {
            try
            {
                // Expects one subdirectory per peripheral, named by device id, under
                // DataDirectory/PeripheralsDirectory.
                var peripheralsDirectory = Path.Combine(_options.DataDirectory, _options.PeripheralsDirectory);

                if (!Directory.Exists(peripheralsDirectory))
                {
                    _logger.LogDebug("Peripherals directory does not exist at {Path}. No JWTs to preload.", peripheralsDirectory);
                    return;
                }

                var deviceDirectories = Directory.GetDirectories(peripheralsDirectory);
                _logger.LogInformation("Scanning {Count} peripheral device directories for JWT preloading", deviceDirectories.Length);

                foreach (var deviceDirectory in deviceDirectories)
                {
                    var deviceId = Path.GetFileName(deviceDirectory);
                    if (string.IsNullOrWhiteSpace(deviceId))
                        continue;

                    // Check if device is registered
                    if (_watcher.IsRegistered(deviceId))
                    {
                        // Only registered devices are preloaded; the others stay unloaded until
                        // GetJwt asks for them or they register.
                        TryLoadJwtFromCredentialsFile(deviceId);
                    }
                    else
                    {
                        _logger.LogTrace("Skipping JWT preload for device {DeviceId} (not registered)", deviceId);
                    }
                }

                _logger.LogInformation("JWT preloading complete. Cached {Count} peripheral device JWTs", _jwtCache.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error preloading peripheral JWTs during initialization");
            }
        }

        /// <summary>
        /// Gets the number of cached JWTs.
        /// </summary>
        public int CachedJwtCount => _jwtCache.Count;

        /// <summary>
        /// Releases all resources used by the PeripheralJwtProvider.
        /// </summary>
        public void Dispose()
        {
            // A second call does nothing, and _disposed is set even when unsubscribing throws.
            if (_disposed)
                return;

            try
            {
                // Unsubscribe from events
                _watcher.Registered -= OnDeviceRegistered;
                _watcher.Unregistered -= OnDeviceUnregistered;

                // Clear cache
                var clearedCount = _jwtCache.Count;
                _jwtCache.Clear();

                _logger.LogInformation("PeripheralJwtProvider disposed. Cleared {Count} cached JWTs", clearedCount);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error during PeripheralJwtProvider disposal");
            }

            _disposed = true;
        }
    }
}
