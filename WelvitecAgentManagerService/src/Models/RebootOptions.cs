using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Welvitec.AgentManager.Service.Models
{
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
