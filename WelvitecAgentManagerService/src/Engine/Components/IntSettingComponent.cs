/*
 * Holds one 32-bit integer setting value and supplies the SettingComponentBase overrides that map
 * it to a BWP Int32 payload and back, and expose it as text or a boxed object.
 */
using Microsoft.Extensions.Logging;
using static BwpEngineApi.Payload;

namespace Welvitec.AgentManager.Service.Engine.Components;

public sealed class IntSettingComponent : SettingComponentBase
{
    private int _value;

    public IntSettingComponent(
        string friendlyName,
        string applicationKey,
        string[] routes,
        string[] groups,
        string[] conformances,
        string settingName,
        int initialValue,
        ILogger logger,
        SettingUpdateCallbackAsync? updateCallback = null)
        : base(friendlyName, applicationKey, routes, groups, conformances, settingName, logger, updateCallback)
    {
        _value = initialValue;
    }

    protected override BwpEngineApi.Payload CreatePayload() => new()
    {
        Int32Type = new BwpEngineApi.PayloadTypeInt32 { Value = _value }
    };

    protected override bool UpdateValueFromPayload(BwpEngineApi.Payload payload)
    {
        // Only the Int32Type case is accepted; any other case returns false and keeps the current
        // value.
        if (payload.ValueCase == ValueOneofCase.Int32Type)
        {
            _value = payload.Int32Type.Value;
            return true;
        }
        return false;
    }

    protected override string GetValueString() => _value.ToString();
    protected override object GetCurrentValue() => _value;
    protected override void UpdateValueInternal(object value)
    {
        // The pattern needs exactly a boxed int, so a boxed uint or long such as 5u is ignored and
        // the value stays unchanged.
        if (value is int intValue)
            _value = intValue;
    }
    public int Value => _value;
}
