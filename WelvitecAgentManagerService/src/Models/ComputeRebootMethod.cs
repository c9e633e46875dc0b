using System.Text.Json.Serialization;

namespace Welvitec.AgentManager.Service.Models;

/// <summary>
/// Defines how ONLY the compute device should be rebooted.
/// Used exclusively by UsbManager agents — never by Tesira or other agent types.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ComputeRebootMethod
{
    /// <summary>
    /// Graceful shutdown of the compute device.
    /// Windows: shutdown.exe /r /f /t 2
    /// Linux: systemctl stop bwpcontroller.service; systemctl stop bwpone.service; shutdown -r now
    /// </summary>
    Shutdown,

    /// <summary>
    /// Immediate forced restart of the compute device.
    /// Windows: shutdown.exe /r /f /t 1
    /// Linux: systemctl stop bwpcontroller.service; systemctl stop bwpone.service; reboot -h now
    /// </summary>
    RestartComputer
}
