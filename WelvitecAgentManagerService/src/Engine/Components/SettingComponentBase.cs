using System.Runtime.InteropServices;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Welvitec.AgentManager.Service.Engine.Interop;

namespace Welvitec.AgentManager.Service.Engine.Components;

/// <summary>
/// Abstract base class for setting components
/// </summary>
public abstract class SettingComponentBase : ISettingComponent, IDisposable
{
    protected nint _componentHandle;
    protected readonly string _settingName;
    protected readonly SettingUpdateCallbackAsync? _updateCallback;
    protected readonly ILogger _logger;
    /// <summary>
    /// Pins this instance for the native context pointer; freed only in Dispose, so an undisposed
    /// component is never collected.
    /// </summary>
    private readonly GCHandle _gcHandle;
    private bool _disposed;
    private nint _callbacksPtr;

    // Callback delegates (kept alive as instance fields)
    private readonly BwpDeviceEngineInterop.GetInitialReportValueCallback _getInitialReportValueDelegate;
    /// <summary>
    /// These fields keep the delegates reachable; if one were collected, its function pointer held
    /// by native code would dangle.
    /// </summary>
    private readonly BwpDeviceEngineInterop.CollectCurrentValueCallback _collectCurrentValueDelegate;
    private readonly BwpDeviceEngineInterop.SetValueCallback _setValueDelegate;
    private readonly BwpDeviceEngineInterop.SetupChangeListenerCallback _setupChangeListenerDelegate;
    private readonly BwpDeviceEngineInterop.TeardownChangeListenerCallback _teardownChangeListenerDelegate;

    // Memory tracking for alloc/free pairs
    private nint _protoDataPtr;
    private nint _appKeyPtr;
    private nint _routesPtr;
    private nint _groupsPtr;
    private nint _conformancesPtr;
    private nint[] _routeStringPtrs = null;
    private nint[] _groupStringPtrs = null;
    private nint[] _conformanceStringPtrs = null;

    /// <summary>
    /// Create a payload with the current setting value (must be implemented by derived class)
    /// Caller must hold _valueLock
    /// </summary>
    protected abstract BwpEngineApi.Payload CreatePayload();
    
    /// <summary>
    /// Update the internal value from a payload (must be implemented by derived class)
    /// Caller must hold _valueLock
    /// </summary>
    protected abstract bool UpdateValueFromPayload(BwpEngineApi.Payload payload);
    
    /// <summary>
    /// Get a string representation of the current value for logging
    /// Caller must hold _valueLock
    /// </summary>
    protected abstract string GetValueString();

    /// <summary>
    /// Get the current value for callback notification
    /// Caller must hold _valueLock
    /// </summary>
    protected abstract object GetCurrentValue();

    /// <summary>
    /// Update internal value without lock acquisition (caller must hold _valueLock)
    /// </summary>
    protected abstract void UpdateValueInternal(object value);

    /// <summary>
    /// Handle to the engine component
    /// </summary>
    public nint Handle => _componentHandle;
    
    /// <summary>
    /// The setting name (ValueComponent name) for response subject routing
    /// </summary>
    public string SettingName => _settingName;

    // Value lock - protects the setting value from concurrent access via public methods and native callbacks
    private readonly object _valueLock = new();

    /// <summary>
    /// Constructor to create base setting component
    /// </summary>
    /// <param name="friendlyName">Friendly name of the component (typically the setting name)</param>
    /// <param name="applicationKey">Application key</param>
    /// <param name="routes">Routes this component applies to</param>
    /// <param name="groups">Groups this component belongs to</param>
    /// <param name="conformances">Conformances this component supports</param>
    /// <param name="settingName">Name of the setting for logging</param>
    /// <param name="logger">Logger instance</param>
    /// <param name="updateCallback">Optional callback for updates</param>
    /// <param name="payloadMeta">Optional payload metadata (capability hints like available options, min/max values)</param>
    protected SettingComponentBase(
        string friendlyName,
        string applicationKey,
        string[] routes,
        string[] groups,
        string[] conformances,
        string settingName,
        ILogger logger,
        SettingUpdateCallbackAsync? updateCallback = null,
        BwpEngineApi.PayloadMeta? payloadMeta = null)
    {
        // Validated before any native allocation, so a null argument throws without leaking
        // unmanaged memory.
        _settingName = settingName ?? throw new ArgumentNullException(nameof(settingName));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _updateCallback = updateCallback;

        // Keep a handle to this instance so native code can call back to it
        _gcHandle = GCHandle.Alloc(this);

        // Create callback delegates (keep them alive)
        _getInitialReportValueDelegate = GetInitialReportValue;
        _collectCurrentValueDelegate = CollectCurrentValue;
        _setValueDelegate = SetValue;
        _setupChangeListenerDelegate = SetupChangeListener;
        _teardownChangeListenerDelegate = TeardownChangeListener;

        // Create callbacks structure
        var callbacks = new BwpDeviceEngineInterop.ValueComponentCallbacks
        {
            context = GCHandle.ToIntPtr(_gcHandle),
            get_initial_report_value = Marshal.GetFunctionPointerForDelegate(_getInitialReportValueDelegate),
            collect_current_value = Marshal.GetFunctionPointerForDelegate(_collectCurrentValueDelegate),
            set_value = Marshal.GetFunctionPointerForDelegate(_setValueDelegate),
            setup_change_listener = Marshal.GetFunctionPointerForDelegate(_setupChangeListenerDelegate),
            teardown_change_listener = Marshal.GetFunctionPointerForDelegate(_teardownChangeListenerDelegate)
        };

        // Allocate and copy callbacks structure
        _callbacksPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BwpDeviceEngineInterop.ValueComponentCallbacks>());
        // fDeleteOld is false because the buffer is freshly allocated and holds no previous
        // structure to release.
        Marshal.StructureToPtr(callbacks, _callbacksPtr, false);
        
