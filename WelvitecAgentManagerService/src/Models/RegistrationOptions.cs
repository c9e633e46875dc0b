using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;

namespace Welvitec.AgentManager.Service.Models
{
    /// <summary>
    /// Registration data structure written by NATS relay server to bwpids.txt and read by AgentManager
    /// </summary>
    public class RegistrationData
    {
        /// <summary>
        /// Organization ID from NATS
        /// </summary>
        public string OrgId { get; init; } = string.Empty;

        /// <summary>
        /// Device/User ID from NATS
        /// </summary>
        public string DeviceId { get; init; } = string.Empty;

        /// <summary>
        /// ID type (typically "device_id")
        /// </summary>
        public string IdType { get; init; } = "device_id";
    }

    /// <summary>
    /// Well-known registration artifact file names
    /// </summary>
    public static class RegistrationFileNames
    {
        /// <summary>
        /// File names the registration checks look for inside the data directory.
        /// </summary>
        public const string BwpIds = "bwpids.txt";
        public const string Credentials = "credentials.creds";
        public const string NatsConf = "nats.conf";
        public const string KeyPair = "keypair.txt";
        public const string EphemeralId = "ephemeral_id.txt";

        /// <summary>
        /// Default required files for CONF devices
        /// </summary>
        public static readonly string[] RequiredFiles = new[] 
        { 
            BwpIds, 
            Credentials, 
            NatsConf, 
            KeyPair 
        };
    }

    /// <summary>
    /// Options for registration file validation and detection
    /// </summary>
    public class RegistrationOptions
    {
        /// <summary>
        /// Data directory containing registration files
        /// </summary>
        [Required]
        public string DataDirectory { get; set; } = @"Welvitec\\Workplace\\Data";

        /// <summary>
        /// Subdirectory for peripheral device data (WIBs, PTZs)
        /// </summary>
        public string PeripheralsDirectory { get; set; } = "Peripherals";

        /// <summary>
        /// Name of the bwpids file among the required files, or null if it is not listed.
        /// </summary>
        public string BWPIDFile 
        {
            get 
            {
                // Case-insensitive match, so a configured "BWPIDS.TXT" still resolves; returns
                // null when RequiredFiles omits it.
                return RequiredFiles.FirstOrDefault(f => 
                    f.Equals(RegistrationFileNames.BwpIds, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// List of required files that indicate a device is registered.
        /// Default is CONF device required files (legacy format)
        /// </summary>
        public string[] RequiredFiles { get; set; } = RegistrationFileNames.RequiredFiles;

        /// <summary>
        /// Polling interval in seconds when checking for registration completion
        /// </summary>
        public int PollIntervalSeconds { get; set; } = 5;

        /// <summary>
        /// Gets the data directory for a specific device.
        /// For known peripherals, returns device-specific subdirectory.
        /// </summary>
        /// <param name="deviceId">Device ID (or serial number for unregistered peripherals)</param>
        /// <returns>Data directory path for the device (base or peripheral-specific)</returns>
        public string GetDeviceDataDirectory(string deviceId)
        {
            // Blank ids are rejected before any path is built.
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("Device ID cannot be null or empty", nameof(deviceId));
            }

            // Check if this is a known peripheral
            if (IsPeripheralDevice(deviceId))
            {
                // Use peripheral-specific directory
                var sanitizedId = SanitizeForPath(deviceId);
                // A device counts as peripheral only once its directory already exists, so a new
                // peripheral lands in the base directory until the overload taking isPeripheral is
                // used.
                return Path.Combine(DataDirectory, PeripheralsDirectory, sanitizedId);
            }

            // For CONF or new/unknown devices: use base data directory
            // Unknown peripherals will be moved to peripheral-specific directory after we learn their type
            return DataDirectory;
        }

        /// <summary>
        /// Gets the data directory for a device.
        /// For peripherals (known or new), returns the peripheral-specific directory;
        /// otherwise returns the base data directory.
        /// </summary>
        /// <param name="deviceId">Device ID (or serial number for unregistered peripherals)</param>
        /// <param name="isPeripheral">Whether this is a peripheral device</param>
        /// <returns>Peripheral-specific or base directory path</returns>
        public string GetDeviceDataDirectory(string deviceId, bool isPeripheral)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("Device ID cannot be null or empty", nameof(deviceId));
            }

            // Unlike the single-argument overload, this trusts the caller's flag rather than
            // probing the filesystem.
            if (isPeripheral)
            {
                // Create peripheral-specific directory (whether known or new/unknown)
                var sanitizedId = SanitizeForPath(deviceId);
                return Path.Combine(DataDirectory, PeripheralsDirectory, sanitizedId);
            }

            // For CONF devices: use base data directory
            return DataDirectory;
        }

        /// <summary>
        /// Sanitizes a string for use as a directory name.
        /// Removes invalid filesystem characters.
        /// </summary>
        private static string SanitizeForPath(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return "unknown";
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            // Strips characters such as '/' or ':' so the id cannot add path segments; an id of
            // only invalid characters becomes "unknown".
            var sanitized = new string(input.Where(c => !invalidChars.Contains(c)).ToArray());
            
            return string.IsNullOrWhiteSpace(sanitized) ? "unknown" : sanitized;
        }

        /// <summary>
        /// Checks if a device/serial number corresponds to a known peripheral device (WIB or PTZ).
        /// </summary>
        /// <param name="deviceId">Device ID or serial number</param>
        /// <returns>True if this is a peripheral, false otherwise</returns>
        public bool IsPeripheralDevice(string deviceId)
        {
            // Check if peripheral-specific directory exists, under the sanitized id that
            // GetDeviceDataDirectory and EnsurePeripheralDirectory use.
            var peripheralDir = Path.Combine(DataDirectory, PeripheralsDirectory, SanitizeForPath(deviceId));
            return Directory.Exists(peripheralDir);
        }

        /// <summary>
        /// Ensures the peripheral device data directory exists
        /// </summary>
        public void EnsurePeripheralDirectory(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("Device ID cannot be null or empty", nameof(deviceId));
            }

            try
            {
                // Path is built from the sanitized id, like GetDeviceDataDirectory.
                var peripheralDir = Path.Combine(DataDirectory, PeripheralsDirectory, SanitizeForPath(deviceId));

                if (!Directory.Exists(peripheralDir))
                {
                    // CreateDirectory also creates missing parent directories, including
                    // Peripherals.
                    Directory.CreateDirectory(peripheralDir);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
