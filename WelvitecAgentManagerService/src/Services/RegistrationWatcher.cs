/*
 * Tracks whether a compute device and its peripherals are registered by checking files under a
 * data directory, and raises Registered or Unregistered only when a device's state flips. Three
 * sources start checks: a recursive file watcher whose events are mapped to a device ID and
 * delayed 200 ms, a poll loop that rescans every device each interval, and one full scan at
 * startup. Every check goes through CheckAndRaiseIfNeeded, where a per-device sequence number
 * taken under one lock makes the most recently started check the one that decides. A second
 * watcher on workplace-config.json only forwards a delayed ConfigFileChanged notification, and
 * StopAsync cancels pending work and clears all cached state.
 */
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System.Net;

namespace Welvitec.AgentManager.Service.Services;

public class RegistrationWatcher : BackgroundService
{
    private readonly ILogger<RegistrationWatcher> _logger;
    private readonly RegistrationOptions _options;
    /// <summary>
    /// Wait between a file event and the check it triggers, giving writers 200 ms before the device
    /// files are read.
    /// </summary>
    private const int FileSystemEventDebounceDelayMs = 200;

    private FileSystemWatcher? _watcher;
    private FileSystemWatcher? _configWatcher;
    /// <summary>
    /// Guards the three collections below and _checkCount, which are reached from watcher threads,
    /// debounce tasks and the poll loop.
    /// </summary>
    private readonly object _sync = new object();
    /// <summary>
    /// Last decided state per device; a missing key counts as unregistered. Keys here compare
    /// case-sensitively, unlike _knownPeripheralIds.
    /// </summary>
    private readonly Dictionary<string, bool> _deviceRegistrationStates = new Dictionary<string, bool>();
    /// <summary>
    /// IDs seen under the peripherals folder, matched case-insensitively. Entries are only removed
    /// in StopAsync, so a peripheral whose folder vanished keeps being rechecked on every poll.
    /// </summary>
    private readonly HashSet<string> _knownPeripheralIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sequence number of the newest check started for each device, drawn from _checkCount.
    /// </summary>
    private readonly Dictionary<string, int> _latestCheck = new Dictionary<string, int>();
    private int _checkCount;

    private CancellationTokenSource? _shutdownCts;

    /// <summary>
    /// Handlers run on the thread pool outside the lock, so they may run concurrently with each
    /// other and with further checks.
    /// </summary>
    public event EventHandler<DeviceRegistrationEventArgs>? Registered;
    public event EventHandler<DeviceRegistrationEventArgs>? Unregistered;
    public event EventHandler? ConfigFileChanged;

    /// <summary>
    /// A device never checked, or checked and found unregistered, reports false.
    /// </summary>
    public bool IsRegistered(string deviceId)
    {
        lock (_sync)
        {
            return _deviceRegistrationStates.TryGetValue(deviceId, out var isReg) && isReg;
        }
    }

    public RegistrationWatcher(ILogger<RegistrationWatcher> logger, IOptions<RegistrationOptions> options)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns at once; the watchers and the detached poll loop do the work. Failures creating the
    /// directory or either watcher are only logged, so the service keeps running with whatever
    /// parts did start.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("RegistrationWatcher starting. DataDirectory={dir}", _options.DataDirectory);

        // Cancelled in StopAsync before the host token is, so pending debounce delays and event
        // raises stop first.
        _shutdownCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

