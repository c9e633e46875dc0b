/*
 * Enumerates DirectShow video-input devices and shows one camera's preview stream inside a
 * caller-supplied window. GetVideoDevices lists cameras with name, device path and enumeration
 * index. StartCapture turns an entry back into a capture filter, by path or else by index, and
 * adds it to a new graph. It has the capture graph builder render the filter's preview pin,
 * parents the graph's video window to the host handle and runs the graph. StopCapture tears the
 * graph, capture builder and device filter down in a fixed order; the media-control and
 * video-window fields are further interfaces on the graph object, and Dispose just calls
 * StopCapture.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using RaltaTor;

namespace ObdaRel
{
    /// <summary>
    /// Captures video from a camera using DirectShow and renders to a WPF host
    /// </summary>
    public class CameraCapture : IDisposable
    {
        // DirectShow CLSIDs
        private static readonly Guid CLSID_FilterGraph = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");
        /// <summary>
        /// These CLSIDs go to Type.GetTypeFromCLSID and Activator.CreateInstance; casting the
        /// created object to one of the private interfaces below queries it for that interface and
        /// throws InvalidCastException if it is not supported.
        /// </summary>
        private static readonly Guid CLSID_CaptureGraphBuilder2 = new Guid("BF87B6E1-8C27-11d0-B3F0-00AA003761C5");
        private static readonly Guid CLSID_SystemDeviceEnum = new Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");
        /// <summary>
        /// Not a creatable class: it names the device category that CreateClassEnumerator walks in
        /// GetVideoDevices, GetVideoDeviceFilterByPath and GetVideoDeviceFilter.
        /// </summary>
        private static readonly Guid CLSID_VideoInputDeviceCategory = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");

        // DirectShow IIDs and GUIDs
        private static readonly Guid PIN_CATEGORY_PREVIEW = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
        /// <summary>
        /// Paired with PIN_CATEGORY_PREVIEW, this tells RenderStream to connect the capture
        /// filter's preview pin that carries video.
        /// </summary>
        private static readonly Guid MEDIATYPE_Video = new Guid("73646976-0000-0010-8000-00AA00389B71");

        // Window constants
        private const int WS_CHILD = 0x40000000;
        /// <summary>
        /// StartCapture ORs these into 0x44000000: WS_CHILD makes the video window a child of the
        /// owner, positioned in its client area, and WS_CLIPSIBLINGS keeps it from painting over
        /// sibling windows of the host.
        /// </summary>
        private const int WS_CLIPSIBLINGS = 0x04000000;

        // OLE Automation boolean values
        private static class OABool
        {
            public const int False = 0;
            /// <summary>
            /// OLE Automation true has all bits set, so put_Visible receives -1 to show the window
            /// in StartCapture and 0 to hide it in StopCapture.
            /// </summary>
            public const int True = -1;
        }

        /// <summary>
        /// The graph manager owns the graph; mediaControl and videoWindow are obtained by casting
        /// this same object, so graphBuilder, captureGraphBuilder and videoDevice are the only
        /// distinct COM objects this class holds between calls.
        /// </summary>
        private IGraphBuilder graphBuilder = null;
        private ICaptureGraphBuilder2 captureGraphBuilder = null;
        private IMediaControl mediaControl = null;
        private IBaseFilter videoDevice = null;
        private IVideoWindow videoWindow = null;
        /// <summary>
        /// Host window given to StartCapture; the video window is made its child and sized with
        /// SetWindowPosition relative to it.
        /// </summary>
        private IntPtr windowHandle = IntPtr.Zero;
        /// <summary>
        /// Set true only after the graph's Run call succeeds and cleared as the first step of
        /// StopCapture, so a failed start leaves it false.
        /// </summary>
        private bool isCapturing = false;

        #region DirectShow COM Interfaces

        /// <summary>
        /// Sequential layout keeps the field order of the native media-type structure for
        /// marshalling; the two flags are marshalled as 4-byte Win32 BOOLs rather than 1-byte
        /// values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class AMMediaType
        {
            public Guid majorType;
            public Guid subType;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fixedSizeSamples;
            [MarshalAs(UnmanagedType.Bool)]
            public bool temporalCompression;
            public uint sampleSize;
            public Guid formatType;
            public IntPtr unkPtr;
            public uint formatSize;
            public IntPtr formatPtr;
        }

        /// <summary>
        /// For IUnknown-based ComImport interfaces the runtime maps members to vtable slots by
        /// declaration order, so methods here and in the interfaces below must keep their native
        /// order even when never called; removing or reordering one shifts every later call to the
        /// wrong slot.
        /// </summary>
        [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphBuilder
        {
            /// <summary>
            /// PreserveSig returns the HRESULT as an int instead of throwing, so callers check it
            /// themselves; a negative value is a failure.
            /// </summary>
            [PreserveSig]
            int AddFilter([In] IBaseFilter pFilter, [In, MarshalAs(UnmanagedType.LPWStr)] string pName);
            [PreserveSig]
            int RemoveFilter([In] IBaseFilter pFilter);
            [PreserveSig]
            int EnumFilters(out IntPtr ppEnum);
            [PreserveSig]
            int FindFilterByName([In, MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
            [PreserveSig]
            int ConnectDirect([In] IntPtr ppinOut, [In] IntPtr ppinIn, [In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType pmt);
            [PreserveSig]
            int Reconnect([In] IntPtr ppin);
            [PreserveSig]
            int Disconnect([In] IntPtr ppin);
            [PreserveSig]
            int SetDefaultSyncSource();
        }

        /// <summary>
        /// Used only as a typed reference: the class gets it from BindToObject and passes it to
        /// AddFilter, RemoveFilter and RenderStream, but calls none of its own methods.
        /// </summary>
        [ComImport,
        Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IBaseFilter
        {
            [PreserveSig]
            int GetClassID(out Guid pClassID);
            [PreserveSig]
            int Stop();
            [PreserveSig]
            int Pause();
            [PreserveSig]
            int Run(long tStart);
            [PreserveSig]
            int GetState(int dwMilliSecsTimeout, out int filtState);
            [PreserveSig]
            int SetSyncSource([In] IntPtr pClock);
            [PreserveSig]
            int GetSyncSource(out IntPtr pClock);
            int EnumPins(out IntPtr ppEnum);
            int FindPin([In, MarshalAs(UnmanagedType.LPWStr)] string Id, out IntPtr ppPin);
            [PreserveSig]
            int QueryFilterInfo([Out] IntPtr pInfo);
            [PreserveSig]
            int JoinFilterGraph([In] IntPtr pGraph, [In, MarshalAs(UnmanagedType.LPWStr)] string pName);
            int QueryVendorInfo([MarshalAs(UnmanagedType.LPWStr)] out string pVendorInfo);
        }

        /// <summary>
        /// Obtained from the system device enumerator CLSID; it is how each device method here
        /// reaches the camera monikers.
        /// </summary>
        [ComImport,
        Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICreateDevEnum
        {
            /// <summary>
            /// Each caller passes zero for dwFlags and treats any result other than zero as no
            /// devices, which covers the S_FALSE success code returned for an empty category as
            /// well as failures.
            /// </summary>
            [PreserveSig]
            int CreateClassEnumerator([In] ref Guid pType, out IEnumMoniker ppEnumMoniker, [In] int dwFlags);
        }

        /// <summary>
        /// Of these members only SetFiltergraph and RenderStream are called; the builder works on
        /// whatever graph SetFiltergraph gave it.
        /// </summary>
        [ComImport, Guid("93E5A4E0-2D50-11d2-ABFA-00A0C9C6E38D"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICaptureGraphBuilder2
        {
            [PreserveSig]
            int SetFiltergraph([In] IGraphBuilder pfg);
            [PreserveSig]
            int GetFiltergraph(out IGraphBuilder ppfg);
            [PreserveSig]
            int SetOutputFileName([In] ref Guid pType, [In, MarshalAs(UnmanagedType.LPWStr)] string lpstrFile, out IBaseFilter ppf, out IntPtr ppSink);
            [PreserveSig]
            int FindInterface([In] ref Guid pCategory, [In] ref Guid pType, [In] IBaseFilter pf, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppint);
            /// <summary>
            /// pSource is marshalled as IUnknown so either a filter or a pin could be passed;
            /// StartCapture passes the capture filter.
            /// </summary>
            [PreserveSig]
            int RenderStream([In] ref Guid pCategory, [In] ref Guid pType, [In, MarshalAs(UnmanagedType.IUnknown)] object pSource, [In] IBaseFilter pfCompressor, [In] IBaseFilter pfRenderer);
            [PreserveSig]
            int ControlStream([In] ref Guid pCategory, [In] ref Guid pType, [In] IBaseFilter pFilter, [In] IntPtr pstart, [In] IntPtr pstop, [In] short wStartCookie, [In] short wStopCookie);
            [PreserveSig]
            int AllocCapFile([In, MarshalAs(UnmanagedType.LPWStr)] string lpstr, [In] long dwlSize);
            [PreserveSig]
            int CopyCaptureFile([In, MarshalAs(UnmanagedType.LPWStr)] string lpwstrOld, [In, MarshalAs(UnmanagedType.LPWStr)] string lpwstrNew, [In] int fAllowEscAbort, [In] IntPtr pCallback);
            [PreserveSig]
            int FindPin([In] object pSource, [In] int pindir, [In] ref Guid pCategory, [In] ref Guid pType, [In, MarshalAs(UnmanagedType.Bool)] bool fUnconnected, [In] int num, out IntPtr ppPin);
        }

        /// <summary>
        /// Reached through monikers bound with BindToStorage, which exposes device properties
        /// without creating the capture filter.
        /// </summary>
        [ComImport,
        Guid("55272A00-42CB-11CE-8135-00AA004BB851"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyBag
        {
            /// <summary>
            /// The value comes back as a VARIANT converted to object; callers use ToString on it
            /// after checking for a zero result and a non-null value, and each call passes zero for
            /// pErrorLog.
            /// </summary>
            [PreserveSig]
            int Read([In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName, out object pVar, IntPtr pErrorLog);
            [PreserveSig]
            int Write([In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [In, MarshalAs(UnmanagedType.Struct)] ref object pVar);
        }

        /// <summary>
        /// Declared dual, so the runtime places the IDispatch slots ahead of these methods; the
        /// members themselves must still follow native order.
        /// </summary>
        [ComImport,
        Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"),
        InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IMediaControl
        {
            /// <summary>
            /// Only Run and Stop are called on this interface.
            /// </summary>
            [PreserveSig]
            int Run();
            [PreserveSig]
            int Pause();
            [PreserveSig]
            int Stop();
            [PreserveSig]
            int GetState(int msTimeout, out int pfs);
            int RenderFile(string strFilename);
            int AddSourceFilter([In] string strFilename, out IntPtr ppUnk);
            int get_FilterCollection(out IntPtr ppUnk);
            int get_RegFilterCollection(out IntPtr ppUnk);
            int StopWhenReady();
        }

        /// <summary>
        /// Dual like IMediaControl; obtained by casting the graph manager, which forwards these
        /// calls to the video renderer that RenderStream put in the graph.
        /// </summary>
        [ComImport, Guid("56a868b4-0ad4-11ce-b03a-0020af0ba770"),
        InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IVideoWindow
        {
            [PreserveSig]
            int put_Caption(string strCaption);
            int get_Caption(out string strCaption);
            [PreserveSig]
            int put_WindowStyle(int WindowStyle);
            int get_WindowStyle(out int WindowStyle);
            int put_WindowStyleEx(int WindowStyleEx);
            int get_WindowStyleEx(out int WindowStyleEx);
            int put_AutoShow([In] int AutoShow);
            int get_AutoShow(out int AutoShow);
            int put_WindowState(int WindowState);
            int get_WindowState(out int WindowState);
            int put_BackgroundPalette(int BackgroundPalette);
            int get_BackgroundPalette(out int BackgroundPalette);
            [PreserveSig]
            int put_Visible(int Visible);
            int get_Visible(out int Visible);
            int put_Left(int Left);
            int get_Left(out int Left);
            int put_Width(int Width);
            int get_Width(out int Width);
            int put_Top(int Top);
            int get_Top(out int Top);
            int put_Height(int Height);
            int get_Height(out int Height);
            /// <summary>
            /// StopCapture passes zero here to detach the video window from the host.
            /// </summary>
            [PreserveSig]
            int put_Owner(IntPtr Owner);
            int get_Owner(out IntPtr Owner);
            int put_MessageDrain(IntPtr Drain);
            int get_MessageDrain(out IntPtr Drain);
            int get_BorderColor(out int Color);
            int put_BorderColor(int Color);
            int get_FullScreenMode(out int FullScreenMode);
            int put_FullScreenMode(int FullScreenMode);
            int SetWindowForeground(int Focus);
            int NotifyOwnerMessage(IntPtr hwnd, int uMsg, IntPtr wParam, IntPtr lParam);
            /// <summary>
            /// Once the window is a child, coordinates are relative to the owner's client area;
            /// StartCapture and ResizeVideoWindow both place it at 0,0.
            /// </summary>
            [PreserveSig]
            int SetWindowPosition(int Left, int Top, int Width, int Height);
            int GetWindowPosition(out int pLeft, out int pTop, out int pWidth, out int pHeight);
            int GetMinIdealImageSize(out int pWidth, out int pHeight);
            int GetMaxIdealImageSize(out int pWidth, out int pHeight);
            int GetRestorePosition(out int pLeft, out int pTop, out int pWidth, out int pHeight);
            [PreserveSig]
            int HideCursor(int HideCursor);
            [PreserveSig]
            int IsCursorHidden(out int CursorHidden);
        }

        #endregion

        /// <summary>
        /// True only between a StartCapture that got through Run and the next StopCapture.
        /// </summary>
        public bool IsCapturing => isCapturing;

        /// <summary>
        /// Get list of available video input devices
        /// </summary>
        public static System.Collections.Generic.List<CameraDevice> GetVideoDevices()
        {
            // Lists video-input devices in enumeration order, opening each moniker's property bag
            // rather than creating a filter. A device is added only when its FriendlyName can be
            // read; DevicePath is optional. Every exception is swallowed, so the result is an
            // empty list when the category has no devices or the enumerator cannot be created.
            var devices = new System.Collections.Generic.List<CameraDevice>();
            IEnumMoniker enumMoniker = null;
            ICreateDevEnum devEnum = null;

            // An exception from any moniker leaves the loop for the catch below, so the list
            // gathered up to that point is returned and the enumerators are still released in the
            // finally.
            try
            {
                devEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_SystemDeviceEnum));

                Guid category = CLSID_VideoInputDeviceCategory;
                if (devEnum.CreateClassEnumerator(ref category, out enumMoniker, 0) != 0 || enumMoniker == null)
                {
                    return devices;
                }

                // Next fills this one-element array; the same slot is reused for each moniker and
                // released in the inner finally.
                IMoniker[] moniker = new IMoniker[1];
                IntPtr fetched = IntPtr.Zero;
                int index = 0;

                // Next returns zero while it delivers a moniker and a nonzero success code once
                // the category is exhausted, which ends the loop.
                while (enumMoniker.Next(1, moniker, fetched) == 0)
                {
                    IPropertyBag propBag = null;
                    try
                    {
                        // Get device name
                        Guid guidBag = typeof(IPropertyBag).GUID;
                        // Binding to storage yields the device's property bag; both the bag and
                        // the moniker are released in the finally after use.
                        moniker[0].BindToStorage(null, null, ref guidBag, out object bagObj);
                        propBag = (IPropertyBag)bagObj;

                        // Read friendly name
                        if (propBag.Read("FriendlyName", out object nameObj, IntPtr.Zero) == 0 && nameObj != null)
                        {
                            string name = nameObj.ToString();

                            // Read device path (unique identifier)
                            string devicePath = "";
                            // A missing DevicePath leaves the empty string, which makes
                            // StartCapture fall back to the index lookup.
                            if (propBag.Read("DevicePath", out object pathObj, IntPtr.Zero) == 0 && pathObj != null)
                            {
                                devicePath = pathObj.ToString();
                            }

                            devices.Add(new CameraDevice
                            {
                                Name = name,
                                DevicePath = devicePath,
                                Index = index
                            });
                        }
                    }
                    finally
                    {
                        if (propBag != null)
                            Marshal.ReleaseComObject(propBag);
                        if (moniker[0] != null)
                            Marshal.ReleaseComObject(moniker[0]);
                        // Every moniker is counted, named or not, as GetVideoDeviceFilter counts them.
                        index++;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (enumMoniker != null)
                    Marshal.ReleaseComObject(enumMoniker);
                if (devEnum != null)
                    Marshal.ReleaseComObject(devEnum);
            }

            // Also reached after the catch, so callers get a list and never an exception from
            // enumeration.
            return devices;
        }

        /// <summary>
        /// Start capturing video from specified camera and render to window handle
        /// </summary>
        public void StartCapture(CameraDevice device, IntPtr videoWindowHandle, int width, int height)
        {
            // Builds and runs a new preview graph for the device, replacing any graph left from an
            // earlier start. The handle must be a live window because the video window becomes its
            // child; width and height go to SetWindowPosition as given. On any failure the partial
            // graph is torn down and the exception is rethrown.
            if (device == null)
                throw new ArgumentNullException(nameof(device));

            if (videoWindowHandle == IntPtr.Zero)
                throw new ArgumentException("Invalid window handle", nameof(videoWindowHandle));

            try
            {
                // Ensure proper cleanup if previous capture wasn't stopped
                if (graphBuilder != null || captureGraphBuilder != null || mediaControl != null)
                {
                    Logger.Log("Found existing COM objects - cleaning up before restart");
                    // StopCapture nulls the COM fields it releases, so the graph below is built
                    // from scratch rather than extending the old one.
                    StopCapture();
                    // Give COM objects time to fully release
                    System.Threading.Thread.Sleep(100);
                }

                windowHandle = videoWindowHandle;
                Logger.Log("Starting camera capture - Device: " + device.Name + ", Path: " + device.DevicePath);
                Logger.Log($"Window handle: {windowHandle}");

                // Create the filter graph
                graphBuilder = (IGraphBuilder)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_FilterGraph));
                captureGraphBuilder = (ICaptureGraphBuilder2)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_CaptureGraphBuilder2));
                // Attaching the graph makes the capture builder add the renderer and any
                // intermediate filters into this graph during RenderStream, so the later
                // video-window and media-control casts reach them.
                int result = captureGraphBuilder.SetFiltergraph(graphBuilder);
                // Only negative HRESULTs fail; positive success codes such as S_FALSE (1) pass.
                // Marshal.ThrowExceptionForHR turns a failure into an exception that the catch
                // below handles.
                if (result < 0)
                    Marshal.ThrowExceptionForHR(result);

                Logger.Log("Filter graph created and attached");

                // Find the video device (use DevicePath if available, otherwise fall back to index)
                if (!string.IsNullOrEmpty(device.DevicePath))
                {
                    Logger.Log("Using device path to find camera: " + device.DevicePath);
                    // The path is matched as a string, whereas an index depends on the enumeration
                    // order being the same as when GetVideoDevices produced it.
                    videoDevice = GetVideoDeviceFilterByPath(device.DevicePath);
                }
                else
                {
                    Logger.Log("Using device index to find camera: " + device.Index);
                    videoDevice = GetVideoDeviceFilter(device.Index);
                }

                // Null when no moniker has a matching path, when the index is negative or past the
                // last moniker, or when the path search logged an error; the throw here reaches
                // the catch below like any other failure.
                if (videoDevice == null)
                {
                    throw new Exception("Cannot create video device filter");
                }

                Logger.Log("Video device filter created for: " + device.Name);

                // The filter joins this graph before RenderStream connects from it; the string is
                // only its label inside the graph.
                result = graphBuilder.AddFilter(videoDevice, "Video Capture");
                if (result < 0)
                {
                    // X formats the int's bits as hex, so E_FAIL (-2147467259) is logged as
                    // 0x80004005.
                    Logger.Log($"Failed to add filter to graph: HRESULT=0x{result:X}");
                    Marshal.ThrowExceptionForHR(result);
                }

                Logger.Log("Video device added to graph");

                // The compressor and renderer can be NULL; DirectShow will auto-connect
                Guid previewCategory = PIN_CATEGORY_PREVIEW;
                // Copied into locals because RenderStream takes the GUIDs by ref, and static
                // readonly fields cannot be passed by ref outside a static constructor.
                Guid videoMediaType = MEDIATYPE_Video;
                // Builds the path from the device's video preview pin to a renderer inside the
                // graph; only after this does the graph have a video window to control.
                result = captureGraphBuilder.RenderStream(
                    ref previewCategory,
                    ref videoMediaType,
                    videoDevice,
                    null,              // NULL = no intermediate filter, direct connection
                    null               // NULL = use default renderer (video window)
                );

                if (result < 0)
                {
                    Logger.Log($"Failed to render stream: HRESULT=0x{result:X}");
                    Marshal.ThrowExceptionForHR(result);
                }

                Logger.Log("Video stream rendered");

                // Get video window from graph
                videoWindow = (IVideoWindow)graphBuilder;

                // Set video window owner
                result = videoWindow.put_Owner(windowHandle);
                // Each window call below is checked the same way, and any failure reaches the
                // catch, which tears the whole graph down.
                if (result < 0) Marshal.ThrowExceptionForHR(result);

                Logger.Log($"Video window owner set to: {windowHandle}");

                // Set window style
                result = videoWindow.put_WindowStyle(WS_CHILD | WS_CLIPSIBLINGS);
                if (result < 0) Marshal.ThrowExceptionForHR(result);

                // Set window position immediately (before showing)
                Logger.Log($"Setting video window size: {width}x{height}");
                // Width and height are used as given, in host client pixels; ResizeVideoWindow
                // repeats this call with new dimensions.
                result = videoWindow.SetWindowPosition(0, 0, width, height);
                if (result < 0) Marshal.ThrowExceptionForHR(result);

                // Make video window visible
                result = videoWindow.put_Visible(OABool.True);
                if (result < 0) Marshal.ThrowExceptionForHR(result);

                Logger.Log("Video window made visible");

                // Start the graph
                mediaControl = (IMediaControl)graphBuilder;
                // Run may return S_FALSE while the graph is still moving to the running state;
                // that positive code passes the check below.
                result = mediaControl.Run();
                if (result < 0)
                {
                    Logger.Log($"Failed to run media control: HRESULT=0x{result:X}");
                    Marshal.ThrowExceptionForHR(result);
                }

                // Reached only when every step above succeeded.
                isCapturing = true;
                Logger.Log("Media control started - camera should be streaming now");
            }
            catch (Exception ex)
            {
                // The handler clears the flag, tears down whatever was built and rethrows with the
                // original stack, so callers see the real cause rather than a teardown error.
                Logger.Log("Error starting camera capture: " + ex.Message + "\n" + ex.StackTrace);
                isCapturing = false;
                StopCapture();
                throw;
            }
        }

        /// <summary>
        /// Stop video capture and clean up resources
        /// </summary>
        public void StopCapture()
        {
            // Tears down in the order the graph needs: stop it, hide and detach the window, remove
            // the device filter, drop the aliases, release device and builder, then the graph
            // itself. Each step has its own try so a failure is logged and later releases still
            // happen; errors are logged rather than thrown. Every field is null-checked, so
            // calling it twice or before any start only logs and collects.
            try
            {
                Logger.Log("Stopping camera capture...");

                // Cleared first so IsCapturing reports false even if a later step fails.
                isCapturing = false;

                // Stop the graph FIRST before releasing any objects
                if (mediaControl != null)
                {
                    try
                    {
                        // The returned HRESULT is ignored; only an exception from the call is
                        // logged.
                        mediaControl.Stop();
                        Logger.Log("Media control stopped");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Error stopping media control: " + ex.Message);
                    }
                }

                // Hide video window - but keep the COM object alive
                // (it's the same RCW as graphBuilder cast to IVideoWindow)
                if (videoWindow != null)
                {
                    try
                    {
                        // Clearing the owner detaches the video window from the host window before
                        // the graph that owns it is released.
                        videoWindow.put_Visible(OABool.False); // Hide
                        videoWindow.put_Owner(IntPtr.Zero);
                        Logger.Log("Video window hidden and owner cleared");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Error hiding video window: " + ex.Message);
                    }
                }

                // Remove filter from graph BEFORE releasing the graph
                if (graphBuilder != null)
                {
                    try
                    {
                        if (videoDevice != null)
                        {
                            // Removal happens while the graph is still alive; its return value is
                            // not checked.
                            graphBuilder.RemoveFilter(videoDevice);
                            Logger.Log("Video device filter removed from graph");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Error removing filters: " + ex.Message);
                    }
                }

                // Clear media control reference - DO NOT call ReleaseComObject on it!
                // It's the same RCW as graphBuilder (cast from graphBuilder to IMediaControl)
                mediaControl = null;
                Logger.Log("Media control reference cleared (same RCW as graphBuilder)");

                // Clear video window reference - DO NOT call ReleaseComObject on it!
                // It's also the same RCW as graphBuilder (cast from graphBuilder to IVideoWindow)
                videoWindow = null;
                Logger.Log("Video window reference cleared (same RCW as graphBuilder)");

                // Release video device
                if (videoDevice != null)
                {
                    try
                    {
                        // Releases the reference obtained from BindToObject during the device
                        // lookup.
                        Marshal.ReleaseComObject(videoDevice);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Error releasing video device: " + ex.Message);
                    }
                    videoDevice = null;
                    Logger.Log("Video device released");
                }

                // Release capture graph builder
                if (captureGraphBuilder != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(captureGraphBuilder);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Error releasing capture graph builder: " + ex.Message);
                    }
                    captureGraphBuilder = null;
                    Logger.Log("Capture graph builder released");
                }

                // Release graph builder LAST - FinalReleaseComObject releases ALL references
                // This includes graphBuilder, mediaControl (if any), and videoWindow (if any)
                if (graphBuilder != null)
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(graphBuilder);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Error releasing graph builder: " + ex.Message);
                    }
                    graphBuilder = null;
                    Logger.Log("Graph builder released");
                }

                // Force garbage collection to ensure COM objects are fully released
                GC.Collect();
                // The first collection queues finalizers for unreachable wrappers, the wait runs
                // them, and the second collection reclaims what those finalizers freed.
                GC.WaitForPendingFinalizers();
                GC.Collect();

                Logger.Log("Camera capture stopped successfully");
            }
            catch (Exception ex)
            {
                // Swallowing here lets Dispose and StartCapture's catch call StopCapture without a
                // second exception masking the first.
                Logger.Log("Error in StopCapture: " + ex.Message);
            }
        }

        /// <summary>
        /// Resize video window
        /// </summary>
        public void ResizeVideoWindow(int width, int height)
        {
            // Does nothing before a start or after StopCapture, when videoWindow is null; a failed
            // HRESULT or an exception is logged, never thrown.
            if (videoWindow != null)
            {
                try
                {
                    // Position stays at 0,0 in the host's client area; only the size changes.
                    int result = videoWindow.SetWindowPosition(0, 0, width, height);
                    if (result < 0)
                    {
                        Logger.Log($"Error resizing video window: HRESULT={result:X}");
                    }
                    else
                    {
                        Logger.Log($"Video window resized to: {width}x{height}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Exception resizing video window: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Get video device filter by device path (unique identifier)
        /// </summary>
        private IBaseFilter GetVideoDeviceFilterByPath(string devicePath)
        {
            // Walks the video-input monikers, reads each DevicePath and binds only the one that
            // matches, so other cameras are not instantiated. Returns null when nothing matches or
            // the enumerators cannot be created; errors are logged, not thrown.
            IEnumMoniker enumMoniker = null;
            ICreateDevEnum devEnum = null;
            IBaseFilter result = null;

            try
            {
                devEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_SystemDeviceEnum));

                Guid category = CLSID_VideoInputDeviceCategory;
                if (devEnum.CreateClassEnumerator(ref category, out enumMoniker, 0) != 0 || enumMoniker == null)
                {
                    Logger.Log("No video devices found in system");
                    return null;
                }

                IMoniker[] monikers = new IMoniker[1];
                IntPtr fetched = IntPtr.Zero;

                while (enumMoniker.Next(1, monikers, fetched) == 0)
                {
                    IPropertyBag propBag = null;
                    try
                    {
                        // This inner try logs a failure on one moniker and moves to the next, so
                        // one unreadable device does not end the search.
                        try
                        {
                            // Get bound IPropertyBag interface
                            Guid guidBag = typeof(IPropertyBag).GUID;
                            monikers[0].BindToStorage(null, null, ref guidBag, out object bagObj);
                            propBag = (IPropertyBag)bagObj;

                            // Check DevicePath property
                            if (propBag.Read("DevicePath", out object pathObj, IntPtr.Zero) == 0 && pathObj != null)
                            {
                                string currentPath = pathObj.ToString();
                                Logger.Log("Comparing paths - Looking for: " + devicePath + ", Found: " + currentPath);

                                // Case is ignored, so a path that differs only in letter case
                                // still matches.
                                if (string.Equals(currentPath, devicePath, StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.Log("Match found! Binding to device...");
                                    // Match found - bind to the device and return
                                    Guid guidFilter = typeof(IBaseFilter).GUID;
                                    // BindToObject creates the capture filter; StartCapture keeps
                                    // the returned reference in videoDevice and StopCapture
                                    // releases it.
                                    monikers[0].BindToObject(null, null, ref guidFilter, out object filterObj);
                                    result = (IBaseFilter)filterObj;

                                    // Release property bag and moniker immediately
                                    if (propBag != null)
                                    {
                                        // Both the bag and the moniker are set to null after
                                        // release so the finally below does not release them a
                                        // second time.
                                        Marshal.ReleaseComObject(propBag);
                                        propBag = null;
                                    }
                                    Marshal.ReleaseComObject(monikers[0]);
                                    monikers[0] = null;

                                    // enumMoniker is released in the outer finally block
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed read or bind is logged and the loop continues with the next
                            // moniker.
                            Logger.Log("Error reading device properties: " + ex.Message);
                        }
                    }
                    finally
                    {
                        // Release whatever is still held for this moniker
                        if (propBag != null)
                        {
                            try { Marshal.ReleaseComObject(propBag); } catch { }
                        }
                        if (monikers[0] != null)
                        {
                            try { Marshal.ReleaseComObject(monikers[0]); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the per-moniker handling land here, such as creating the
                // device enumerator.
                Logger.Log("Error enumerating devices by path: " + ex.Message);
            }
            finally
            {
                if (enumMoniker != null)
                {
                    try { Marshal.ReleaseComObject(enumMoniker); } catch { }
                }
                if (devEnum != null)
                {
                    try { Marshal.ReleaseComObject(devEnum); } catch { }
                }
            }

            // Null unless a moniker's DevicePath matched and binding succeeded.
            return result;
        }

        /// <summary>
        /// Get video device filter by device index
        /// </summary>
        private IBaseFilter GetVideoDeviceFilter(int deviceIndex)
        {
            // Binds the moniker at the given position in enumeration order, counting every moniker
            // as GetVideoDevices does. Example: deviceIndex 2 releases the first two monikers and
            // binds the third; with only two devices the loop ends and null is returned. Unlike
            // the other lookups it has no catch, so errors reach StartCapture's handler.
            IEnumMoniker enumMoniker = null;
            ICreateDevEnum devEnum = null;
            IBaseFilter result = null;

            try
            {
                devEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_SystemDeviceEnum));

                Guid category = CLSID_VideoInputDeviceCategory;
                if (devEnum.CreateClassEnumerator(ref category, out enumMoniker, 0) != 0 || enumMoniker == null)
                {
                    return null;
                }

                IMoniker[] moniker = new IMoniker[1];
                IntPtr fetched = IntPtr.Zero;
                int index = 0;

                while (enumMoniker.Next(1, moniker, fetched) == 0)
                {
                    if (index == deviceIndex)
                    {
                        Guid iid = typeof(IBaseFilter).GUID;
                        moniker[0].BindToObject(null, null, ref iid, out object baseFilter);
                        result = (IBaseFilter)baseFilter;

                        // The moniker is only needed to create the filter, so it is released once
                        // bound.
                        Marshal.ReleaseComObject(moniker[0]);
                        break;
                    }

                    Marshal.ReleaseComObject(moniker[0]);
                    index++;
                }
            }
            finally
            {
                if (enumMoniker != null)
                    Marshal.ReleaseComObject(enumMoniker);
                if (devEnum != null)
                    Marshal.ReleaseComObject(devEnum);
            }

            return result;
        }


        /// <summary>
        /// Delegates to StopCapture with no disposed flag, so an instance can be started again
        /// after Dispose, and disposing twice only repeats the logged teardown.
        /// </summary>
        public void Dispose()
        {
            StopCapture();
        }
    }
}
