using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine.Interop;

/// <summary>
/// Create function and config/callbacks structures for the BWP Device Engine C library.
/// </summary>
public static partial class BwpDeviceEngineInterop
{
    /// <summary>
    /// Callbacks structure (4 fields).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Callbacks
    {
        /// <summary>
        /// Field order must match the native struct, since the layout is sequential.
        /// </summary>
        public IntPtr context;
        public IntPtr uuid_generator;
        public IntPtr save_data;
        public IntPtr load_data;
    }

    /// <summary>
    /// Config structure (4 fields).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Config
    {
        /// <summary>
        /// Pointers to native strings plus a pointer to a Callbacks struct, which must stay valid
        /// while the engine uses them.
        /// </summary>
        public IntPtr engine_type;
        public IntPtr engine_id;
        public IntPtr device_id;
        public IntPtr callbacks;
    }

    // Engine create
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    // Returns: BWP_DEVENG_RET_SUCCESS (0) or BWP_DEVENG_RET_ERROR (-1)
    // Returns: engineOut (IntPtr to BwpDeviceEngine instance)
    public static extern int bwp_deveng_create(IntPtr config, out IntPtr engineOut);
}
