using Google.Protobuf.Reflection;

namespace BwpEngineApi;

/// <summary>
/// Values are protobuf wire numbers; keep them unchanged.
/// </summary>
public enum AccessControlBits
{
    /// <summary>
    /// Zero is the protobuf default, so it means unset.
    /// </summary>
    [OriginalName("ACCESS_CONTROL_UNSPECIFIED")]
    AccessControlUnspecified = 0,

    /// <summary>
    /// Allows access without restriction.
    /// </summary>
    [OriginalName("ACCESS_CONTROL_UNRESTRICTED")]
    AccessControlUnrestricted = 1,
}
