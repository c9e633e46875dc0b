using BwpEngineApi;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Engine.Components;

/// <summary>
/// Setting component for a validated string value with a list of available options.
/// This covers all string-typed BWP engine settings (e.g. operatingMode → "Conferencing"/"Telecollaboration").
/// </summary>
public sealed class StringSettingComponent : SettingComponentBase
{
    /// <summary>
    /// Set only in the constructor or under _valueLock by the overrides below.
    /// </summary>
    private string _value;
    private readonly IReadOnlyList<string> _availableOptions;

    /// <summary>
    /// Constructor for string setting component.
    /// </summary>
    /// <param name="friendlyName">Friendly name of the component</param>
    /// <param name="applicationKey">Application key from settings</param>
    /// <param name="routes">Routes this component applies to</param>
    /// <param name="groups">Groups this component belongs to</param>
    /// <param name="conformances">Conformances this component supports</param>
    /// <param name="settingName">Name of the setting</param>
    /// <param name="initialValue">Initial string value</param>
    /// <param name="availableOptions">All valid string values (proto list if non-empty, otherwise range list)</param>
    /// <param name="availableOptionsGrpc">Valid uint32 enum values (proto list if non-empty, otherwise range list)</param>
    /// <param name="logger">Logger instance</param>
    /// <param name="updateCallback">Optional callback for updates</param>
    public StringSettingComponent(
        string friendlyName,
        string applicationKey,
        string[] routes,
        string[] groups,
        string[] conformances,
        string settingName,
        string initialValue,
        IReadOnlyList<string> availableOptions,
        IReadOnlyList<uint> availableOptionsGrpc,
        ILogger logger,
        SettingUpdateCallbackAsync? updateCallback = null)
        : base(friendlyName, applicationKey, routes, groups, conformances, settingName, logger, updateCallback,
               CreatePayloadMeta(availableOptions))
    {
        // The null check follows the base constructor, so a null value throws after the native
        // component already exists.
        _value = initialValue ?? throw new ArgumentNullException(nameof(initialValue));
        _availableOptions = availableOptions;

        // A mismatched initial value is kept and only warned about, unlike updates, which are
        // checked against the options.
        if (_availableOptions != null && !_availableOptions.Contains(_value, StringComparer.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "Initial value '{Value}' for setting '{SettingName}' not in available options: {Options}. Using value anyway (configuration may be out of sync).",
                _value, settingName, string.Join(", ", _availableOptions));
        }
    }

    /// <summary>
    /// Create a payload with the current string value (caller must hold lock)
    /// </summary>
    protected override Payload CreatePayload()
    {
        return new Payload
        {
            StringType = new PayloadTypeString { Value = _value }
        };
    }

    /// <summary>
    /// Build PayloadMeta advertising the valid string options for this setting.
    /// Always includes the available string options so the cloud can display
    /// valid choices without round-tripping to the device.
    /// </summary>
    private static PayloadMeta CreatePayloadMeta(IReadOnlyList<string>? availableOptions)
    {
        // A null list still produces metadata, just with no options listed.
        var meta = new PayloadTypeStringMeta { ReadOnly = false };
        if (availableOptions != null)
        {
            foreach (var option in availableOptions)
                meta.AvailableOptions.Add(option);
        }
        return new PayloadMeta { MetaStringType = meta };
    }

    /// <summary>
    /// Update value from incoming payload (caller must hold lock)
    /// </summary>
    protected override bool UpdateValueFromPayload(Payload payload)
    {
        if (payload.ValueCase != Payload.ValueOneofCase.StringType)
        {
            _logger.LogWarning(
                "Unexpected payload type {Type} for string setting '{SettingName}'",
                payload.ValueCase, _settingName);
            // The base class logs a second warning on false and returns -1 to native code.
            return false;
        }

        // Matching ignores case, yet the value is stored as received, e.g. "conferencing" is kept
        // in lowercase.
        string newValue = payload.StringType.Value;

        // Validate against available options - reject invalid values
        if (_availableOptions != null && _availableOptions.Count > 0 &&
            !_availableOptions.Contains(newValue, StringComparer.OrdinalIgnoreCase))
        {
            // The Count check guarantees index 0 exists; an empty list turns validation off.
            _logger.LogWarning(
                "Invalid value '{Value}' for setting '{SettingName}'. Valid options: {Options}. Using default: {Default}",
                newValue, _settingName,
                string.Join(", ", _availableOptions),
                _availableOptions[0]);

            // Reject and use first available option as default
            newValue = _availableOptions[0];
        }

        // Returns true even when the value was replaced, so the caller reports success and
        // notifies the substituted value.
        _value = newValue;
        return true;
    }

    /// <summary>
    /// Get a string representation of the current value for logging
    /// </summary>
    protected override string GetValueString() => _value;

    /// <summary>
    /// Get the current value for callback notification
    /// </summary>
    protected override object GetCurrentValue() => _value;

    /// <summary>
    /// Update internal value without lock acquisition (caller must hold _valueLock)
    /// </summary>
    protected override void UpdateValueInternal(object value)
    {
        // Unlike payload updates, an invalid string here is ignored and the old value stays.
        if (value is string stringValue)
        {
            // Validate against available options
            if (_availableOptions != null && _availableOptions.Count > 0 &&
                !_availableOptions.Contains(stringValue, StringComparer.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "Cannot update '{SettingName}' to invalid value '{Value}'. Valid options: {Options}",
                    _settingName, stringValue, string.Join(", ", _availableOptions));
                return;
            }

            _value = stringValue;
        }
        else
        {
            // A non-string value leaves the stored value untouched.
            _logger.LogWarning(
                "Invalid value type {Type} for string setting '{SettingName}'. Expected string.",
                value?.GetType().Name ?? "null", _settingName);
        }
    }

    // Public accessor for testing
    public string Value => _value;
}