        try
        {
            if (!Directory.Exists(_options.DataDirectory))
            {
                _logger.LogWarning("Registration data directory not found: {dir}. Creating it.", _options.DataDirectory);
                Directory.CreateDirectory(_options.DataDirectory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not ensure DataDirectory exists.");
        }

        try
        {
            _watcher = new FileSystemWatcher(_options.DataDirectory)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                IncludeSubdirectories = true,
                EnableRaisingEvents = true
            };

            // All four change kinds lead to the same device check, which rereads the files, so the
            // kind of change makes no difference.
            _watcher.Created += (s, e) => OnFsEvent(e);
            _watcher.Changed += (s, e) => OnFsEvent(e);
            _watcher.Deleted += (s, e) => OnFsEvent(e);
            _watcher.Renamed += (s, e) => OnFsEvent(e);

            _logger.LogInformation("FileSystemWatcher initialized with subdirectory monitoring enabled.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create FileSystemWatcher for {dir}", _options.DataDirectory);
        }

        // Add a watcher for the config file change
        try
        {
            var configFileName = "workplace-config.json";
            var configPath = Path.Combine(_options.DataDirectory, configFileName);

            // Watches only this file name at the top level. The main watcher sees the same file
            // and maps it to the compute device, so a config edit also triggers a compute-device
            // check.
            _configWatcher = new FileSystemWatcher(_options.DataDirectory, configFileName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };

            _configWatcher.Created += (s, e) => OnConfigFileEvent(e);
            _configWatcher.Changed += (s, e) => OnConfigFileEvent(e);
            _configWatcher.Deleted += (s, e) => OnConfigFileEvent(e);
            _configWatcher.Renamed += (s, e) => OnConfigFileEvent(e);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create FileSystemWatcher for config file in {dir}", _options.DataDirectory);
        }

        // Not awaited; it uses the host token rather than _shutdownCts and ends when base
        // StopAsync cancels that token.
        _ = Task.Run(() => PollLoopAsync(stoppingToken), stoppingToken);

        // May overlap the poll loop's first pass; the sequence numbers in CheckAndRaiseIfNeeded
        // settle which result stands.
        CheckAllDevicesAndRaiseIfNeeded();

        return Task.CompletedTask;
    }

    private void OnFsEvent(FileSystemEventArgs e)
    {
        // Don't process events if we're shutting down
        if (_shutdownCts?.IsCancellationRequested == true)
        {
            _logger.LogDebug("FS event ignored during shutdown: {change} {name}", e.ChangeType, e.Name);
            return;
        }

        _logger.LogDebug("FS event: {change} {name}", e.ChangeType, e.Name);

        var deviceId = DetermineDeviceIdFromPath(e.FullPath);
        if (deviceId != null)
        {
            _logger.LogDebug("File event for device {deviceId}: {fileName}", deviceId, e.Name);
            // Each event schedules its own check rather than resetting a shared timer, so a burst
            // of N events yields N checks about 200 ms later, and the last one started decides the
            // state.
            _ = DebounceAndCheckAsync(deviceId, _shutdownCts?.Token ?? CancellationToken.None);
        }
    }

