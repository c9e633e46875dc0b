#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace UsbManager {

  #region Enums
  /// <summary>Device status (for USB devices)</summary>
  public enum DeviceStatus {
    /// <summary>
    /// These numbers are the wire values; zero is the default when a field is not set.
    /// </summary>
    [pbr::OriginalName("DEVICE_STATUS_UNKNOWN")] Unknown = 0,
    [pbr::OriginalName("DEVICE_STATUS_READY")] Ready = 1,
    [pbr::OriginalName("DEVICE_STATUS_UPDATE_REQUIRED")] UpdateRequired = 2,
    [pbr::OriginalName("DEVICE_STATUS_UPDATING")] Updating = 3,
    [pbr::OriginalName("DEVICE_STATUS_UPDATE_FAILED")] UpdateFailed = 4,
  }

  /// <summary>Device commands</summary>
  public enum DeviceCommand {
    /// <summary>
    /// Unknown at zero is the value read when no command was set. Keep the numbers fixed, since the
    /// peer decodes them.
    /// </summary>
    [pbr::OriginalName("DEVICE_COMMAND_UNKNOWN")] Unknown = 0,
    [pbr::OriginalName("DEVICE_COMMAND_FACTORY_RESET")] FactoryReset = 1,
    [pbr::OriginalName("DEVICE_COMMAND_REBOOT")] Reboot = 2,
    [pbr::OriginalName("DEVICE_COMMAND_LAUNCH")] Launch = 3,
  }

  #endregion

}

#endregion Designer generated code
