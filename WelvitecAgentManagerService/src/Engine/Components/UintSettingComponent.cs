using BwpEngineApi;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Engine.Components;

/// <summary>
/// Setting component for uint32 values
/// </summary>
public class UintSettingComponent : SettingComponentBase
{
    private uint _value;
    private readonly uint? _minValue;
    private readonly uint? _maxValue;

    /// <summary>
    /// Constructor for uint setting component
    /// </summary>
    /// <param name="friendlyName">Friendly name of the component</param>
    /// <param name="applicationKey">Application key from settings</param>
    /// <param name="routes">Routes this component applies to</param>
    /// <param name="groups">Groups this component belongs to</param>
    /// <param name="conformances">Conformances this component supports</param>
    /// <param name="settingName">Name of the setting</param>
    /// <param name="initialValue">Initial uint32 value</param>
    /// <param name="minValue">Minimum value (inclusive)</param>
    /// <param name="maxValue">Maximum value (inclusive)</param>
    /// <param name="logger">Logger instance</param>
    /// <param name="updateCallback">Optional callback for updates</param>
    public UintSettingComponent(
        string friendlyName,
        string applicationKey,
        string[] routes,
        string[] groups,
        string[] conformances,
        string settingName,
        uint initialValue,
        uint? minValue,
        uint? maxValue,
        ILogger logger,
        SettingUpdateCallbackAsync? updateCallback = null)
        : base(friendlyName, applicationKey, routes, groups, conformances, settingName, logger, updateCallback,
               (minValue.HasValue && maxValue.HasValue) ? CreatePayloadMeta(minValue, maxValue) : null)
    {
        // Bounds are stored but not checked here or on update; they only feed the advertised
        // metadata.
        _value = initialValue;
        _minValue = minValue;
        _maxValue = maxValue;
    }

    /// <summary>
    /// Create a payload with the current uint value (caller must hold lock)
    /// </summary>
    protected override Payload CreatePayload()
    {
        return new Payload
        {
            Uint32Type = new PayloadTypeUInt32 { Value = _value }
        };
    }
    
    /// <summary>
    /// Build PayloadMeta advertising min/max constraints for Uint32 settings.
    /// Only called when both bounds are available.
    /// </summary>
    private static PayloadMeta CreatePayloadMeta(uint? min, uint? max)
    {
        // The fallbacks are never used because the constructor passes metadata only when both
        // bounds have values.
        var meta = new PayloadTypeUInt32Meta
        {
            ReadOnly = false,
            Min = min ?? 0U,      // Safe: caller only passes both when both are non-null
            Max = max ?? 0U
        };
        return new PayloadMeta { MetaUint32Type = meta };
    }

    /// <summary>
    /// Update value from incoming payload (caller must hold lock)
    /// </summary>
    protected override bool UpdateValueFromPayload(Payload payload)
    {
        // Any uint is accepted; the advertised min and max are not enforced here.
        if (payload.ValueCase == Payload.ValueOneofCase.Uint32Type)
        {
            _value = payload.Uint32Type.Value;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Get a string representation of the current value for logging
    /// </summary>
    protected override string GetValueString() => _value.ToString();

    /// <summary>
    /// Get the current value for callback notification
    /// </summary>
    protected override object GetCurrentValue() => _value;

    /// <summary>
    /// Update internal value without lock acquisition (caller must hold _valueLock)
    /// </summary>
    protected override void UpdateValueInternal(object value)
    {
        // Boxed values of other integer types, such as int, do not match and are silently ignored.
        if (value is uint uintValue)
        {
            _value = uintValue;
        }
    }

    // Public accessor for testing
    public uint Value => _value;
}