    private async Task DebounceAndCheckAsync(string deviceId, CancellationToken ct)
    {
        try
        {
            await Task.Delay(FileSystemEventDebounceDelayMs, ct).ConfigureAwait(false);
            CheckAndRaiseIfNeeded(deviceId);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the delay skips the check entirely.
            _logger.LogDebug("Debounce cancelled for device {deviceId} during shutdown.", deviceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during debounced check for device {deviceId}.", deviceId);
        }
    }

    private void OnConfigFileEvent(FileSystemEventArgs e)
    {
        // Don't process events if we're shutting down
        if (_shutdownCts?.IsCancellationRequested == true)
        {
            _logger.LogDebug("Config file event ignored during shutdown: {change} {name}", e.ChangeType, e.Name);
            return;
        }
        _logger.LogInformation("Config file event: {change} {name}", e.ChangeType, e.Name);
        // Like file events, each config event starts its own delay, so a burst of events raises
        // ConfigFileChanged several times.
        _ = DebounceAndRaiseConfigChangedAsync(_shutdownCts?.Token ?? CancellationToken.None);
    }

    private async Task DebounceAndRaiseConfigChangedAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(FileSystemEventDebounceDelayMs, ct).ConfigureAwait(false);
            RaiseConfigFileChanged();
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Config file debounce cancelled during shutdown.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during debounced config file change notification.");
        }
    }

    // Poll loop - periodically checks device registration states and peripheral directories
    private async Task PollLoopAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Any exception other than cancellation ends the loop after logging; file events still
            // trigger checks afterwards.
            while (!stoppingToken.IsCancellationRequested)
            {
                CheckAllDevicesAndRaiseIfNeeded();
                // The interval is reread each pass and clamped to at least one second; e.g. a
                // PollIntervalSeconds of 0 or -5 polls every second.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _options.PollIntervalSeconds)), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Registration poll loop cancelled during shutdown.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error in registration poll loop.");
        }
    }

    // Check all registered or potential device registration states
    private void CheckAllDevicesAndRaiseIfNeeded()
    {
        // First, check compute device registration
        var computeDeviceId = GetComputeDeviceId();
        if (computeDeviceId != null)
        {
            CheckAndRaiseIfNeeded(computeDeviceId, isPeripheral: false);
        }

        // Second, actively scan peripheral directories for new registration files
        // that might have appeared since last poll
        var peripheralsPath = Path.Combine(_options.DataDirectory, _options.PeripheralsDirectory);
        // Each subfolder name under the peripherals folder is taken as a peripheral ID; e.g. a
        // subfolder named cam1 yields the ID cam1.
        if (Directory.Exists(peripheralsPath))
        {
            try
            {
                var peripheralDirs = Directory.GetDirectories(peripheralsPath);
                foreach (var dirPath in peripheralDirs)
                {
                    var deviceId = Path.GetFileName(dirPath);

                    // Always check registration state for peripherals found in the peripherals directory
                    lock (_sync)
                    {
                        // Recorded before the check so later event-driven checks, which pass no
                        // role, also treat this ID as a peripheral.
                        _knownPeripheralIds.Add(deviceId);
                    }
                    CheckAndRaiseIfNeeded(deviceId, isPeripheral: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error scanning peripheral directories.");
            }
        }

        // Finally, check already known peripherals whose directories might have been deleted
        List<string> knownPeripherals;
        // Copied under the lock so the checks run without holding it. If the peripherals folder
        // itself is gone, every known peripheral fails the existence test here and is rechecked.
        lock (_sync)
        {
            knownPeripherals = _knownPeripheralIds.ToList();
        }

        foreach (var id in knownPeripherals)
        {
            var expectedPath = Path.Combine(peripheralsPath, id);
            if (!Directory.Exists(expectedPath))
            {
                // Peripheral's directory disappeared so check and trigger unregistration
                CheckAndRaiseIfNeeded(id, isPeripheral: true);
            }
        }
    }

    // Check device registration state based on files within its data directory
    private void CheckAndRaiseIfNeeded(string deviceId, bool? isPeripheral = null)
    {
        bool peripheralFlag;
        // With no role given, membership in _knownPeripheralIds decides it; an ID not yet known is
        // checked as the compute device.
        if (isPeripheral.HasValue)
        {
            peripheralFlag = isPeripheral.Value;
        }
        else
        {
            lock (_sync)
            {
                peripheralFlag = _knownPeripheralIds.Contains(deviceId);
            }
        }

        int check;
        // Example: an event-driven check of cam1 takes number 7, then a poll check takes 8; if the
        // event check finishes last, it finds latest 8 and discards its result.
        lock (_sync)
        {
            _latestCheck[deviceId] = check = ++_checkCount;
        }
        // Files are read outside the lock so slow or retried reads don't block checks of other
        // devices.
        var isNowRegistered = ValidateRegistrationFiles(deviceId, peripheralFlag);

        lock (_sync)
        {
            // A check of this device that started later decides its state, not this older one.
            if (_latestCheck.TryGetValue(deviceId, out var latest) && latest != check) return;

            // A missing entry reads as false, so a device's first passing check raises Registered
            // and a first failing check raises nothing.
            _deviceRegistrationStates.TryGetValue(deviceId, out var previouslyRegistered);

            if (isNowRegistered && !previouslyRegistered)
            {
                _deviceRegistrationStates[deviceId] = true;
                _logger.LogInformation("RegistrationWatcher: device {deviceId} considered REGISTERED.", deviceId);

                // Called while holding the lock, but it only queues the handler, so subscribers
                // never run under the lock.
                RaiseRegistered(deviceId);
            }
            else if (!isNowRegistered && previouslyRegistered)
            {
                _deviceRegistrationStates[deviceId] = false;
                _logger.LogWarning("RegistrationWatcher: device {deviceId} considered UNREGISTERED.", deviceId);

                RaiseUnregistered(deviceId);
            }
            else
            {
                _logger.LogTrace("RegistrationWatcher state unchanged for {deviceId}. IsRegistered={reg}", deviceId, isNowRegistered);
            }
        }
    }

    private void RaiseRegistered(string deviceId)
    {
        // No notifications are queued once shutdown has begun.
        if (_shutdownCts?.IsCancellationRequested == true) return;
        _ = Task.Run(() =>
        {
            try
            {
                Registered?.Invoke(this, new DeviceRegistrationEventArgs(deviceId));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error invoking Registered event for device {deviceId}", deviceId);
            }
        });
    }

    private void RaiseUnregistered(string deviceId)
    {
        if (_shutdownCts?.IsCancellationRequested == true) return;
        _ = Task.Run(() =>
        {
            try
            {
                Unregistered?.Invoke(this, new DeviceRegistrationEventArgs(deviceId));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error invoking Unregistered event for device {deviceId}", deviceId);
            }
        });
    }

    private void RaiseConfigFileChanged()
    {
        if (_shutdownCts?.IsCancellationRequested == true) return;
        _ = Task.Run(() =>
        {
            try
            {
                ConfigFileChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error invoking ConfigFileChanged event");
            }
        });
    }

    /// <summary>
    /// Determine registration by looking for the required files and the BWPID file
    /// within the device's data directory, based on its Compute/Peripheral role.
    /// </summary>
    private bool ValidateRegistrationFiles(string deviceId, bool isPeripheral)
    {
        // A device counts as registered only if every required file exists and is readable and the
        // BWPID file has at least two non-blank lines. Any exception gives false, which flips a
        // registered device to unregistered.
        try
        {
            var deviceDir = _options.GetDeviceDataDirectory(deviceId, isPeripheral);

            foreach (var fileName in _options.RequiredFiles)
            {
                var filePath = Path.Combine(deviceDir, fileName);

                if (!File.Exists(filePath))
                {
                    _logger.LogDebug("Required file missing for {deviceId}: {file}", deviceId, filePath);
                    return false;
                }

                if (!RegistrationFileHelper.IsFileReadableWithRetry(filePath, _logger, deviceId))
                {
                    return false;
                }
            }

            var bwPath = Path.Combine(deviceDir, _options.BWPIDFile ?? string.Empty);
            if (File.Exists(bwPath))
            {
                var lines = RegistrationFileHelper.ReadLinesWithRetry(bwPath, _logger, deviceId);
                if (lines == null)
                {
                    _logger.LogWarning("Could not read bwpids.txt for {deviceId} after retries.", deviceId);
                    return false;
                }

                // Lines are trimmed and blanks dropped before counting; e.g. "A", "  ", "B" gives
                // two lines and passes, while "A" and an empty line gives one and fails.
                var nonEmpty = lines.Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToArray();
                if (nonEmpty.Length < 2)
                {
                    _logger.LogDebug("bwpids.txt for {deviceId} present but doesn't contain expected lines.", deviceId);
                    return false;
                }
            }
            else
            {
                _logger.LogDebug("bwpids.txt missing for {deviceId}.", deviceId);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating registration files for {deviceId}.", deviceId);
            return false;
        }
    }

    /// <summary>
    /// Resolve which device ID owns a changed file path by examining its location within the directory structure.
    /// </summary>
    private string? DetermineDeviceIdFromPath(string fullPath)
    {
        try
        {
            // Example: with DataDirectory D, the path D/<PeripheralsDirectory>/cam1/x.txt splits
            // into three segments and yields cam1; D/x.txt has one segment and yields the compute
            // ID; D/other/x.txt yields null.
            var relativePath = Path.GetRelativePath(_options.DataDirectory, fullPath);
            var segments = relativePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });

            // Files directly within DataDirectory must be for the compute device
            if (segments.Length == 1)
            {
                // Any single-segment path maps here, including the config file and the peripherals
                // folder itself.
                return GetComputeDeviceId();
            }

            // Files within a peripheral directory
            if (segments.Length >= 2 &&
                segments[0].Equals(_options.PeripheralsDirectory, StringComparison.OrdinalIgnoreCase))
            {
                var candidate = segments[1];
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    lock (_sync)
                    {
                        // Recording the ID here marks it as a peripheral before the delayed check
                        // reads the set.
                        _knownPeripheralIds.Add(candidate);
                    }
                    return candidate;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not determine device ID from path: {path}", fullPath);
            return null;
        }
    }

    /// <summary>
    /// Get the compute device ID from the registration files.
    /// </summary>
    private string? GetComputeDeviceId()
    {
        // The order is: the first non-blank line of the bwpids file in DataDirectory, then any
        // registered device not known as a peripheral, then the host name. A non-null ID is always
        // returned.
        try
        {
            // Unlike ValidateRegistrationFiles, this falls back to RegistrationFileNames.BwpIds
            // when BWPIDFile is null.
            var bwPath = Path.Combine(_options.DataDirectory, _options.BWPIDFile ?? RegistrationFileNames.BwpIds);
            if (File.Exists(bwPath))
            {
                // Use retry logic for concurrent access safety
                var lines = RegistrationFileHelper.ReadLinesWithRetry(bwPath, _logger, "COMPUTE");
                if (lines != null && lines.Length >= 1)
                {
                    var first = lines.Select(l => l.Trim()).FirstOrDefault(l => !string.IsNullOrEmpty(l)) ?? string.Empty;
                    if (!string.IsNullOrEmpty(first))
                    {
                        _logger.LogDebug("Compute device ID resolved from bwpids.txt: {deviceId}", first);
                        return first;
                    }
                }
            }

            // Fallback: if any device is known to be registered and is not a peripheral, treat it as the compute device.
            lock (_sync)
            {
                // If several registered non-peripheral devices exist, which one is returned
                // depends on the dictionary's enumeration order.
                var computeByState = _deviceRegistrationStates
                    .Where(kvp => kvp.Value && !_knownPeripheralIds.Contains(kvp.Key))
                    .Select(kvp => kvp.Key)
                    .FirstOrDefault();
                if (computeByState != null)
                {
                    _logger.LogDebug("Compute device ID resolved from registration state (bwpids.txt missing): {deviceId}", computeByState);
                    return computeByState;
                }
            }

            // The host name is returned even when nothing is registered, so a compute-device check
            // always runs.
            var hostName = Dns.GetHostName();
            _logger.LogDebug("Compute device ID resolved from hostname: {deviceId}", hostName);
            return hostName;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not determine compute device ID. Using hostname as fallback.");
            return Dns.GetHostName();
        }
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("RegistrationWatcher stopping.");

        try
        {
            // Cancelling first makes the event handlers and raise methods return early and aborts
            // pending debounce delays.
            _shutdownCts?.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error cancelling shutdown token.");
        }

        // Clear peripheral IDs to remove cached entries; existing directories will be
        // re-discovered when their files are still present during subsequent polls.
        lock (_sync)
        {
            // Clearing raises no Unregistered events; any later check by this instance starts from
            // the unregistered state, so valid devices raise Registered again.
            _logger.LogDebug("Clearing {PeripheralCount} peripheral IDs and {StateCount} registration states from tracking.",
                _knownPeripheralIds.Count, _deviceRegistrationStates.Count);
            _knownPeripheralIds.Clear();
            _deviceRegistrationStates.Clear();
        }

        try
        {
            _watcher?.Dispose();
            _configWatcher?.Dispose();
            _shutdownCts?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error disposing FileSystemWatcher.");
        }
        return base.StopAsync(cancellationToken);
    }
}

/// <summary>
/// Carries the ID of the device whose registration changed; a null ID is rejected.
/// </summary>
public class DeviceRegistrationEventArgs : EventArgs
{
    public string DeviceId { get; }
    public DeviceRegistrationEventArgs(string deviceId) { DeviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId)); }
}
