namespace Welvitec.AgentManager.Service.Handlers;

/// <summary>
/// Device identification and firmware metadata containing device-specific information.
/// Equality is by value: all properties must match exactly.
/// </summary>
public record DeviceData(
    string DeviceId,
    string ProductFamily,
    string ProductModel,
    string FirmwareVersion,
    string SerialNumber
);
