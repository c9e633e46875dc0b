/*
 * Resolves device definitions from the bound options and assembles each device's final list of
 * setting definitions. The constructor indexes every device under each of its model identifiers,
 * case-insensitively, and the other public methods reuse GetDeviceDefinition for lookups.
 * GetComponentDefinitions combines the shared common settings with the device's own additional
 * settings, prefixes unqualified names with the device's base path through ExpandPath, and then
 * drops excluded ones. New definition objects are built for the result, so the configured ones are
 * left unchanged.
 */
using Welvitec.AgentManager.Service.Engine.Configuration;
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Engine.Services;

/// <summary>
/// Service for managing device definitions from configuration.
/// </summary>
public sealed class DeviceDefinitionService : IDeviceDefinitionService
{
    private readonly ILogger<DeviceDefinitionService> _logger;
    private readonly BwpDeviceDefinitionsOptions _options;
    /// <summary>
    /// Maps a model identifier to its device; filled once in the constructor and only read
    /// afterwards.
    /// </summary>
    private readonly Dictionary<string, Configuration.BwpDeviceDefinition> _deviceLookup;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceDefinitionService"/> class.
    /// </summary>
    /// <param name="logger">Logger instance for diagnostic output.</param>
    /// <param name="options">Configured device definitions options.</param>
    public DeviceDefinitionService(
        ILogger<DeviceDefinitionService> logger,
        IOptions<BwpDeviceDefinitionsOptions> options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));

        // Build lookup dictionary for fast device lookup by model identifier
        _deviceLookup = new Dictionary<string, Configuration.BwpDeviceDefinition>(StringComparer.OrdinalIgnoreCase);

        foreach (var device in _options.Devices)
        {
            foreach (var modelId in device.ModelIdentifiers)
            {
                // When two devices list the same identifier, the later one in Devices wins, so the
                // identifier count logged below can be lower than the total of all listed
                // identifiers.
                if (_deviceLookup.ContainsKey(modelId))
                {
                    _logger.LogWarning(
                        "Duplicate model identifier '{Identifier}' found in device definitions. Device '{Device}' will override previous mapping.",
                        modelId,
                        device.Name);
                }

                _deviceLookup[modelId] = device;
            }
        }

        _logger.LogInformation(
            "DeviceDefinitionService initialized with {DeviceCount} devices and {IdentifierCount} model identifiers",
            _options.Devices.Count,
            _deviceLookup.Count);
    }

    /// <inheritdoc />
    public Configuration.BwpDeviceDefinition? GetDeviceDefinition(string modelIdentifier)
    {
        // Blank input is rejected before lookup; matching ignores case, so "abc" and "ABC" find
        // the same device.
        if (string.IsNullOrWhiteSpace(modelIdentifier))
        {
            _logger.LogWarning("Empty model identifier provided to GetDeviceDefinition");
            return null;
        }

        if (_deviceLookup.TryGetValue(modelIdentifier, out var device))
        {
            _logger.LogDebug(
                "Resolved model identifier '{Identifier}' to device '{Device}'",
                modelIdentifier,
                device.Name);
            return device;
        }

        _logger.LogWarning(
            "No device definition found for model identifier '{Identifier}'",
            modelIdentifier);
        return null;
    }

    /// <inheritdoc />
    public IReadOnlyList<Configuration.ComponentDefinition> GetComponentDefinitions(string modelIdentifier)
    {
        var device = GetDeviceDefinition(modelIdentifier);
        // An unknown model yields an empty list, and both this method and GetDeviceDefinition log
        // a warning for it.
        if (device is null)
        {
            _logger.LogWarning(
                "Cannot get component definitions for unknown device: {Identifier}",
                modelIdentifier);
            return [];
        }

        var components = new List<Configuration.ComponentDefinition>();

        // Add common settings if device includes them
        if (device.IncludeCommonSettings)
        {
            // Common settings come first in the result, then the device's additional settings; a
            // common setting is skipped when an additional setting has the same FriendlyName,
            // ignoring case.
            foreach (var setting in _options.CommonSettings)
            {
                // Skip settings that are defined in additional_settings (device-specific paths override common paths)
                var isOverriddenByDeviceSetting = device.AdditionalSettings.Any(a =>
                    a.FriendlyName.Equals(setting.FriendlyName, StringComparison.OrdinalIgnoreCase));

                if (isOverriddenByDeviceSetting)
                {
                    continue;
                }

                // Apply path mapping for unqualified common settings that are not UVC-sourced
                var shouldApplyPathMapping = !setting.Name.Contains('.') && setting.SettingsSource != SettingSources.Uvc;

                // Names that already contain a dot count as qualified and are kept, and
                // UVC-sourced common settings keep their bare name; otherwise base path "cam" and
                // name "zoom" give "cam.zoom".
                var expandedName = shouldApplyPathMapping
                    ? ExpandPath(device.SettingsBasePath, setting.Name)
                    : setting.Name;

                // A fresh copy is built, so the expanded name never writes back into the shared
                // common setting that other devices also use.
                var expandedSetting = new Configuration.ComponentDefinition
                {
                    Name = expandedName,
                    Type = setting.Type,
                    FriendlyName = setting.FriendlyName,
                    DefaultValue = setting.DefaultValue,
                    SettingsSource = setting.SettingsSource,
                    StringMeta = setting.StringMeta,
                    UInt32Meta = setting.UInt32Meta,
                    MirrorWritePaths = setting.MirrorWritePaths
                };

                components.Add(expandedSetting);
            }

            // The count logged is the whole common list, including any entries skipped as
            // overridden.
            _logger.LogDebug(
                "Added {Count} common settings for device '{Device}' with base path '{BasePath}'",
                _options.CommonSettings.Count,
                device.Name,
                device.SettingsBasePath);
        }

        // Add device-specific additional settings
        if (device.AdditionalSettings.Count > 0)
        {
            // Unlike common settings, every unqualified additional setting is prefixed, whatever
            // its SettingsSource.
            foreach (var setting in device.AdditionalSettings)
            {
                // Apply path mapping for device-specific settings
                var expandedName = !setting.Name.Contains('.')
                    ? ExpandPath(device.SettingsBasePath, setting.Name)
                    : setting.Name;

                var expandedSetting = new Configuration.ComponentDefinition
                {
                    Name = expandedName,
                    Type = setting.Type,
                    FriendlyName = setting.FriendlyName,
                    DefaultValue = setting.DefaultValue,
                    SettingsSource = setting.SettingsSource,
                    StringMeta = setting.StringMeta,
                    UInt32Meta = setting.UInt32Meta,
                    MirrorWritePaths = setting.MirrorWritePaths
                };

                components.Add(expandedSetting);
            }

            _logger.LogDebug(
                "Added {Count} additional settings for device '{Device}'",
                device.AdditionalSettings.Count,
                device.Name);
        }

        // Filter out excluded settings
        if (device.ExcludedSettings.Count > 0)
        {
            var originalCount = components.Count;
            // Exclusion matches each definition's last path segment, not its FriendlyName,
            // ignoring case, and applies to common and additional settings alike.
            components.RemoveAll(c =>
            {
                var friendlyName = c.PathSegments[^1];
                return device.ExcludedSettings.Contains(friendlyName, StringComparer.OrdinalIgnoreCase);
            });

            var excludedCount = originalCount - components.Count;
            if (excludedCount > 0)
            {
                _logger.LogDebug(
                    "Excluded {Count} settings for device '{Device}': {Excluded}",
                    excludedCount,
                    device.Name,
                    string.Join(", ", device.ExcludedSettings));
            }
        }

        _logger.LogInformation(
            "Resolved {Count} component definitions for device '{Device}' (model: {Identifier})",
            components.Count,
            device.Name,
            modelIdentifier);

        return components;
    }

    /// <inheritdoc />
    public IReadOnlyList<Configuration.BwpDeviceDefinition> GetAllDeviceDefinitions()
    {
        // Returns the configured list itself rather than a copy.
        return _options.Devices;
    }

    /// <inheritdoc />
    public string? GetDeviceVariant(string deviceModel)
    {
        var device = GetDeviceDefinition(deviceModel);
        // Null both for an unknown model and for a known device with no Variant set.
        return device?.Variant;
    }

    /// <inheritdoc />
    public string? GetProductRevision(string deviceModel)
    {
        var device = GetDeviceDefinition(deviceModel);
        // Null both for an unknown model and for a known device with no ProductRevision set.
        return device?.ProductRevision;
    }

    /// <summary>
    /// Expands a setting name by prepending the base path.
    /// </summary>
    /// <param name="basePath">The base path to prepend (e.g., "vendor/usb/camera").</param>
    /// <param name="settingName">The setting name (e.g., "eptz_enable").</param>
    /// <returns>The expanded path (e.g., "vendor/usb/camera.eptz_enable").</returns>
    internal static string ExpandPath(string basePath, string settingName)
    {
        // A blank base path leaves the name unchanged, so no leading dot is added.
        return string.IsNullOrWhiteSpace(basePath)
            ? settingName
            : $"{basePath}.{settingName}";
    }
}
