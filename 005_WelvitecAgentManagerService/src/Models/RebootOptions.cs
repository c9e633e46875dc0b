using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Welvitec.AgentManager.Service.Models
{
    /// <summary>
    /// Specifies the method to use for computer/device reboot.
    /// </summary>
    public enum ComputeRebootMethod
    {
        /// <summary>
        /// Use Win32_OperatingSystem.Reboot() for direct OS-level reboot.
        /// More forceful, works even if Windows is unresponsive.
        /// Requires elevated permissions.
        /// </summary>
        Win32OperatingSystem,

        /// <summary>
        /// Use Win32_OperatingSystem.Reboot() from root\CIMV2 namespace with explicit constructor.
        /// </summary>
        Win32OperatingSystemCimv2,

        /// <summary>
        /// Use Win32_OperatingSystem.Reboot() from ROOT namespace (root\Cimv2).
        /// </summary>
        Win32OperatingSystemRoot,

        /// <summary>
        /// Use shutdown.exe command for graceful reboot.
        /// More standard, Windows can refuse the reboot if processes are running.
        /// </summary>
        ShutdownExecutable,
    }

    /// <summary>
    /// Configuration for computer and device reboot operations.
    /// </summary>
    public class RebootOptions
    {
        /// <summary>
        /// REQUIRED: Reboot command configuration.
        /// Specifies the default method for computer/device reboot.
        /// </summary>
        [Required]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ComputeRebootMethod ComputeRebootCommand { get; set; }

        /// <summary>
        /// Force reboot in the event that a particular process is preventing a restart.
        /// Defaults to true and customizes behavior for the Win32 OS Reboot Type in the
        /// agent .AsyncReboot() method
        /// </summary>
        public bool ForceReboot { get; set; } = true;

        /// <summary>
        /// Delay in seconds before initiating computer reboot.
        /// This allows for cleanup and graceful shutdown of dependent services.
        /// </summary>
        [Range(0, 300)]
        public int DelaySeconds { get; set; } = 5;

        /// <summary>
        /// Timeout in seconds for peripheral device reboot acknowledgment.
        /// If no acknowledgment received within this timeout, proceed with computer reboot anyway.
        /// </summary>
        [Range(5, 120)]
        public int PeripheralRebootTimeoutSeconds { get; set; } = 30;
    }
}
