using Welvitec.AgentManager.Service.Models;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Welvitec.AgentManager.Service.Helpers
{
    /// <summary>
    /// Helper methods for configuration management
    /// </summary>
    public static class ConfigurationHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static string deviceName = string.Empty;

        /// <summary>
        /// Writes the relay server's configuration file (options.ConfigDirectory, a file path) from
        /// the configured device values. ModelName is a format: {0} is the detected device name
        /// (MTR or ZOOM, empty off Windows), {1} is left empty.
        /// </summary>
        /// <exception cref="UnauthorizedAccessException">The file's folder is not writable.</exception>
        public static void SetupRelayServerConfiguration(RelayServerConfigOptions options)
        {
            var configDirectory = Path.GetDirectoryName(options.ConfigDirectory) ?? string.Empty;
            if (!HasWritePermission(configDirectory))
            {
                throw new UnauthorizedAccessException($"Cannot write the relay server configuration in '{configDirectory}'.");
            }

            deviceName = GetDeviceName();
            var configuration = new RelayServerConfiguration
            {
                DeviceInfo = new DeviceInfoConfig
                {
                    FirmwareVersion = FirmwareVersionHelper.Resolve(OptionsHelper.ResolveDirectory(options.DaltaBexExePath)),
                    ModelName = string.Format(options.ModelName, deviceName, string.Empty),
                    SerialNumber = options.SerialNumber
                },
                WorkDir = NormalizePathForGo(options.DataDirectory),
                LogFile = NormalizePathForGo(options.RelayServerLogFile),
                LogDir = NormalizePathForGo(Path.GetDirectoryName(options.RelayServerLogFile) ?? RelayServerDefaults.LogDir),
                NSSMLogsDir = NormalizePathForGo(RelayServerDefaults.NSSMLogsDir)
            };

            var json = JsonSerializer.Serialize(configuration, new JsonSerializerOptions { WriteIndented = true });
            // An unchanged file is left alone, so its watchers see no change.
            if (TryReadFile(options.ConfigDirectory) != json)
            {
                File.WriteAllText(options.ConfigDirectory, json);
            }
            _logger.Info("Relay server configuration at {Path}: Model={Model}, Serial={Serial}, Firmware={Firmware}",
                options.ConfigDirectory, configuration.DeviceInfo.ModelName, configuration.DeviceInfo.SerialNumber, configuration.DeviceInfo.FirmwareVersion);
        }

        /// <summary>
        /// Normalizes a path by replacing backslashes with forward slashes.
        /// </summary>
        private static string NormalizePathForGo(string path)
        {
            // On Windows "C:\a\b" becomes "C:/a/b"; on Unix both separators are '/' and the path
            // is unchanged.
            return path.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Checks if we have write permission in the directory
        /// </summary>
        /// <param name="directoryPath">The directory path to check</param>
        /// <returns>True if a file can be written to the directory</returns>
        private static bool HasWritePermission(string directoryPath)
        {
            try
            {
                // Test write permission by creating a temporary file
                string testFilePath = Path.Combine(directoryPath, $"write_test_{Guid.NewGuid()}.tmp");
                // The file name contains a GUID so that concurrent checks never collide and no
                // existing file is overwritten.
                File.WriteAllText(testFilePath, "test");
                File.Delete(testFilePath);

                return true;
            }
            catch
            {
                // Any failure, including a missing directory, counts as no permission.
                return false;
            }
        }

        /// <summary>
        /// Detects the device type by running the device detection script
        /// </summary>
        /// <returns>Device type name, or an empty string if it cannot be detected</returns>
        private static string GetDeviceName()
        {
            // Detection runs only on Windows; other platforms always report no device name.
            if (!OperatingSystem.IsWindows())
            {
                return string.Empty;
            }

            try
            {
                var scriptPath = Path.Combine(AppContext.BaseDirectory, "Scripts", "detectDeviceType.ps1");

                if (!File.Exists(scriptPath))
                {
                    _logger.Warn("Device detection script not found at: {ScriptPath}", scriptPath);
                    return string.Empty;
                }

                _logger.Info("Running device detection script: {ScriptPath}", scriptPath);

                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Both output streams are redirected and must be drained, or the script can block
                // on a full pipe.
                process.Start();

                // Read stderr concurrently to avoid pipe-buffer deadlock
                var stderrTask = process.StandardError.ReadToEndAsync();
                // This read blocks until the script closes its output, so a hung script can stall
                // here before the timeout below applies.
                var result = process.StandardOutput.ReadToEnd().Trim();
                var errorOutput = stderrTask.GetAwaiter().GetResult().Trim();

                // By the time this runs both streams are already at end, so the wait rarely comes
                // into play.
                if (!process.WaitForExit(30_000)) // 30s timeout
                {
                    _logger.Warn("Device detection script timed out — killing process.");
                    process.Kill(entireProcessTree: true);
                    return string.Empty;
                }

                if (!string.IsNullOrEmpty(errorOutput))
                {
                    _logger.Warn("Device detection script stderr: {Error}", errorOutput);
                }

                _logger.Info("Device detection script result: '{Result}' (exit code: {ExitCode})", result, process.ExitCode);

                // A nonzero exit is treated as failure even when the script printed a valid name.
                if (process.ExitCode != 0)
                {
                    _logger.Warn("Device detection script exited with code {ExitCode}. Stderr: {Error}",
                        process.ExitCode, errorOutput);
                    return string.Empty;
                }

                // The match ignores case, and the enum's own name is returned, so "LAPTOP" comes
                // back in the enum's casing; unknown values give an empty string.
                return Enum.TryParse<EnumHelper.DeviceTypes>(result, true, out var deviceType)
                    ? deviceType.ToString()
                    : string.Empty;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to run device detection script.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Safely tries to read a file and returns trimmed content or null if not found/empty
        /// </summary>
        /// <param name="path">The file path to read</param>
        /// <returns>Trimmed content or null</returns>
        private static string TryReadFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var content = File.ReadAllText(path).Trim();
                    // Content that is only whitespace is treated the same as a missing file, so
                    // callers can fall back to another source.
                    return string.IsNullOrWhiteSpace(content) ? null : content;
                }
            }
            catch (Exception)
            {
                // Silently fail if we can't read the file due to permissions
                // Environment variables can be used as alternative
            }
            return null;
        }
    }
}
