using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// FileId enum and SaveData/LoadData callbacks for the BWP Device Engine C library.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// FileId enum for persisted data callbacks.
    /// </summary>
    public enum FileId
    {
        /// <summary>
        /// Only one persisted file kind exists; its value of 0 must match the native enum.
        /// </summary>
        PersistedEntityReport
    }

    /// <summary>
    /// Callback for the engine lib to retrieve the last stored entity report
    /// for this device engine.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate IntPtr LoadDataCallback(IntPtr context, FileId fileId, out nuint sizeOut);

    /// <summary>
    /// Callback for the engine lib to store the current entity report for this device engine.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void SaveDataCallback(IntPtr context, FileId fileId, IntPtr data, nuint size);
}
