using Welvitec.AgentManager.Service.Helpers;

namespace Welvitec.AgentManager.Service.Engine.Models;

public class EngineConfiguration
{
    public required string EngineId { get; set; }
    public required string DeviceId { get; set; }
    public required string SerialNumber { get; set; }
    public required string DeviceModel { get; set; }
    public required string NatsUrl { get; set; }
    public string EngineType { get; set; } = "settings";
    /// <summary>
    /// Indicates whether this engine is for a peripheral device (true) or the main Agent device (false).
    /// </summary>
    public bool IsPeripheral { get; set; } = true;
    public string? NatsConnectionName { get; set; }

    /// <summary>
    /// Calculates the persistence directory for this engine based on its IsPeripheral property.
    /// </summary>
    public string GetPersistenceDirectory()
    {
        // The main device shares one compute directory, and each peripheral gets a directory keyed
        // by SerialNumber.
        return !this.IsPeripheral
            ? OptionsHelper.GetComputePersistenceDirectory()
            : OptionsHelper.GetPeripheralPersistenceDirectory(this.SerialNumber);
    }
}
