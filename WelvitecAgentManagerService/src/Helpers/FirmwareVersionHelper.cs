using System.Reflection;
using NLog;

namespace Welvitec.AgentManager.Service.Helpers;

/// <summary>
/// Resolves the current firmware version.
///
/// Priority order:
///   1. DaltaBex.exe file version metadata (set at build time)
///   2. Running DaltaBex process file version
///   3. AgentManager assembly informational/file version (fallback for debug/local builds)
/// </summary>
public static class FirmwareVersionHelper
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// GetProcessesByName expects the name without the ".exe" extension. Adding the extension would
    /// match no process.
    /// </summary>
    private const string DaltaBexProcessName = "DaltaBex";

    /// <summary>
    /// Fallback version string when no version metadata can be resolved anywhere.
    /// </summary>
    private const string FallbackVersion = "0.0.0";

    /// <summary>
    /// Resolves the best available firmware version.
    /// </summary>
    /// <param name="serviceManagerExePath">
    /// Absolute or program-data-relative path to DaltaBex.exe.
    /// Pass null to skip the file check (e.g. in unit tests).
    /// </param>
    /// <returns>Version string, never null or empty.</returns>
    public static string Resolve(string? serviceManagerExePath)
    {
        // ── Priority 1: DaltaBex file version from disk ──────────
        var fileVersion = TryGetVersionFromFile(serviceManagerExePath);
        // A whitespace-only version counts as missing, so the lookup moves on to the running
        // process instead of returning it.
        if (!string.IsNullOrWhiteSpace(fileVersion))
        {
            _logger.Info("Firmware version resolved from DaltaBex file: {Version} (Path={Path})",
                fileVersion, serviceManagerExePath);
            return fileVersion;
        }

        // ── Priority 2: DaltaBex running process file version ───
        var runningVersion = TryGetVersionFromRunningProcess();
        if (!string.IsNullOrWhiteSpace(runningVersion))
        {
            _logger.Info("Firmware version resolved from running DaltaBex process: {Version}",
                runningVersion);
            return runningVersion;
        }

        // ── Priority 3: AgentManager assembly version (debug / local builds) ──
        var assemblyVersion = GetAssemblyVersion();
        _logger.Info(
            "DaltaBex not found at '{Path}' and not running. " +
            "Falling back to AgentManager assembly version: {Version}",
            serviceManagerExePath ?? "(null)", assemblyVersion);

        // This is reached only when neither the file nor a running process gives a version. The
        // result is still never empty, because GetAssemblyVersion falls back to "0.0.0".
        return assemblyVersion;
    }

    /// <summary>
    /// Reads the AgentManager assembly's informational or file version,
    /// stripping any build metadata (e.g. "+abc1234").
    /// </summary>
    internal static string GetAssemblyVersion()
    {
        try
        {
            // Reflection failures are caught below, so this method always returns a value and
            // never throws to Resolve.
            var assembly = typeof(FirmwareVersionHelper).Assembly;

            // Prefer the informational version (set by VS / MSBuild as <Version> in csproj)
            var informational = assembly
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(informational))
                return StripBuildMetadata(informational);

            // Fall back to the assembly's own version number
            var asmVersion = assembly.GetName().Version;
            if (asmVersion is not null)
                return $"{asmVersion.Major}.{asmVersion.Minor}.{asmVersion.Build}";
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Failed to read AgentManager assembly version.");
        }

        return FallbackVersion;
    }

    // ── Private helpers ──────────────────────────────────────────────────────

    /// <summary>
    /// Reads the ProductVersion from the DaltaBex exe file metadata.
    /// Returns null if the file does not exist or has no version info.
    /// </summary>
    private static string? TryGetVersionFromFile(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
            return null;

        try
        {
            // File.Exists returns false both for a missing file and for a path that cannot be
            // accessed. Either case falls through to the next source.
            if (!File.Exists(exePath))
            {
                _logger.Debug("DaltaBex not found at path: {Path}", exePath);
                return null;
            }

            // ProductVersion is the free-form product version string, not the numeric file
            // version, so it can carry suffixes such as "+hash". Those are stripped below.
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
            var productVersion = info.ProductVersion;

            if (string.IsNullOrWhiteSpace(productVersion))
            {
                _logger.Debug("DaltaBex file exists but has no ProductVersion: {Path}", exePath);
                return null;
            }

            return StripBuildMetadata(productVersion);
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Failed to read version from DaltaBex at '{Path}'", exePath);
            return null;
        }
    }

    /// <summary>
    /// Attempts to read the version from a currently running DaltaBex process.
    /// If multiple instances are running, uses the first one found.
    /// </summary>
    private static string? TryGetVersionFromRunningProcess()
    {
        try
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(DaltaBexProcessName);

            // Each Process returned here is disposed inside its own loop iteration. Processes
            // after the first returned version are never enumerated and so stay undisposed.
            if (processes.Length == 0)
            {
                _logger.Debug("No running DaltaBex process found.");
                return null;
            }

            // Use first instance if multiple are running
            foreach (var process in processes)
            {
                using (process)
                {
                    try
                    {
                        // Reading MainModule of another process can throw when access is denied or
                        // when the process has exited. That failure skips only this instance.
                        var mainModule = process.MainModule;
                        if (mainModule is null)
                            continue;

                        var productVersion = mainModule.FileVersionInfo.ProductVersion;
                        if (!string.IsNullOrWhiteSpace(productVersion))
                        {
                            return StripBuildMetadata(productVersion);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, "Could not read version from running process PID={Pid}", process.Id);
                        // Continue to next process
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Error while searching for running DaltaBex process.");
        }

        return null;
    }

    /// <summary>
    /// Strips semver build metadata from a version string (e.g. "20260417+abc1234" → "20260417").
    /// </summary>
    private static string StripBuildMetadata(string version)
    {
        // plusIndex > 0 keeps a string that starts with '+' unchanged instead of returning an
        // empty string. For example, "1.2.3+abc" becomes "1.2.3".
        var plusIndex = version.IndexOf('+');
        return plusIndex > 0 ? version[..plusIndex] : version;
    }
}