        _logger.LogDebug("Component '{SettingName}' callbacks allocated at 0x{Address:X} [setup_change_listener=0x{SetupCL:X}, set_value=0x{SetVal:X}]",
            settingName, _callbacksPtr.ToInt64(), callbacks.setup_change_listener.ToInt64(), callbacks.set_value.ToInt64());        // Create ValueComponent proto
        var valueComponent = new BwpEngineApi.ValueComponent
        {
            FriendlyName = friendlyName
        };
        
        // Set payload metadata if provided (capability hints like available options, min/max)
        if (payloadMeta != null)
        {
            // Without metadata the component advertises only its friendly name and the cloud gets
            // no option or range hints.
            valueComponent.PayloadMeta = payloadMeta;
        }
        
        // Serialize proto to bytes
        byte[] protoData = valueComponent.ToByteArray();

        // Allocate and copy proto data
        _protoDataPtr = Marshal.AllocHGlobal(protoData.Length);
        Marshal.Copy(protoData, 0, _protoDataPtr, protoData.Length);
        
        // Allocate and copy application key
        _appKeyPtr = Marshal.StringToHGlobalAnsi(applicationKey);

        // Allocate and copy routes array
        (_routesPtr, _routeStringPtrs) = MarshalStringArrayWithTracking(routes);

        // Allocate and copy groups array
        (_groupsPtr, _groupStringPtrs) = MarshalStringArrayWithTracking(groups);

        // Allocate and copy conformances array
        (_conformancesPtr, _conformanceStringPtrs) = MarshalStringArrayWithTracking(conformances);

        // Create component
        int result = BwpDeviceEngineInterop.bwp_deveng_value_component_create(
            _protoDataPtr,
            (UIntPtr)protoData.Length,
            _appKeyPtr,  // Use stored pointer instead of allocating again
            _routesPtr,
            (UIntPtr)(routes?.Length ?? 0),
            _groupsPtr,
            (UIntPtr)(groups?.Length ?? 0),
            _conformancesPtr,
            (UIntPtr)(conformances?.Length ?? 0),
            _callbacksPtr,
            out _componentHandle);

