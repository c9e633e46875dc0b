namespace Welvitec.AgentManager.Service.Engine.Interfaces;

/// <summary>
/// Service for generating and managing engine and route identifiers.
/// </summary>
public interface IEngineIdentifierService
{
    /// <summary>
    /// Generate engine ID in format: ferrite-{serial}-{podman}
    /// Or for peripherals: ferrite-{serial}-{type}-{podman}
    /// </summary>
    /// <param name="serialNumber">Device serial number</param>
    /// <param name="isPeripheral">Whether the device is a peripheral</param>
    /// <returns>Engine ID string</returns>
    public string GetOrCreateEngineId(string serialNumber, bool isPeripheral);

    /// <summary>
    /// Generate route ID in format: ferrite-{serial}-{podman}
    /// Or for peripherals: ferrite-{serial}-{type}-{podman}
    /// </summary>
    /// <param name="serialNumber">Device serial number</param>
    /// <param name="isPeripheral">Whether the device is a peripheral</param>
    /// <returns>Route ID string</returns>
    public string GetOrCreateRouteId(string serialNumber, bool isPeripheral);
}
