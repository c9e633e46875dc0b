/*
 * Holds one boolean setting value and supplies the SettingComponentBase overrides that turn it
 * into a BWP bool payload, read it back from an incoming payload, and expose it as text or a boxed
 * object.
 */
using Microsoft.Extensions.Logging;
using static BwpEngineApi.Payload;

namespace Welvitec.AgentManager.Service.Engine.Components;

public class BoolSettingComponent : SettingComponentBase
{
    private bool _value;

    public BoolSettingComponent(
        string friendlyName,
        string applicationKey,
        string[] routes,
        string[] groups,
        string[] conformances,
        string settingName,
        bool initialValue,
        ILogger logger,
        SettingUpdateCallbackAsync? updateCallback = null)
        : base(friendlyName, applicationKey, routes, groups, conformances, settingName, logger, updateCallback)
    {
        _value = initialValue;
    }

    protected override BwpEngineApi.Payload CreatePayload() => new()
    {
        BoolType = new BwpEngineApi.PayloadTypeBool { Value = _value }
    };

    protected override bool UpdateValueFromPayload(BwpEngineApi.Payload payload)
    {
        // A payload carrying any other value case is rejected with false and leaves the stored
        // value as it was.
        if (payload.ValueCase == ValueOneofCase.BoolType)
        {
            _value = payload.BoolType.Value;
            return true;
        }
        return false;
    }

    protected override string GetValueString() => _value.ToString();

    protected override object GetCurrentValue() => _value;
    protected override void UpdateValueInternal(object value)
    {
        // Values that are not bool are ignored without error.
        if (value is bool boolValue)
            _value = boolValue;
    }
    public bool Value => _value;
}