        // On failure Dispose is never reached, so the GC handle is freed here.
        if (result != BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS)
        {
            // Cleanup on failure
            FreeAllocatedMemory();
            _gcHandle.Free();
            
            // The handle is still zero here, so NotifyCurrentValue would return early on this
            // instance.
            throw new InvalidOperationException($"Failed to create component: {settingName}");
        }
    }

    /// <summary>
    /// Allocate and copy string array to native memory with tracking.
    /// Returns both the array pointer and individual string pointers for cleanup.
    /// </summary>
    private static (nint arrayPtr, nint[] stringPtrs) MarshalStringArrayWithTracking(string[] strings)
    {
        // Null and empty arrays both yield a zero pointer; the create call then gets a count of
        // zero for that list.
        if (strings == null || strings.Length == 0)
        {
            // Null tracking array tells FreeStringArrayMemory there are no per-string buffers to
            // release.
            return (IntPtr.Zero, null);
        }

        var stringPtrs = new nint[strings.Length];
        for (int i = 0; i < strings.Length; i++)
        {
            // Each string gets its own ANSI buffer; characters outside the system code page are
            // not preserved.
            stringPtrs[i] = Marshal.StringToHGlobalAnsi(strings[i]);
        }

        // One pointer-sized slot per string, e.g. three routes on a 64-bit process take 24 bytes.
        var arrayPtr = Marshal.AllocHGlobal(IntPtr.Size * strings.Length);
        Marshal.Copy(stringPtrs, 0, arrayPtr, strings.Length);
        
        return (arrayPtr, stringPtrs);
    }
    
    /// <summary>
    /// Free all allocated native memory in the constructor
    /// </summary>
    private void FreeAllocatedMemory()
    {
        // Free proto data
        if (_protoDataPtr != IntPtr.Zero)
        {
            // Each pointer is zeroed after freeing so a second call, from the constructor failure
            // path or Dispose, frees nothing twice.
            Marshal.FreeHGlobal(_protoDataPtr);
            _protoDataPtr = IntPtr.Zero;
        }

        // Free app key
        if (_appKeyPtr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_appKeyPtr);
            _appKeyPtr = IntPtr.Zero;
        }

        // Free callbacks
        if (_callbacksPtr != IntPtr.Zero)
        {
            // The callbacks table is freed only after the component is destroyed in Dispose, since
            // native code reads it until then.
            Marshal.FreeHGlobal(_callbacksPtr);
            _callbacksPtr = IntPtr.Zero;
        }

        // Free routes
        FreeStringArrayMemory(ref _routesPtr, ref _routeStringPtrs);

        // Free groups
        FreeStringArrayMemory(ref _groupsPtr, ref _groupStringPtrs);

        // Free conformances
        FreeStringArrayMemory(ref _conformancesPtr, ref _conformanceStringPtrs);
    }

    /// <summary>
    /// Zeroing through ref makes repeated frees of the same field a no-op.
    /// </summary>
    private static void FreeIfNotZero(
        ref nint ptr
    )
    {
        if (ptr == IntPtr.Zero)
            return;

        Marshal.FreeHGlobal(ptr);
        ptr = IntPtr.Zero;
    }

    private static void FreeStringArrayMemory(
        ref nint arrayPtr,
        ref nint[]? stringPtrs
    )
    {
        // Free individual string pointers
        if (stringPtrs != null)
        {
            foreach (var stringPtr in stringPtrs)
            {
                if (stringPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(stringPtr);
                }
            }
            // Cleared so a later call does not free the string buffers again.
            stringPtrs = null;
        }
        
        // Free the array pointer
        FreeIfNotZero(ref arrayPtr);
    }

    /// <summary>
    /// Update the internal value (polymorphic)
    /// </summary>
    public void UpdateValue(
       object value
    )
    {
        // Only the update is locked; notifying happens after release to keep native locks out of
        // this one.
        lock (_valueLock)
        {
            // Invalid values are logged and dropped by the derived class, yet a notification of
            // the unchanged value still follows.
            UpdateValueInternal(value);
        }
        
        // Notify that value changed (cloud should know)
        NotifyCurrentValue();
    }
    
    /// <summary>
    /// Notify the cloud of the current value (called after SET operations to update the first cache layer)
    /// </summary>
    public void NotifyCurrentValue()
    {
        // Skip if disposed or component not yet created
        if (_disposed || _componentHandle == IntPtr.Zero)
        {
            // Also covers a failed constructor, where no component handle was ever set.
            return;
        }
        
        BwpEngineApi.Payload payload;
        
        // Acquire value lock to build payload from current state
        lock (_valueLock)
        {
            payload = CreatePayload();
        }

        // CRITICAL: Serialize and notify OUTSIDE the lock!
        // The engine has internal locks that native code might hold while calling back.
        // Holding BOTH locks causes circular lock ordering with native code.
        
        // Serialize payload
        byte[] protoData = payload.ToByteArray();

        // Allocate and copy proto data
        nint protoDataPtr = Marshal.AllocHGlobal(protoData.Length);
        // The native call receives a copy; the buffer is freed right after it returns, so native
        // code must not keep the pointer.
        Marshal.Copy(protoData, 0, protoDataPtr, protoData.Length);
        
        try
        {
            // Call native function to notify without holding _valueLock
            _logger.LogDebug("[Notify] {SettingName} current value: {Value}", _settingName, GetValueString());
            // GetValueString is read here without _valueLock, so the logged value may differ from
            // the payload sent.
            BwpDeviceEngineInterop.bwp_deveng_value_component_notify_current_value(
                _componentHandle,
                protoDataPtr,
                (UIntPtr)protoData.Length);
        }
        finally
        {
            // Free proto data
            Marshal.FreeHGlobal(protoDataPtr);
        }
    }

    /// <summary>
    /// Callback to get initial report value (native calls this)
    /// </summary>
    private nint GetInitialReportValue(nint context, out UIntPtr sizeOut)
    {
        try
        {
            BwpEngineApi.Payload payload;
            
            // Acquire value lock to build payload from current state
            lock (_valueLock)
            {
                // Only payload building is locked; serialization and the native copy happen
                // outside.
                payload = CreatePayload();
            }

            // Serialize payload
            byte[] buffer = payload.ToByteArray();
            
            // Allocate TRANSIENT response buffer
            nint outputPtr = Marshal.AllocHGlobal(buffer.Length);
            // Ownership passes to native code on success; this method never frees it.
            Marshal.Copy(buffer, 0, outputPtr, buffer.Length);

            // Set output size
            sizeOut = (UIntPtr)buffer.Length;

            // Return pointer (native will free this)
            return outputPtr;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetInitialReportValue for {SettingName}", _settingName);
            // A zero pointer with zero size signals failure to the native caller; exceptions must
            // not cross the native boundary.
            sizeOut = UIntPtr.Zero;
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Callback to collect current value (native calls this)
    /// </summary>
    private int CollectCurrentValue(nint context)
    {
        try
        {
            // Pushes the value through notify instead of returning it, so the engine gets it from
            // the notify call.
            NotifyCurrentValue();
            return BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in CollectCurrentValue for {SettingName}", _settingName);
            // Native callers read 0 as success and -1 as failure; every callback returns one of
            // these.
            return BwpDeviceEngineInterop.BWP_DEVENG_RET_ERROR;
        }
    }

    /// <summary>
    /// Callback to set value (native calls this)
    /// </summary>
    private int SetValue(nint context, nint payloadData, UIntPtr size)
    {
        try
        {
            // Deserialize payload
            int dataSize = (int)size.ToUInt32();
            // The size is narrowed to 32 bits; payloads are assumed to fit in an int.
            byte[] buffer = new byte[dataSize];
            Marshal.Copy(payloadData, buffer, 0, dataSize);

            // A malformed buffer throws here and is reported as -1 by the outer catch.
            var payload = BwpEngineApi.Payload.Parser.ParseFrom(buffer);

            bool updated;
            string valueStr;
            lock (_valueLock)
            {
                updated = UpdateValueFromPayload(payload);
                // The string is captured under the lock so the log matches the value just stored.
                valueStr = updated ? GetValueString() : string.Empty;
            }

            if (!updated)
            {
                _logger.LogWarning("Unexpected payload type for {SettingName}: {PayloadCase}",
                    _settingName, payload.ValueCase);
                // Derived classes return false only for a payload of the wrong type; a disallowed
                // string is replaced, not rejected.
                return BwpDeviceEngineInterop.BWP_DEVENG_RET_ERROR;
            }
            
            // Logging, notifying and the user callback all run after the lock is released so
            // native code can reenter.
            _logger.LogInformation("[SettingUpdate] {SettingName} set to {Value}", _settingName, valueStr);

            // Notify with current value (after update)
            NotifyCurrentValue();

            // Call user callback in background thread with current value
            if (_updateCallback != null)
            {
                object currentValue;
                lock (_valueLock)
                {
                    // Read again under a fresh lock, so a concurrent update between the two locks
                    // may be what the callback sees.
                    currentValue = GetCurrentValue();
                }
                
                // Fire-and-forget keeps the native thread from waiting on user code; faults are
                // logged, never returned to native code.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _updateCallback(_settingName, currentValue).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in setting update callback for {SettingName}", _settingName);
                    }
                });
            }
            
            return BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting {SettingName}", _settingName);
            return BwpDeviceEngineInterop.BWP_DEVENG_RET_ERROR;
        }
    }

    /// <summary>
    /// Callback when the cloud subscribes to this setting
    /// </summary>
    private int SetupChangeListener(nint context)
    {
        _logger.LogInformation("[ChangeListener] Cloud subscribed to {SettingName}", _settingName);
        return BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS;
    }

    /// <summary>
    /// Callback when the cloud unsubscribes from this setting
    /// </summary>
    private int TeardownChangeListener(nint context)
    {
        _logger.LogInformation("[ChangeListener] Cloud unsubscribed from {SettingName}", _settingName);
        return BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS;
    }

    public virtual void Dispose()
    {
        if (_disposed)
            return;

        // Set first so NotifyCurrentValue stops before the handle is cleared.
        _disposed = true;

        // Destroy component
        if (_componentHandle != IntPtr.Zero)
        {
            // Destroyed before the GC handle and callbacks table are freed, since native callbacks
            // use both.
            BwpDeviceEngineInterop.bwp_deveng_value_component_destroy(_componentHandle);
            _componentHandle = IntPtr.Zero;
        }

        // Free GC handle
        if (_gcHandle.IsAllocated)
        {
            _gcHandle.Free();
        }

        // Free all allocated native memory
        FreeAllocatedMemory();
    }
}
