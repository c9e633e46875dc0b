/*
 * Turns matched configuration settings into typed setting components for one device.
 * CreateComponents calls CreateComponent for each matched setting, and CreateComponent picks a
 * builder by the definition's Type string. Each builder gets a route id from the identifier
 * service, coerces the raw value to the target type, and builds a component keyed by device model
 * and setting name. Conversion or construction failures are logged and yield null, so a batch
 * keeps only the settings that succeeded, while argument checks still throw to the caller. The
 * converter service supplies the uint range check and the uint-to-option string mapping.
 */
using Welvitec.AgentManager.Service.Engine.Components;
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Welvitec.AgentManager.Service.Engine.Models;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Engine.Services;

/// <summary>
/// Factory for creating setting components based on configuration metadata.
/// </summary>
public sealed class ComponentFactory : IComponentFactory
{
    private readonly ILogger<ComponentFactory> _logger;
    private readonly IEngineIdentifierService _engineIdentifierService;
    private readonly ISettingConverterService _converterService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ComponentFactory"/> class.
    /// </summary>
    /// <param name="logger">Logger instance for diagnostic output.</param>
    /// <param name="engineIdentifierService">Service for managing engine and route identifiers.</param>
    /// <param name="converterService">The converter service for mapping setting values </param>
    public ComponentFactory(
        ILogger<ComponentFactory> logger,
        IEngineIdentifierService engineIdentifierService,
        ISettingConverterService converterService
        )
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _engineIdentifierService = engineIdentifierService ?? throw new ArgumentNullException(nameof(engineIdentifierService));
        _converterService = converterService ?? throw new ArgumentNullException(nameof(converterService));
    }

    /// <inheritdoc />
    public ISettingComponent? CreateComponent(
        MatchedSetting matchedSetting,
        string deviceModel,
        string serialNumber,
        bool isPeripheral,
        SettingUpdateCallbackAsync updateCallback)
    {
        // These checks sit outside the try block, so a null setting or a blank device model throws
        // to the caller, also through CreateComponents, instead of being logged and turned into
        // null; serialNumber is not checked here.
        if (matchedSetting == null)
        {
            throw new ArgumentNullException(nameof(matchedSetting));
        }
        if (string.IsNullOrWhiteSpace(deviceModel))
        {
            throw new ArgumentException("Device model is required", nameof(deviceModel));
        }

        var definition = matchedSetting.Definition;
        var value = matchedSetting.Value;

        try
        {
            // Type must equal one of these four strings exactly (case-sensitive); any other value,
            // including null, returns null with no log entry, whereas a failure inside a builder
            // is logged below.
            return definition.Type switch
            {
                "PayloadTypeBool" => CreateBoolComponent(definition, deviceModel, serialNumber, isPeripheral, value, updateCallback),
                "PayloadTypeUInt32" => CreateUintComponent(definition, deviceModel, serialNumber, isPeripheral, value, updateCallback),
                "PayloadTypeInt32" => CreateIntComponent(definition, deviceModel, serialNumber, isPeripheral, value, updateCallback),
                "PayloadTypeString" => CreateStringComponent(definition, deviceModel, serialNumber, isPeripheral, value, updateCallback),
                _ => null
            };
        }
        catch (Exception ex)
        {
            // Any exception from a builder (unconvertible value, out-of-range number, no string
            // default) ends here, so one bad setting is reported and skipped rather than aborting
            // the whole batch.
            _logger.LogError(ex, "Failed to create component for setting '{SettingName}' (Type: {Type})", definition.Name, definition.Type);
            return null;
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<ISettingComponent> CreateComponents(
        IReadOnlyList<MatchedSetting> matchedSettings,
        string deviceModel,
        string serialNumber,
        bool isPeripheral,
        SettingUpdateCallbackAsync updateCallback)
    {
        if (matchedSettings == null)
        {
            throw new ArgumentNullException(nameof(matchedSettings));
        }

        // The result keeps the input order, minus the settings that returned null.
        var components = new List<ISettingComponent>();

        foreach (var matchedSetting in matchedSettings)
        {
            var component = CreateComponent(matchedSetting, deviceModel, serialNumber, isPeripheral, updateCallback);
            if (component != null)
            {
                components.Add(component);
            }
        }

        // The two counts differ by the skipped settings; for example, 10 matched settings with 2
        // of unknown Type log "Created 8 of 10".
        _logger.LogInformation(
            "Created {SuccessCount} of {TotalCount} components for device model '{DeviceModel}'",
            components.Count,
            matchedSettings.Count,
            deviceModel);

        return components;
    }

    private ISettingComponent CreateBoolComponent(
        Configuration.ComponentDefinition definition,
        string deviceModel,
        string serialNumber,
        bool isPeripheral,
        object? value,
        SettingUpdateCallbackAsync updateCallback)
    {
        // The route id is fetched before the value is converted, so it is requested even when
        // conversion then throws; every builder does the same for the device given by serialNumber
        // and isPeripheral.
        var routeId = _engineIdentifierService.GetOrCreateRouteId(serialNumber, isPeripheral);

        // Accepts a real bool, a string bool.TryParse understands ("True", "false"), or the
        // integers 0 and 1; 2 or -1 throw, as do null and any other type, and CreateComponent
        // turns each of those throws into a null result.
        var boolValue = value switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var parsed) => parsed,
            string s => throw new FormatException($"Cannot parse string '{s}' as bool for setting '{definition.Name}'. " +
                                                   $"Valid values: 'true', 'false' (case-insensitive)"),
            int i when i is 0 or 1 => i != 0,
            int i => throw new ArgumentOutOfRangeException(nameof(value), i,
                "Integer boolean conversion for '" + definition.Name + "' only supports 0 (false) or 1 (true)"),
            _ => throw new InvalidCastException($"Cannot convert type {value?.GetType().Name ?? "null"} to bool for setting '{definition.Name}'. " +
                                                 $"Expected: bool, string ('true'/'false'), or int (0/1)")
        };

        // The application key joins device model and setting name with a dot, so model "X1" and
        // name "cam.eptz_enable" give "X1.cam.eptz_enable"; the component starts with exactly one
        // route and no groups.
        return new BoolSettingComponent(
            friendlyName: definition.FriendlyName,
            applicationKey: $"{deviceModel}.{definition.Name}",
            routes: [routeId],
            groups: [],
            conformances: [definition.PathSegments[^1]],  // Original UVC setting name (last segment of path)
            settingName: definition.Name,
            initialValue: boolValue,
            logger: _logger,
            updateCallback: updateCallback
        );
    }

    private ISettingComponent CreateIntComponent(
        Configuration.ComponentDefinition definition,
        string deviceModel,
        string serialNumber,
        bool isPeripheral,
        object? value,
        SettingUpdateCallbackAsync updateCallback)
    {
        var routeId = _engineIdentifierService.GetOrCreateRouteId(serialNumber, isPeripheral);

        // A uint is accepted only up to int.MaxValue, so 3000000000 throws; strings go through
        // int.TryParse, and unlike the bool builder no other numeric type is accepted.
        var intValue = value switch
        {
            int i => i,
            uint u when u <= int.MaxValue => (int)u,
            uint u => throw new ArgumentOutOfRangeException(nameof(value), u, $"Cannot convert uint {u} to int for setting '{definition.Name}' (value exceeds Int32.MaxValue)"),
            string s when int.TryParse(s, out var intFromString) => intFromString,
            string s => throw new FormatException($"Cannot parse string '{s}' as int for setting '{definition.Name}'"),
            _ => throw new InvalidCastException($"Cannot convert type {value?.GetType().Name ?? "null"} to int for setting '{definition.Name}'")
        };

        return new IntSettingComponent(
            friendlyName: definition.FriendlyName,
            applicationKey: $"{deviceModel}.{definition.Name}",
            routes: [routeId],
            groups: [],
            conformances: [definition.PathSegments[^1]],  // Original UVC setting name (last segment of path)
            settingName: definition.Name,
            initialValue: intValue,
            logger: _logger,
            updateCallback: updateCallback
        );
    }

    private ISettingComponent CreateUintComponent(
        Configuration.ComponentDefinition definition,
        string deviceModel,
        string serialNumber,
        bool isPeripheral,
        object? value,
        SettingUpdateCallbackAsync updateCallback)
    {
        var routeId = _engineIdentifierService.GetOrCreateRouteId(serialNumber, isPeripheral);

        // Non-negative ints are cast (7 becomes 7u), negative ones throw, strings go through
        // uint.TryParse, and anything else, including null, throws.
        var uintValue = value switch
        {
            uint u => u,
            int i when i >= 0 => (uint)i,
            int i => throw new ArgumentOutOfRangeException(nameof(value), i,
            $"Cannot convert negative integer {i} to unit for settings '{definition.Name}'"),
            string s when uint.TryParse(s, out var parsed) => parsed,
            string s => throw new FormatException($"Cannot parse string '{s}' as uint for setting '{definition.Name}'"),
            _ => throw new InvalidCastException($"Cannot convert type {value?.GetType().Name ?? "null"} to uint for setting '{definition.Name}'")
        };

        // Validate uint range if metadata is available
        if (definition.UInt32Meta != null &&
            !_converterService.ValidateUInt32(definition.Name, uintValue, definition.UInt32Meta.Min, definition.UInt32Meta.Max))
        {
            // Reached only when UInt32Meta exists and the converter rejects the value; with no
            // metadata any uint passes. For Min 0, Max 100 and value 150, a DefaultValue of 50
            // replaces it, or 0 (Min) when no default is set; the replacement is not range-checked
            // again, and a DefaultValue that Convert.ToUInt32 cannot handle throws into
            // CreateComponent's catch.
            _logger.LogWarning(
                "Value {Value} out of range [{Min}-{Max}] for setting '{SettingName}'. Using default: {Default}",
                uintValue,
                definition.UInt32Meta.Min,
                definition.UInt32Meta.Max,
                definition.Name,
                definition.DefaultValue);

            // Use default value if available, otherwise use Min
            uintValue = definition.DefaultValue != null
                ? Convert.ToUInt32(definition.DefaultValue)
                : definition.UInt32Meta.Min;
        }

        // The same Min and Max go to the component, both null when the definition has no
        // UInt32Meta.
        return new UintSettingComponent(
            friendlyName: definition.FriendlyName,
            applicationKey: $"{deviceModel}.{definition.Name}",
            routes: [routeId],
            groups: [],
            conformances: [definition.PathSegments[^1]],  // Original UVC setting name (last segment of path)
            settingName: definition.Name,
            initialValue: uintValue,
            minValue: definition.UInt32Meta?.Min,
            maxValue: definition.UInt32Meta?.Max,
            logger: _logger,
            updateCallback: updateCallback
        );
    }

    private ISettingComponent CreateStringComponent(
        Configuration.ComponentDefinition definition,
        string deviceModel,
        string serialNumber,
        bool isPeripheral,
        object? value,
        SettingUpdateCallbackAsync updateCallback)
    {
        // Below, a string is taken as is, a uint is looked up in the option lists, and any other
        // type throws. The ??= fallback runs only when that lookup returns null: options
        // ["Off","On"] with codes [0,1] and value 5 give null, so DefaultValue's text is used,
        // else the first option, else the throw ends in CreateComponent's catch.
        var routeId = _engineIdentifierService.GetOrCreateRouteId(serialNumber, isPeripheral);

        // Map uint to string if metadata is available
        var stringValue = value switch
        {
            string s => s,
            uint u => _converterService.MapUIntToString(definition.Name, u, definition.StringMeta?.AvailableOptions, definition.StringMeta?.AvailableOptionsGrpc),
            _ => throw new InvalidCastException($"Cannot convert type {value?.GetType().Name ?? "null"} to string for setting '{definition.Name}'")
        };

        // Fallback chain: value != null ? value : default != null ? default : throw
        stringValue ??= definition.DefaultValue?.ToString()
            ?? definition.StringMeta?.AvailableOptions?.FirstOrDefault()
            ?? throw new InvalidOperationException("Cannot determine default value for string setting '" + definition.Name + "'");

        // Both option lists are passed through as given and are null when the definition has no
        // StringMeta.
        return new StringSettingComponent(
            friendlyName: definition.FriendlyName,
            applicationKey: $"{deviceModel}.{definition.Name}",
            routes: [routeId],
            groups: [],
            conformances: [definition.PathSegments[^1]],  // Original UVC setting name (last segment of path)
            settingName: definition.Name,
            initialValue: stringValue,
            availableOptions: definition.StringMeta?.AvailableOptions,
            availableOptionsGrpc: definition.StringMeta?.AvailableOptionsGrpc,
            logger: _logger,
            updateCallback: updateCallback
        );
    }
}
