using System;
using System.Linq;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Welvitec.AgentManager.Service.Providers
{
    /// <summary>
    /// DeviceId and OrgId come from the first and second non-empty lines of the registration file.
    /// </summary>
    public record RegistrationData(string DeviceId, string OrgId);

    public class RegistrationDataProvider : IRegistrationDataProvider, IDisposable
    {
        private readonly ILogger<RegistrationDataProvider> _logger;
        private readonly RegistrationWatcher _watcher;
        private readonly RegistrationOptions _options;

        private RegistrationData? _current;
        /// <summary>
        /// Fixed at construction; if the file appears or changes later, events are still matched
        /// against this id.
        /// </summary>
        private readonly string _computeDeviceId;

        private readonly object _sync = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="RegistrationDataProvider"/> class.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="watcher">The registration watcher to monitor compute device registrations.</param>
        /// <param name="options">The registration options configuration.</param>
        public RegistrationDataProvider(
            ILogger<RegistrationDataProvider> logger,
            RegistrationWatcher watcher,
            IOptions<RegistrationOptions> options)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));

            // Get compute device ID
            _computeDeviceId = GetComputeDeviceId();

            // Subscribe to registration events
            _watcher.Registered += OnRegistered;
            _watcher.Unregistered += OnUnregistered;

            // Load data if compute device is already registered
            if (_watcher.IsRegistered(_computeDeviceId))
            {
                LoadRegistrationData();
            }
        }

        /// <summary>
        /// Gets the current registration data, or null if not available.
        /// </summary>
        public RegistrationData? Current
        {
            get
            {
                lock (_sync)
                    return _current;
            }
        }

        /// <summary>
        /// Reloads registration data from disk if available.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>A completed task containing the reloaded registration data or null if unavailable.</returns>
        public Task<RegistrationData?> ReloadAsync(CancellationToken ct = default)
        {
            // Runs synchronously on the caller's thread; ct is not observed.
            LoadRegistrationData();
            return Task.FromResult(Current);
        }

        private void OnRegistered(object? sender, DeviceRegistrationEventArgs e)
        {
            if (string.Equals(e.DeviceId, _computeDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("RegistrationDataProvider detected compute device registration. Reloading data.");
                LoadRegistrationData();
            }
            else
            {
                _logger.LogTrace("Registration event for {deviceId} ignored (not compute device).", e.DeviceId);
            }
        }

        private void OnUnregistered(object? sender, DeviceRegistrationEventArgs e)
        {
            if (string.Equals(e.DeviceId, _computeDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("RegistrationDataProvider detected compute device unregistration. Clearing data.");
                ClearData();
            }
            else
            {
                _logger.LogTrace("Unregistration event for {deviceId} ignored (not compute device).", e.DeviceId);
            }
        }

        private void LoadRegistrationData()
        {
            try
            {
                // The file name comes from options, as in GetComputeDeviceId.
                var bwpidsPath = Path.Combine(_options.DataDirectory, _options.BWPIDFile ?? string.Empty);

                // A missing or unreadable file keeps the previous _current instead of clearing it.
                if (!File.Exists(bwpidsPath))
                {
                    _logger.LogWarning("bwpids.txt not found, cannot load registration data.");
                    return;
                }

                var lines = Helpers.RegistrationFileHelper.ReadLinesWithRetry(bwpidsPath, _logger, nameof(RegistrationDataProvider));
                if (lines == null)
                {
                    _logger.LogWarning("Could not read bwpids.txt after retries. Registration data unavailable.");
                    return;
                }

                // Blank and whitespace lines are skipped, so the two values need not sit on the
                // first two lines.
                var nonEmpty = lines.Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToArray();

                if (nonEmpty.Length < 2)
                {
                    _logger.LogWarning("bwpids.txt does not contain the expected values.");
                    return;
                }

                // Read all non-empty lines
                var deviceId = nonEmpty[0];
                var orgId = nonEmpty[1];
                var reg = new RegistrationData(deviceId, orgId);

                // Only the assignment is locked; readers of Current see either the old or the new
                // record, never a partly built one.
                lock (_sync)
                {
                    _current = reg;
                }

                _logger.LogInformation("Loaded RegistrationData: DeviceId={deviceId}, OrgId={orgId}", deviceId, orgId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading registration data.");
            }
        }

        private void ClearData()
        {
            lock (_sync)
            {
                _current = null;
            }
        }

        /// <summary>
        /// Attempts to determine the compute device ID from bwpids.txt or fallback to hostname.
        /// </summary>
        /// <returns>The compute device identifier string.</returns>
        private string GetComputeDeviceId()
        {
            try
            {
                // First try to get the 'official' compute device ID from the configured bwpids file
                var bwpidsPath = Path.Combine(_options.DataDirectory, _options.BWPIDFile ?? RegistrationFileNames.BwpIds);
                if (File.Exists(bwpidsPath))
                {
                    var lines = Helpers.RegistrationFileHelper.ReadLinesWithRetry(bwpidsPath, _logger, nameof(GetComputeDeviceId));

                    // As in LoadRegistrationData, the first non-blank line is the device id.
                    if (lines != null && lines.Length >= 1)
                    {
                        var deviceId = lines.Select(l => l.Trim()).FirstOrDefault(l => !string.IsNullOrEmpty(l)) ?? string.Empty;
                        if (!string.IsNullOrEmpty(deviceId))
                        {
                            _logger.LogDebug("Compute device ID resolved from bwpids.txt: {deviceId}", deviceId);
                            return deviceId;
                        }
                    }
                }

                // Fallback to hostname
                var hostname = Dns.GetHostName();
                _logger.LogDebug("Compute device ID resolved from hostname: {deviceId}", hostname);
                return hostname;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not determine compute device ID. Using hostname as fallback.");
                // If Dns.GetHostName is what threw, it is called again here and that exception
                // escapes the constructor.
                return Dns.GetHostName();
            }
        }

        /// <summary>
        /// Unsubscribes from registration watcher events.
        /// Call this method when disposing of the provider.
        /// </summary>
        public void Dispose()
        {
            _watcher.Registered -= OnRegistered;
            _watcher.Unregistered -= OnUnregistered;
        }
    }
}
