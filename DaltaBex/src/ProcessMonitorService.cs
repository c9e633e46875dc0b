using System.Diagnostics;

namespace DaltaBex;

/// <summary>
/// At start and then on every check interval, hands a ready update to UpdateManager (stopping the
/// host once the external updater has taken over) and starts each allowed process that is not
/// running and passes its checks. Processes it started are left running when the service stops.
/// </summary>
public class ProcessMonitorService : BackgroundService
{
    // No configuration key exists for the interval.
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

    private readonly ILogger<ProcessMonitorService> _logger;
    private readonly SecurityConfig _securityConfig;
    private readonly CodeSignatureVerifier _signatureVerifier;
    private readonly UpdateManager _updateManager;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly Dictionary<string, Process> _started = new();

    public ProcessMonitorService(
        ILogger<ProcessMonitorService> logger,
        SecurityConfig securityConfig,
        CodeSignatureVerifier signatureVerifier,
        UpdateManager updateManager,
        IHostApplicationLifetime lifetime)
    {
        _logger = logger;
        _securityConfig = securityConfig;
        _signatureVerifier = signatureVerifier;
        _updateManager = updateManager;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            if (await _updateManager.CheckAndApplyUpdate())
            {
                _logger.LogInformation("[ProcessMonitor] Update handed to ServiceUpdater - stopping service");
                _lifetime.StopApplication();
                return;
            }

            foreach (var (name, process) in _securityConfig.AllowedProcesses)
            {
                if ((!_started.TryGetValue(name, out var running) || running.HasExited) && !IsRunning(process))
                {
                    StartProcess(name, process);
                }
            }

            await Task.Delay(CheckInterval, stoppingToken);
        }
    }

    /// <summary>
    /// A copy of the program that runs already, started by hand or left by an earlier instance,
    /// counts as running. The OS names a process by its file name, without ".exe" on Windows.
    /// </summary>
    private static bool IsRunning(ProcessConfig process)
    {
        var file = Path.GetFileName(process.RelativePath);
        var running = Process.GetProcessesByName(OperatingSystem.IsWindows() ? Path.GetFileNameWithoutExtension(file) : file);
        foreach (var copy in running)
            copy.Dispose();
        return running.Length > 0;
    }

    /// <summary>
    /// Checks run in order: file present, signature (when required), version at least
    /// MinimumVersion. A failed check logs the reason and the process is not started.
    /// </summary>
    private void StartProcess(string name, ProcessConfig process)
    {
        var path = Path.Combine(AppContext.BaseDirectory, process.RelativePath);
        var label = $"{name} ({process.Description})";

        if (!File.Exists(path))
        {
            _logger.LogError("[ProcessMonitor] {Label}: {Path} not found - not started", label, path);
            return;
        }

        if (process.RequireSignature && !_signatureVerifier.VerifySignature(path, name))
        {
            _logger.LogError("[ProcessMonitor] {Label}: signature verification FAILED - not started", label);
            return;
        }

        var version = _updateManager.ExtractVersionFromExe(path);
        if (version == null || !Version.TryParse(process.MinimumVersion, out var minimum) || version < minimum)
        {
            _logger.LogError("[ProcessMonitor] {Label}: version {Version} below minimum {Minimum} - not started",
                label, version, process.MinimumVersion);
            return;
        }

        try
        {
            var started = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path)
            })!;
            _started[name] = started;
            _logger.LogInformation("[ProcessMonitor] {Label}: started {Path} (PID {Pid})", label, path, started.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ProcessMonitor] {Label}: failed to start {Path}", label, path);
        }
    }
}
