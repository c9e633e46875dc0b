namespace Welvitec.AgentManager.Service.Engine.Interfaces;

/// <summary>
/// Service for converting values between gRPC types and engine types.
/// Handles mapping between string/uint enum values and applying constraints.
/// </summary>
public interface ISettingConverterService
{
    /// <summary>
    /// Maps a uint value from gRPC to its corresponding string value.
    /// Uses index-based mapping: AvailableOptionsGrpc[index] → AvailableOptions[index].
    /// </summary>
    /// <param name="settingName">Setting name for error context</param>
    /// <param name="intValue">uint value from gRPC</param>
    /// <param name="availableOptions">List of string options (the enum strings)</param>
    /// <param name="availableOptionsGrpc">List of uint options</param>
    /// <returns>Corresponding string value, or "unknown" if not found</returns>
    public string MapUIntToString(string settingName,
                                  uint intValue,
                                  IReadOnlyList<string> availableOptions,
                                  IReadOnlyList<uint> availableOptionsGrpc);

    /// <summary>
    /// Maps a string value to its corresponding uint value for gRPC.
    /// Uses index-based mapping: AvailableOptions[index] → AvailableOptionsGrpc[index].
    /// </summary>
    /// <param name="settingName">Setting name for error context</param>
    /// <param name="stringValue">String value from engine</param>
    /// <param name="availableOptions">List of string options (the enum strings)</param>
    /// <param name="availableOptionsGrpc">List of uint options</param>
    /// <returns>Corresponding uint value, or null if not found</returns>
    public uint? MapStringToUInt(string settingName,
                                 string stringValue,
                                 IReadOnlyList<string> availableOptions,
                                 IReadOnlyList<uint> availableOptionsGrpc);

    /// <summary>
    /// Validates a number value against min/max constraints.
    /// </summary>
    /// <param name="settingName">Setting name for error context</param>
    /// <param name="value">Value to validate</param>
    /// <param name="min">Minimum allowed value</param>
    /// <param name="max">Maximum allowed value</param>
    /// <returns>True if valid, false otherwise</returns>
    public bool ValidateUInt32(string settingName, uint value, uint min, uint max);
}
