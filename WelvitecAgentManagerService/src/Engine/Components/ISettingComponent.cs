namespace Welvitec.AgentManager.Service.Engine.Components;

/// <summary>
/// Delegate for async setting update with callback completion notification.
/// This is how the NativeEngineBridge will route gRPC calls to component updates.
/// </summary>
/// <param name="settingName">Name of the setting that changed</param>
/// <param name="newValue">New value for the setting</param>
/// <returns>Task that completes when callback finishes processing (gRPC call sent)</returns>
public delegate Task SettingUpdateCallbackAsync(string settingName, object newValue);

/// <summary>
/// Interface for setting components (Value: Number, String, Enum, Boolean)
/// </summary>
public interface ISettingComponent : IDisposable
{
    /// <summary>
    /// Native component handle (nint) returned by C interop layer
    /// This handle is passed to C functions to identify the component instance.
    /// </summary>
    public nint Handle { get; }

    /// <summary>
    /// Setting name for this component as defined in ComponentSettingDefinition.Name
    /// This is the name of the setting definition used to create this component.
    /// Use this instead of ComponentDefinition.ComponentName for setting updates.
    /// </summary>
    public string SettingName { get; }

    /// <summary>
    /// Update the component's current value from device (called by polling or watch events)
    /// This updates the component instance's value, but does NOT notify BWP engine.
    /// Call NotifyCurrentValue() to send the new value to BWP.
    /// </summary>
    /// <param name="value">New value from gRPC (type depends on component type)</param>
    public void UpdateValue(object value);

    /// <summary>
    /// Notify BWP engine of component's current value (outbound - native → BWP engine)
    /// Collects current value and informs BWP engine. Does NOT modify component's stored value.
    /// All components use value reporting path (DmpEntityValueComponentReportCurrentValue*)
    /// </summary>
    public void NotifyCurrentValue();
}
