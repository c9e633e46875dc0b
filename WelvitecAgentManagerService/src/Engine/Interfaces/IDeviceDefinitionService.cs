using Welvitec.AgentManager.Service.Engine.Configuration;

namespace Welvitec.AgentManager.Service.Engine.Interfaces;

/// <summary>
/// Service for loading BWP device definitions from embedded JSON configuration files.
/// </summary>
public interface IDeviceDefinitionService
{
    /// <summary>
    /// Gets device definition for a specific model identifier (exact match only).
    /// </summary>
    /// <param name="modelIdentifier">Device model from gRPC (e.g., "Tesira", "TouchDesk", "VB4")</param>
    /// <returns>Device definition or null if not found</returns>
    public BwpDeviceDefinition? GetDeviceDefinition(string modelIdentifier);

    /// <summary>
    /// Gets all component definitions for a specific model identifier.
    /// </summary>
    /// <param name="modelIdentifier">Device model from gRPC (e.g., "Tesira", "TouchDesk", "VB4")</param>
    /// <returns>List of component definitions (empty if not found)</returns>
    public IReadOnlyList<ComponentDefinition> GetComponentDefinitions(string modelIdentifier);

    /// <summary>
    /// Gets all device definitions (for testing and initialization).
    /// </summary>
    public IReadOnlyList<BwpDeviceDefinition> GetAllDeviceDefinitions();

    /// <summary>
    /// Gets a suffix extracted from the device model string (for keys like "model_variant").
    /// </summary>
    /// <param name="deviceModel">Device model from gRPC</param>
    /// <returns>Non-empty suffix (e.g., "Personal Control") or default</returns>
    public string GetDeviceVariant(string deviceModel);

    /// <summary>
    /// Gets the product revision from the device model JSON field.
    /// Returns the "productRevision" value if present, or "N/A" if missing/empty (for YA devices).
    /// </summary>
    /// <param name="deviceModel">Device model from gRPC/USB</param>
    /// <returns>Product revision string, or "N/A" if not available</returns>
    public string GetProductRevision(string deviceModel);
}
