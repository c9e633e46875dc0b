using NLog;
using System.Linq;
using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Helpers
{
    /// <summary>
    /// Provides utility methods for file system operations and path resolution used in Agent Manager service
    /// </summary>
    public static class OptionsHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Default relative path for the workplace data folder
        /// </summary>
        public const string DefaultDataDirectoryRelative = "Welvitec/Workplace/Data";

        /// <summary>
        /// Subdirectory name for peripheral device persistence
        /// </summary>
        public const string PeripheralsDirectoryName = "Peripherals";

        /// <summary>
        /// Subdirectory name for entity report storage
        /// </summary>
        public const string EntityReportDirectoryName = "entityreport";

        /// <summary>
        /// Temporary working directory for unpacked firmware updates
        /// </summary>
        public const string FirmwareUpdateTempDirectoryRelative = "Welvitec/FirmwareUpdateTemp";

        /// <summary>
        /// Default directory for temporary firmware staging
        /// </summary>
        public const string DefaultFirmwareStagingDirectoryRelative = "Welvitec/DaltaBex/Updates";

        /// <summary>
        /// Default timeout for firmware download operations in minutes
        /// </summary>
        public const int DefaultFirmwareDownloadTimeoutMinutes = 5;

        /// <summary>
        /// Connect timeout for firmware downloads in seconds (prevents hanging on unreachable hosts)
        /// </summary>
        public const int FirmwareDownloadConnectTimeoutSeconds = 10;

        /// <summary>
        /// Maximum size for firmware download (500 MB)
        /// </summary>
        public const long DefaultFirmwareMaxDownloadBytes = 500L * 1024 * 1024;

        /// <summary>
        /// Header name for Azure Blob Storage block blob upload
        /// </summary>
        public const string AzureBlobTypeHeaderName = "x-ms-blob-type";

        /// <summary>
        /// Header value for block blob upload to Azure Blob Storage
        /// </summary>
        public const string AzureBlobTypeHeaderValue = "BlockBlob";

        /// <summary>
        /// Default directory for peripheral firmware staging area
        /// </summary>
        public const string DefaultPeripheralFirmwareStagingDirectoryRelative = "Welvitec/PeripheralFirmwareStaging";

        /// <summary>
        /// Gets the program data directory path for Agent Manager configuration
        /// </summary>
        public static string ProgramDataPath =>
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// Core directory structure (short root, compatible with MTR)
        /// Example: C:\ProgramData\Welvitec\WorkPlace
        /// </summary>
        public static string WelvitecWorkPlacePath => Path.Combine("Welvitec", "WorkPlace");

        /// <summary>
        /// Fully qualified path in ProgramData
        /// Example: C:\ProgramData\Welvitec\WorkPlace
        /// </summary>
        public static string ProgramDataWelvitecWorkPlacePath =>
            Path.Combine(ProgramDataPath, WelvitecWorkPlacePath);

        /// <summary>
        /// Temporary directory for unpacking downloaded firmware before execution
        /// </summary>
        public static string FirmwareUpdateTempRootPath =>
            ResolveDirectory(FirmwareUpdateTempDirectoryRelative);

        /// <summary>
        /// Returns a unique per-session working directory for unpacking a firmware package.
        /// Format: FirmwareUpdateTemp\<guid>
        /// </summary>
        public static string GetFirmwareUpdateTempSessionPath() =>
            Path.Combine(FirmwareUpdateTempRootPath, Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Default temporary staging area for firmware updates
        /// </summary>
        public static string DefaultFirmwareStagingPath =>
            ResolveDirectory(DefaultFirmwareStagingDirectoryRelative);

        /// <summary>
        /// Default temporary staging area for a specific peripheral's firmware update
        /// </summary>
        public static string DefaultPeripheralFirmwareStagingPath =>
            ResolveDirectory(DefaultPeripheralFirmwareStagingDirectoryRelative);

        /// <summary>
        /// Gets the staging directory for a specific peripheral's firmware update
        /// </summary>
        /// <param name="serialNumber">The peripheral's serial number</param>
        /// <param name="stagingRootPath">The root staging directory path</param>
        /// <returns>The full path to the peripheral's firmware staging directory</returns>
        public static string GetPeripheralFirmwareStagingDirectory(string serialNumber, string stagingRootPath)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
                throw new ArgumentException("Serial number cannot be null or empty.", nameof(serialNumber));
            if (string.IsNullOrWhiteSpace(stagingRootPath))
                throw new ArgumentException("Staging root path cannot be null or empty.", nameof(stagingRootPath));

            return Path.Combine(stagingRootPath, serialNumber);
        }
        /// <summary>
        /// Default path for the workplace data folder
        /// </summary>
        public static string DataDirectoryPath =>
            ResolveDirectory(DefaultDataDirectoryRelative);

        /// <summary>
        /// Root directory for all peripheral persistence data
        /// </summary>
        public static string PeripheralsDirectoryPath =>
            Path.Combine(DataDirectoryPath, PeripheralsDirectoryName);

        /// <summary>
        /// Gets the entity report persistence directory path for a specific peripheral device
        /// </summary>
        /// <param name="serialNumber">The peripheral's serial number (cannot be null or empty)</param>
        /// <returns>Full path to the peripheral's entity report directory: {Data}/Peripherals/{SerialNumber}/entityreport</returns>
        public static string GetPeripheralPersistenceDirectory(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
                throw new ArgumentException("Serial number cannot be null or empty", nameof(serialNumber));

            return Path.Combine(PeripheralsDirectoryPath, serialNumber, EntityReportDirectoryName);
        }

        /// <summary>
        /// Gets the complete data directory path for a specific peripheral device
        /// </summary>
        /// <param name="serialNumber">The peripheral's serial number (cannot be null or empty)</param>
        /// <returns>Full path to the peripheral's data directory: {Data}/Peripherals/{SerialNumber}</returns>
        public static string GetPeripheralDataDirectory(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
                throw new ArgumentException("Serial number cannot be null or empty", nameof(serialNumber));

            return Path.Combine(PeripheralsDirectoryPath, serialNumber);
        }

        /// <summary>
        /// Gets the entity report persistence directory path for the compute (host) device
        /// </summary>
        /// <returns>Full path to the compute device's entity report directory: {Data}/entityreport</returns>
        public static string GetComputePersistenceDirectory()
        {
            return Path.Combine(DataDirectoryPath, EntityReportDirectoryName);
        }

        /// <summary>
        /// Resolves a path that may be relative (to ProgramData) or absolute.
        /// Always returns a fully qualified path.
        /// </summary>
        /// <param name="relativeOrAbsolutePath">Relative or absolute path</param>
        public static string Resolve(string relativeOrAbsolutePath)
        {
            if (string.IsNullOrWhiteSpace(relativeOrAbsolutePath))
                throw new ArgumentException("Path cannot be null or whitespace.", nameof(relativeOrAbsolutePath));

            // If the path is already rooted, use it as-is
            return Path.IsPathRooted(relativeOrAbsolutePath)
                ? relativeOrAbsolutePath
                : Path.Combine(ProgramDataPath, relativeOrAbsolutePath);
        }

        /// <summary>
        /// Resolves a directory path that may be relative or absolute, in case no directory is provided, it will fall back to the developer defined default
        /// </summary>
        /// <param name="directory">Directory name</param>
        public static string ResolveDirectory(string directory)
        {
            // Even an absolute argument goes through Path.Combine. Because the second part is
            // rooted, Combine returns it unchanged and drops ProgramDataPath.
            return string.IsNullOrWhiteSpace(directory)
                ? ProgramDataPath
                : Path.Combine(ProgramDataPath, directory);
        }

        /// <summary>
        /// Ensures that the specified directories exist by creating them if needed.
        /// </summary>
        /// <param name="directories">Array of directory paths that should exist</param>
        public static void EnsureDirectoriesExist(params string[] directories)
        {
            foreach (var dir in directories)
            {
                // Null and blank entries are skipped instead of throwing. CreateDirectory also
                // creates any missing parent folders.
                if (string.IsNullOrWhiteSpace(dir))
                    continue;

                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    logger.Info("Directory does not exist, created directory: {Directory}", dir);
                }
            }
        }

        // -------------------------------------------------------
        // EXECUTABLE PATH VALIDATION
        // -------------------------------------------------------

        /// <summary>
        /// Allowed base directories for executable paths.
        /// SECURITY: Executables must be located in ProgramData or Program Files directories
        /// to prevent arbitrary command execution from untrusted locations.
        /// </summary>
        private static readonly Lazy<string[]> AllowedExecutableBasePaths = new(() => new[]
        {
            ProgramDataPath, // %ProgramData% Windows base path
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), // %ProgramFiles%
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), // %ProgramFiles(x86)%
        }.Where(p => p.Length > 0).Select(Path.GetFullPath).ToArray()); // the Program Files folders are "" off Windows

        /// <summary>
        /// Allowed executable names (case-insensitive) for Agent Manager service.
        /// This whitelist ensures only known legitimate executables can be started.
        /// </summary>
        private static readonly HashSet<string> AllowedExecutableNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "workplace_nats_relay-windows.exe",
            "workplace_nats_relay.exe",
            "nats-server.exe", // NATS Server executable
        };

        /// <summary>
        /// Validates that the provided executable path is within allowed base directories.
        /// This prevents command injection by ensuring only trusted executables can be run.
        ///
        /// SECURITY: Prevents arbitrary command execution by validating that the executable:
        /// 1. Resolves to a path within ProgramData or Program Files directories
        /// 2. Has a filename in the allowed executables whitelist
        /// </summary>
        /// <param name="exePath">Absolute or ProgramData-relative path to executable</param>
        /// <returns>True if path is allowed, false otherwise</returns>
        public static bool IsAllowedExecutablePath(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                logger.Warn("Executable path validation failed: path is null or empty");
                return false;
            }

            try
            {
                // Resolve to absolute path
                var resolvedPath = Path.GetFullPath(ResolveDirectory(exePath));

                // Check for path traversal attempts (e.g., ..\..\..\ etc.)
                if (exePath.Contains(".."))
                {
                    logger.Warn("Executable path validation failed: directory traversal detected in '{ExePath}'", exePath);
                    return false;
                }

                // Check if path is within allowed base directories
                var isInAllowedBase = AllowedExecutableBasePaths.Value.Any(basePath =>
                    resolvedPath.StartsWith(Path.TrimEndingDirectorySeparator(basePath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

                if (!isInAllowedBase)
                {
                    logger.Warn("Executable path validation failed: '{ResolvedPath}' is not within allowed directories", resolvedPath);
                    return false;
                }

                // Validate filename is in allowed executables whitelist
                var fileName = Path.GetFileName(resolvedPath);
                // The name check is case-insensitive, so "NATS-SERVER.EXE" passes.
                if (!AllowedExecutableNames.Contains(fileName))
                {
                    logger.Warn("Executable path validation failed: '{FileName}' is not in the allowed executables list", fileName);
                    return false;
                }

                logger.Debug("Executable path validation passed: '{ResolvedPath}'", resolvedPath);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Executable path validation failed with exception for path '{ExePath}'", exePath);
                return false;
            }
        }

        /// <summary>
        /// Validates an executable path and throws an exception if the path is not allowed.
        /// Use this method to validate executable paths in ProcessStartInfo before calling Process.Start.
        /// </summary>
        /// <param name="exePath">The executable path to validate</param>
        /// <param name="parameterName">The name of the parameter being validated (for exception message)</param>
        /// <exception cref="ArgumentException">Thrown when the executable path is not in allowed directories</exception>
        public static void ValidateExecutablePathOrThrow(string exePath, string parameterName = "exePath")
        {
            if (!IsAllowedExecutablePath(exePath))
            {
                throw new ArgumentException(
                    $"The executable path '{exePath}' is not allowed. " +
                    $"Executables must be located in ProgramData or Program Files directories " +
                    $"and must be in the allowed executables whitelist.", parameterName);
            }
        }

        /// <summary>
        /// Resolves an executable path and validates it is in allowed directories.
        /// Returns the full resolved path if valid.
        /// </summary>
        /// <param name="exePath">The executable path to resolve and validate</param>
        /// <returns>The fully resolved and validated executable path</returns>
        /// <exception cref="ArgumentException">Thrown when the executable path is not in allowed directories</exception>
        public static string ResolveAndValidateExecutablePath(string exePath)
        {
            ValidateExecutablePathOrThrow(exePath, nameof(exePath));
            // This repeats the resolution done in IsAllowedExecutablePath, so the path returned is
            // the one that was validated.
            return Path.GetFullPath(ResolveDirectory(exePath));
        }
    }
}
