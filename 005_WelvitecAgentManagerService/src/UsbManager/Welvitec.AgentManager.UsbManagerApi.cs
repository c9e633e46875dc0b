using Google.Protobuf.Reflection;

namespace UsbManager;

/// <summary>
/// Commands sent to UsbManager through ExecuteCommandAsync, whose values are protobuf wire numbers.
/// </summary>
public enum DeviceCommand
{
    /// <summary>
    /// Zero is the protobuf default, so a missing command reads as Unknown.
    /// </summary>
    [OriginalName("DEVICE_COMMAND_UNKNOWN")]
    Unknown = 0,

    [OriginalName("DEVICE_COMMAND_FACTORY_RESET")]
    FactoryReset = 1,

    [OriginalName("DEVICE_COMMAND_REBOOT")]
    Reboot = 2,

    /// <summary>
    /// Appears on this wire enum alongside reboot and factory reset.
    /// </summary>
    [OriginalName("DEVICE_COMMAND_LAUNCH")]
    Launch = 3,
}
