/*
 * Runs a CefSharp browser tab, whose address comes from a JSON config file, and a camera tab
 * driven by two gRPC services. On load and on each show raised by _mtrClient, FetchURL stores two
 * flags on _mtrClient, cameras are listed, the second service's channel is rebuilt, and the flags
 * choose the starting tab. The browser reloads through a timer that stops itself on each tick and
 * retries 3000 ms after each load error. Selecting a camera loads zoom, pan and tilt limits, then
 * the eptz mode, then starts the stream; a 5 s timer diffs the device list by serial.
 */
using System;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Runtime.InteropServices;
using RaltaTor;
using System.Windows.Input;
using CefSharp;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using UsbManager;
using ObdaRel.Configuration;
using System.Windows.Media;
using System.Windows.Controls;
using Duvc;

namespace ObdaRel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Path of the JSON config under the application data folder; FetchURL reads it and
        /// configFileWatcher watches it, so both always refer to the same file.
        /// </summary>
        String configFileName = RaltaTor.FileStorage.GetAppDataFilePath("RaltaTor.config");
        RaltaTor.FileWatcher? configFileWatcher;
        /// <summary>
        /// Reload timer for the browser tab. Each tick stops it, so it fires once per Start;
        /// WebView_LoadError and ShowWebView_Click are the places that start it again.
        /// </summary>
        System.Timers.Timer? timer;
        /// <summary>
        /// Delay before the next reload in normal running; Timer_Elapsed restores this value on
        /// every tick, so a retry interval set after an error lasts for one tick only.
        /// </summary>
        int timerInterval = 100;
        /// <summary>
        /// Retry delay set by WebView_LoadError: after a failed load the error page stays for 3000
        /// ms before Timer_Elapsed loads sourceUri again.
        /// </summary>
        int timerIntervalOnError = 3000;
        /// <summary>
        /// Page address from the last FetchURL; FetchURL clears it to an empty string before
        /// reading, so a missing or unreadable config leaves it empty.
        /// </summary>
        String? sourceUri;
        /// <summary>
        /// Pipe client whose events show and hide the window. It also carries RoomControlEnabled
        /// and CameraControlEnabled, which FetchURL writes and which ApplyButtonVisibility and the
        /// starting-tab choice read, so FetchURL must run before either of them.
        /// </summary>
        RaltaTor.MTRPipeClient _mtrClient = new RaltaTor.MTRPipeClient();
        /// <summary>
        /// Capture object created once by StartCameraStream and reused across cameras:
        /// StopCameraStream only stops it, and it is disposed only on a start error or on closing.
        /// </summary>
        private CameraCapture? cameraCapture;
        /// <summary>
        /// Last device list, replaced as a whole by InitializeCameraControlsAsync and by a poll
        /// that finds a change; each poll diffs the live list against it.
        /// </summary>
        private List<CameraDevice>? availableCameras;
        /// <summary>
        /// Camera the controls act on; set to null by every teardown path and when the active
        /// camera disconnects, and each handler checks it before use.
        /// </summary>
        private CameraDevice? selectedCamera;
        /// <summary>
        /// Native video window placed in videoPreviewContainer. It exists only while a stream runs;
        /// StopCameraStream disposes it and sets it to null, which tells StartCameraStream to build
        /// and attach a new one.
        /// </summary>
        private VideoWindowHost? videoHost;
        /// <summary>
        /// Channel and client for the camera settings service. GetCamerasFromGrpcAsync replaces
        /// both on every call; zoom, pan, tilt, settings reads and polling all go through
        /// grpcClient and return early while it is null.
        /// </summary>
        private Grpc.Core.Channel? grpcChannel;
        private Duvc.CameraService.CameraServiceClient? grpcClient;
        /// <summary>
        /// Channel and client for the service that reads and writes camera.eptz_mode and
        /// restore_preset; both are rebuilt on each InitializeUsbManagerClientAsync.
        /// </summary>
        private Grpc.Core.Channel? usbManagerChannel;
        private UsbManager.UsbManagerService.UsbManagerServiceClient? usbManagerClient;
        /// <summary>
        /// Device-list polling timer; it exists only while the camera tab is shown, created by
        /// StartCameraPolling and disposed by StopCameraPolling.
        /// </summary>
        private System.Timers.Timer? _cameraPollingTimer;
        /// <summary>
        /// Set by PollCameraListAsync on a pool thread and read by the timer callback on another
        /// thread, hence volatile; while it is true, ticks are skipped instead of starting a second
        /// poll.
        /// </summary>
        private volatile bool _isCameraPolling = false;
        private const int CameraPollingIntervalMs = 5000;

        /// <summary>
        /// Preset button backgrounds; ResetPresetButtons puts every preset button back to
        /// PresetDefaultBrush.
        /// </summary>
        private readonly Brush PresetDefaultBrush = new SolidColorBrush(Color.FromRgb(0x2C, 0x2C, 0x2C));
        private readonly Brush PresetActiveBrush = new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3));
        private readonly ObdaRel.Configuration.ConfigurationService _configService =
            ObdaRel.Configuration.ConfigurationService.Instance;
        /// <summary>
        /// Pan and tilt gate with one slot. CameraControls_PanRequested takes it with a zero
        /// timeout, so at most one pan or tilt call is in flight and extra clicks are dropped, not
        /// queued.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _panTiltGate = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// True while code sets the zoom control itself. CameraControls_ZoomValueChanged returns at
        /// once while it is set, so a value written from the camera's own reading is not sent back
        /// to the camera.
        /// </summary>
        private bool isUpdatingZoom = false;
        /// <summary>
        /// Token source for the camera selection in progress. Each new selection cancels and
        /// replaces it, and every teardown path cancels it, so an older selection stops at its next
        /// check instead of starting a stream.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cameraSelectionCts;
        private TextBlock? cameraUnavailableText;
        /// <summary>
        /// Auto-dismiss timer of the notification stripe; at most one exists, as ShowNotification
        /// disposes the previous one before showing new text.
        /// </summary>
        private System.Timers.Timer? _notificationTimer;

        // Button background colors
        private readonly Brush DefaultButtonBrush = new SolidColorBrush(Color.FromArgb(0x33, 0x00, 0x00, 0x00));
        /// <summary>
        /// Backgrounds of the tab buttons; SetActiveButton gives all of them DefaultButtonBrush and
        /// then the chosen one this brush.
        /// </summary>
        private readonly Brush ActiveButtonBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        private Button? activePresetButton;
        /// <summary>
        /// Becomes true on the first show and is never reset; handleHidePlugin minimizes the window
        /// only once it is true.
        /// </summary>
        private bool _windowHasBeenShown = false;
        /// <summary>
        /// Token source for the eptz toggle in progress; CameraControls_EptzModeChanged replaces it
        /// on each toggle, and a new camera selection or any teardown path cancels it, which ends a
        /// running WaitForZoomToStabilizeAsync.
        /// </summary>
        private System.Threading.CancellationTokenSource? _eptzOperationCts;

        /// <summary>
        /// Subscribes to the pipe client events before InitializeComponent, then sets up the config
        /// watcher, browser handlers, reload timer and camera control events. The timer starts
        /// here, so its first tick about 100 ms later loads the configured address if the browser
        /// grid is visible by then; that tick stops the timer again.
        /// </summary>
        public MainWindow()
        {
            RaltaTor.Logger.Log("MainWindow ctor");
            _mtrClient.EventConnected += this.handleConnected;
            _mtrClient.EventShowPlugin += this.handleShowPlugin;
            _mtrClient.EventHidePlugin += this.handleHidePlugin;
            _mtrClient.EventExitApp += this.handleExitApp;
            InitializeComponent();
            this.IsVisibleChanged += (s, e) =>
            {
                // Only a change to visible is recorded, so the flag can turn true here but never
                // false.
                if ((bool)e.NewValue)
                    _windowHasBeenShown = true;
            };

            //Welvitec.Config file changes watcher
            configFileWatcher = new RaltaTor.FileWatcher(configFileName);
            // A config change refreshes sourceUri and the tab buttons at any time, even before the
            // window has been shown.
            configFileWatcher.FileChanged += ConfigFileWatcher_FileChanged;
            configFileWatcher.StartWatching();

            //WebView Error Handle
            webView.LoadError += WebView_LoadError;
            webView.MenuHandler = new NoContextMenuHandler();
            // Mouse wheel input over the browser is marked handled before it arrives, so the page
            // does not scroll.
            webView.PreviewMouseWheel += WebView_PreviewMouseWheel;

            //Timer for SourceURI reload on error
            timer = new System.Timers.Timer(timerInterval);
            timer.Elapsed += Timer_Elapsed;
            timer.Enabled = true;
            timer.Start();

            //Camera controls
            cameraComboboxControl.CameraSelectionChanged += CameraComboboxControl_CameraSelectionChanged;
            cameraControls.PanRequested += CameraControls_PanRequested;
            cameraControls.ZoomValueChanged += CameraControls_ZoomValueChanged;
            cameraControls.EptzModeChanged += CameraControls_EptzModeChanged;
        }

        /// <summary>
        /// The Loaded handler is async void, so every exception has to be caught here; one that
        /// escaped would be raised on the dispatcher instead of reaching a caller.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                RaltaTor.Logger.Log("MainWindow_Loaded - Starting async initialization");

                // Fetch URL FIRST so _mtrClient.RoomControlEnabled is populated
                // before ApplyButtonVisibility and the button visibility logic read it.
                FetchURL();
                // Shows the tab buttons only when both flags that FetchURL just wrote are true.
                ApplyButtonVisibility();

                // Then initialize cameras.
                await InitializeCameraControlsAsync();

                // Set default tab based on configuration.
                bool roomControlEnabled = _mtrClient.RoomControlEnabled;
                // Starting tab: camera only when CameraControlEnabled is true and
                // RoomControlEnabled is false; for example Camera true with Room true, or Camera
                // false, both open the browser tab. A missing config sets both flags to true, so
                // it opens the browser tab.
                if (_mtrClient.CameraControlEnabled && !roomControlEnabled)
                {
                    // Camera option selected and no room ID.
                    ShowCameraOptions_Click(this, new RoutedEventArgs());
                }
                else
                {
                    // Web option selected, or camera option selected and a room ID exists.
                    ShowWebView_Click(this, new RoutedEventArgs());
                }

                RaltaTor.Logger.Log("MainWindow_Loaded - Async initialization completed");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Error in MainWindow_Loaded: " + ex.Message);
            }
        }

        private void WebView_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Raised by the browser off the dispatcher thread. It replaces the page with an error page
        /// and arms the retry timer, but only while the browser tab is visible.
        /// </summary>
        private void WebView_LoadError(object? sender, LoadErrorEventArgs? e)
        {
            RaltaTor.Logger.Log($"MainWindow -> WebView_LoadError ->{Environment.NewLine}ErrorText: {e.ErrorText} {Environment.NewLine}ErrorCode: {e.ErrorCode}");

            // Errors raised while the camera tab is showing are ignored, so a background failure
            // does not replace the page or re-arm the retry timer. The browser raises this event
            // off the dispatcher thread, so the visibility is read there.
            if (this.Dispatcher.Invoke(() => WebViewGrid.Visibility != System.Windows.Visibility.Visible))
            {
                RaltaTor.Logger.Log("WebView is not visible - ignoring error");
                return;
            }

            // Error page first, then the 3000 ms interval and Start, so the next tick reloads
            // sourceUri after the error page has shown for that long; if the reload fails again
            // the same steps repeat, giving one retry every 3000 ms while the browser tab stays
            // visible.
            LoadErrorPage();
            timer!.Interval = timerIntervalOnError;
            timer.Start();
        }

        /// <summary>
        /// Runs on a pool thread, as System.Timers.Timer raises Elapsed there when no synchronizing
        /// object is set; hence the visibility read through Dispatcher.Invoke.
        /// </summary>
        private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // Stopping first makes each Start one reload; resetting the interval means the next
            // Start, for example from ShowWebView_Click, fires after 100 ms unless a load error
            // sets 3000 ms again.
            timer!.Stop();
            timer.Interval = timerInterval;
            if (this.Dispatcher.Invoke(() => WebViewGrid.Visibility == System.Windows.Visibility.Visible))
            {
                // LoadURL re-reads the config file on every tick, so the address loaded is the
                // file's current one.
                LoadURL();
                RaltaTor.Logger.Log("MainWindow -> Timer_Elapsed - URL: " + this.sourceUri);
            }
            else
            {
                RaltaTor.Logger.Log("MainWindow -> Timer_Elapsed - Skipped (WebView not visible)");
            }
        }

        /// <summary>
        /// Clears camera state the same way as handleHidePlugin, then asks the pipe peer to hide
        /// the plugin; the window state itself is not changed here.
        /// </summary>
        private void exitBtn_Click(object sender, RoutedEventArgs e)
        {
            // Cancel camera selection and any pending zoom operations.
            _cameraSelectionCts?.Cancel();
            _cameraSelectionCts?.Dispose();
            _cameraSelectionCts = null;
            _eptzOperationCts?.Cancel();
            _eptzOperationCts?.Dispose();
            _eptzOperationCts = null;

            // Reset camera-unavailable state for the next plugin-show cycle.
            cameraUnavailableOverlay.Visibility = System.Windows.Visibility.Collapsed;

            // Stop camera polling timer
            StopCameraPolling();

            // Stop camera stream if active
            StopCameraStream();

            // Reset camera controls to placeholder
            cameraComboboxControl.ResetSelection();
            selectedCamera = null;

            // Show all feature controls (so they're visible next time plugin is shown)
            ShowAllFeatureControls();

            // Reset preset button states
            ResetPresetButtons();

            // false asks the other end of the pipe to hide the plugin.
            _mtrClient.SendRequestShowPluginMessage(false);
        }

        /// <summary>
        /// Runs on whatever thread the watcher raises its event from, so the button update is
        /// queued with BeginInvoke instead of run directly.
        /// </summary>
        private void ConfigFileWatcher_FileChanged(object? sender, FileChangedEventArgs e)
        {
            // Fires whenever the config file changes, also before the plugin UI has been shown.

            LoadURL();   // keeps sourceUri fresh so Timer_Elapsed always loads the correct page

            // Checked before queuing, so no work is posted once the dispatcher is shutting down;
            // the catch covers a shutdown that starts between the check and the call.
            if (!this.Dispatcher.HasShutdownStarted && !this.Dispatcher.HasShutdownFinished)
            {
                try
                {
                    this.Dispatcher.BeginInvoke(() => ApplyButtonVisibility());
                    RaltaTor.Logger.Log($"MainWindow -> ConfigFileWatcher_FileChanged - New URL: {this.sourceUri}");
                }
                catch (Exception)
                {
                    RaltaTor.Logger.Log("MainWindow -> ConfigFileWatcher_FileChanged - Dispatcher is shutting down, ignore.");
                }
            }
        }

        /// <summary>
        /// Reads the config again through FetchURL and queues the browser address change on the
        /// dispatcher. BeginInvoke returns at once, so the timer or watcher thread does not wait
        /// for the page change.
        /// </summary>
        private void LoadURL()
        {
            sourceUri = FetchURL(); // Fetch updated URL
            RaltaTor.Logger.Log("MainWindow -> LoadURL - URL: " + this.sourceUri);

            if (!this.Dispatcher.HasShutdownStarted && !this.Dispatcher.HasShutdownFinished)
            {
                try
                {
                    // The queued lambda reads this.sourceUri when it runs, not when it is queued,
                    // so a later FetchURL that runs first changes which address is set.
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        webView.Address = this.sourceUri;
                    });
                    RaltaTor.Logger.Log($"MainWindow -> LoadURL - Dispatcher.Invoked: {this.sourceUri}");
                }
                catch (Exception)
                {
                    RaltaTor.Logger.Log("MainWindow -> LoadURL - Dispatcher is shutting down, ignore.");
                }
            }
        }

        /// <summary>
        /// Shows ErrorPage.html from the application folder when it exists, else a built-in
        /// one-line HTML page. Invoke waits for the browser call on the UI thread, because the
        /// caller is the browser's error event on another thread.
        /// </summary>
        private void LoadErrorPage()
        {
            string errFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorPage.html");
            String errHTML = @"<html><body><h1>Failed to load URL</h1></body></html>";


            if (System.IO.File.Exists(errFilePath))
            {
                this.Dispatcher.Invoke(() =>
                {
                    webView.LoadUrl(errFilePath);
                });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    webView.LoadHtml(errHTML);
                });
            }

        }

        /// <summary>
        /// Teardown order: cancel the selection and eptz tokens first so pending work stops at its
        /// next check, then stop polling before the stream objects are disposed, then close both
        /// gRPC channels, stop the reload timer and tell the pipe peer to hide before stopping the
        /// pipe client.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            RaltaTor.Logger.Log("MainWindow -> Window_Closing");

            // Stop camera selection operations FIRST to prevent blocking app shutdown.
            _cameraSelectionCts?.Cancel();
            _cameraSelectionCts?.Dispose();
            _cameraSelectionCts = null;
            _eptzOperationCts?.Cancel();
            _eptzOperationCts?.Dispose();
            _eptzOperationCts = null;
            // The pan and tilt gate is disposed here only when no pan request holds it. A request
            // still awaiting its call releases it when it ends.
            if (_panTiltGate.Wait(0))
                _panTiltGate.Dispose();

            // Stop camera polling timer FIRST.
            StopCameraPolling();

            // Stop camera on app shutdown.
            if (cameraCapture != null)
            {
                cameraCapture.Dispose();
                cameraCapture = null;
            }

            if (videoHost != null)
            {
                videoHost.Dispose();
                videoHost = null;
            }

            // Close gRPC channel.
            if (grpcChannel != null)
            {
                try
                {
                    // Wait() holds the closing thread until the channel has shut down; an error is
                    // logged and the fields are cleared either way.
                    grpcChannel.ShutdownAsync().Wait();
                    RaltaTor.Logger.Log("gRPC channel closed");
                }
                catch (Exception ex)
                {
                    RaltaTor.Logger.Log("Error closing gRPC channel: " + ex.Message);
                }
                grpcChannel = null;
                grpcClient = null;
            }

            // Close USB Manager gRPC channel.
            if (usbManagerChannel != null)
            {
                try
                {
                    usbManagerChannel.ShutdownAsync().Wait();
                    RaltaTor.Logger.Log("USB Manager gRPC channel closed");
                }
                catch (Exception ex)
                {
                    RaltaTor.Logger.Log("Error closing USB Manager gRPC channel: " + ex.Message);
                }
                usbManagerChannel = null;
                usbManagerClient = null;
            }

            // Stops the reload timer so no tick tries to load a page once closing has started.
            timer!.Stop();
            _mtrClient.SendRequestShowPluginMessage(false); //Send close signal to MTR Console
            _mtrClient.Stop();
        }

        /// <summary>
        /// Reads the JSON config and returns the page address, also storing it in sourceUri. As a
        /// side effect it sets RoomControlEnabled and CameraControlEnabled on _mtrClient, which
        /// later code reads. A missing file sets both flags to true and leaves the address empty; a
        /// read or parse error is logged, leaves the address empty and keeps the flags from the
        /// previous read.
        /// </summary>
        private String FetchURL()
        {
            RaltaTor.Logger.Log("MainWindow -> FetchURL");
            this.sourceUri = "";

            try
            {
                if (System.IO.File.Exists(configFileName))
                {
                    try
                    {
                        RaltaTor.Logger.Log("MainWindow -> FetchURL -> Reading Config file");
                        using (System.IO.FileStream fs = System.IO.File.OpenRead(configFileName))
                        using (System.IO.StreamReader reader = new System.IO.StreamReader(fs))
                        {
                            String jsonStr = reader.ReadToEnd();
                            RaltaTor.Logger.Log($"MainWindow -> FetchURL -> Old State RoomControlEnabled:[{_mtrClient.RoomControlEnabled}] CameraControlEnabled:[{_mtrClient.CameraControlEnabled}]");
                            RaltaTor.Logger.Log($"MainWindow -> FetchURL -> Welvitec.config data:[{jsonStr}]");

                            RaltaTor.ConfigurationData configData = JsonSerializer.Deserialize<RaltaTor.ConfigurationData>(jsonStr)!;
                            this.sourceUri = VerifiyIpURl(configData);
                            _mtrClient.RoomControlEnabled = configData.RoomsControlEnabled;
                            _mtrClient.CameraControlEnabled = configData.CameraControlEnabled;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        RaltaTor.Logger.Log(ex, false);
                    }
                }
                else
                {
                    // With no config file both features are turned on, which shows the tab buttons
                    // and, by the starting-tab rule, opens the browser tab.
                    _mtrClient.RoomControlEnabled = true;
                    _mtrClient.CameraControlEnabled = true;
                    RaltaTor.Logger.Log("RaltaTor.config file doesn't exists: Path" + configFileName);
                }
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log(ex, false);
            }
            return this.sourceUri;
        }

        private String VerifiyIpURl(RaltaTor.ConfigurationData data)
        {
            String strUrl = data.URL;

            if (!data.URL.StartsWith("http"))
            {
                strUrl = "http://" + data.URL;

                if (!strUrl.EndsWith($"/{data.InterfaceId}")) // Checks if URL already contains interfaceId.
                    strUrl += $"/load.html?id={data.InterfaceId}";  // Otherwise, it is added.
            }
            RaltaTor.Logger.Log(("MainWindow -> VerifiyIpURl -> Result URL:[" + strUrl + "]"));
            return strUrl;
        }

        // Camera functionality methods
        private async Task InitializeCameraControlsAsync()
        {
            // Lists cameras, fills the combobox on the dispatcher, then rebuilds the eptz service
            // client. Runs on Loaded and on every show, so both gRPC channels are recreated each
            // time. A failed listing arrives here as an empty list, because
            // GetCamerasFromGrpcAsync catches its own errors, and the combobox then receives that
            // empty list.
            try
            {
                RaltaTor.Logger.Log("Initializing camera controls asynchronously");

                availableCameras = await GetCamerasFromGrpcAsync();

                // Populate the camera combobox with discovered devices.
                (Application.Current!.Dispatcher).Invoke(() =>
                {
                    if (availableCameras.Count == 0)
                    {
                        RaltaTor.Logger.Log("No cameras found");
                        cameraComboboxControl.PopulateCameras(availableCameras);
                    }


                    else
                    {
                        cameraComboboxControl.PopulateCameras(availableCameras);
                        RaltaTor.Logger.Log($"Found {availableCameras.Count} cameras from gRPC");
                    }
                });

                // Initialize USB Manager gRPC client for autoframe/tiling operations.
                await InitializeUsbManagerClientAsync();
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Error initializing cameras: " + ex.Message);
            }
        }

        private async Task InitializeUsbManagerClientAsync()
        {
            // Task.Run moves channel creation off the calling thread. The new channel and client
            // are stored before the old channel is shut down, and that shutdown is not awaited.
            await Task.Run(() =>
            {
                try
                {
                    ServiceEndpoint endpoint = _configService.GetUsbManagerServiceEndpoint();
                    RaltaTor.Logger.Log($"Connecting to USB Manager gRPC service ({endpoint.GetAddress()})...");
                    Grpc.Core.Channel? previousChannel = usbManagerChannel;
                    usbManagerChannel = new Grpc.Core.Channel(
                        endpoint.GetAddress(),
                        Grpc.Core.ChannelCredentials.Insecure);
                    usbManagerClient = new UsbManager.UsbManagerService.UsbManagerServiceClient(usbManagerChannel);
                    _ = previousChannel?.ShutdownAsync();
                    RaltaTor.Logger.Log("USB Manager gRPC client initialized successfully");
                }
                catch (System.Exception ex)
                {
                    RaltaTor.Logger.Log("Error initializing USB Manager gRPC client: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Creates a fresh channel and client, asks for the device list with a 10 s deadline, and
        /// turns each device into a CameraDevice numbered from 0 in the order returned. Errors
        /// never escape: a timeout is only logged, other RPC errors also show a persistent error on
        /// the stripe, and any other exception is logged; each case returns the cameras gathered so
        /// far.
        /// </summary>
        private async Task<List<CameraDevice>> GetCamerasFromGrpcAsync()
        {
            // Clears a stripe message left from an earlier failed listing before trying again.
            HideNotification();
            var cameras = new List<CameraDevice>();

            try
            {
                // Connect to the camera gRPC service at the configured endpoint.
                ServiceEndpoint endpoint = _configService.GetCameraServiceEndpoint();
                RaltaTor.Logger.Log($"Connecting to gRPC service to get camera list ({endpoint.GetAddress()})...");
                // A new channel is created on every call. Each show or load replaces the previous
                // channel and client, and the previous channel is shut down.
                Grpc.Core.Channel? previousChannel = grpcChannel;
                grpcChannel = new Grpc.Core.Channel(
                    endpoint.GetAddress(),
                    Grpc.Core.ChannelCredentials.Insecure);
                grpcClient = new Duvc.CameraService.CameraServiceClient(grpcChannel);
                _ = previousChannel?.ShutdownAsync();

                // Call ListDevices.
                var request = new Duvc.ListDevicesRequest();
                var response = await grpcClient.ListDevicesAsync(request, deadline: DateTime.UtcNow.AddSeconds(10));

                RaltaTor.Logger.Log($"gRPC response received: {response.Devices.Count} devices");
                int index = 0;

                foreach (var device in response.Devices)
                {
                    RaltaTor.Logger.Log($"Device found - Name: {device.Name}, Serial: {device.Serial}, Path: {device.Path}");

                    // Get camera profile from configuration
                    var cameraProfile = _configService.GetCameraProfile(device.Name);

                    // Convert DeviceInfo to CameraDevice.
                    var cameraDevice = new CameraDevice
                    {
                        Name = device.Name,
                        DevicePath = device.Path,
                        Serial = device.Serial,
                        Index = index,
                        SupportedFeatures = cameraProfile.SupportedFeatures
                    };
                    cameras.Add(cameraDevice);
                    index++;
                }
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
            {
                RaltaTor.Logger.Log("gRPC timeout while getting cameras - service may be unavailable");
            }
            catch (Grpc.Core.RpcException ex)
            {
                ShowError("ERROR: Camera services unavailable");
                RaltaTor.Logger.Log($"gRPC error getting cameras: {ex.Status.Detail} (Status: {ex.StatusCode})");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Error getting cameras from gRPC: " + ex.Message);
            }

            return cameras;
        }

        private async void CameraComboboxControl_CameraSelectionChanged(object? sender, CameraDevice? newCamera)
        {
            // Null selections are ignored. For a camera: cancel older work, stop the old stream,
            // store the camera, set control visibility, load zoom, pan and tilt limits, then the
            // eptz mode, and start the stream last, checking the token after each await.
            if (newCamera != null)
            {
                RaltaTor.Logger.Log("Camera selection changed to: " + newCamera.Name);

                // Cancel any in-flight selection and start with a fresh CTS.
                _cameraSelectionCts?.Cancel();
                _cameraSelectionCts?.Dispose();
                _cameraSelectionCts = new System.Threading.CancellationTokenSource();
                // Local copy of this selection's token source; a later selection replaces the
                // field, but this copy still sees that cancellation, so only the newest selection
                // reaches StartCameraStream.
                var ct = _cameraSelectionCts;

                // Hide camera-not-connected overlay for the new selection attempt.
                cameraNotConnectedOverlay.Visibility = System.Windows.Visibility.Collapsed;

                // CRITICAL: Cancel in-flight zoom operations BEFORE stopping camera
                // This prevents new camera selection from being blocked by old zoom operations
                _eptzOperationCts?.Cancel();
                _eptzOperationCts?.Dispose();
                _eptzOperationCts = null;

                // Stop the current camera stream if one is running
                if (cameraCapture != null && selectedCamera != null)
                {
                    RaltaTor.Logger.Log("Stopping current stream for: " + selectedCamera.Name);
                    StopCameraStream();
                }

                // Stored before loading settings because both loaders read selectedCamera and
                // write limits and current values into this object.
                selectedCamera = newCamera;

                // Show/hide controls based on supported features.
                UpdateFeatureVisibility();

                // Load zoom settings first, then autoframe/tiling settings.
                try
                {
                    // Zoom limits load first: LoadAutoframeAndTilingSettingsAsync may set the zoom
                    // control to ZoomMin, which must already hold this camera's value by then.
                    await LoadCameraZoomSettingsAsync();
                    if (ct.IsCancellationRequested)
                    {
                        RaltaTor.Logger.Log("Camera selection cancelled after loading zoom settings - aborting");
                        return;
                    }

                    await LoadAutoframeAndTilingSettingsAsync();
                    if (ct.IsCancellationRequested)
                    {
                        RaltaTor.Logger.Log("Camera selection cancelled after loading autoframe/tiling settings - aborting");
                        return;
                    }
                }
                catch (System.Exception ex)
                {
                    RaltaTor.Logger.Log("Error loading camera settings: " + ex.Message);
                    return;
                }

                // Auto-start the stream only after UI is fully configured
                if (ct.IsCancellationRequested)
                {
                    RaltaTor.Logger.Log("Camera selection cancelled before starting stream - aborting");
                    return;
                }

                RaltaTor.Logger.Log("Auto-starting stream for: " + selectedCamera.Name);
                StartCameraStream();
            }
        }

        /// <summary>
        /// Sets each control from the camera's supported features under one of two modes read from
        /// the UI configuration: hide unsupported controls, or show all and disable the unsupported
        /// ones. With no camera or no feature data all controls are disabled and the preset panel
        /// hidden.
        /// </summary>
        private void UpdateFeatureVisibility()
        {
            if (selectedCamera?.SupportedFeatures == null)
            {
                RaltaTor.Logger.Log("No camera selected or features not loaded, hiding all controls");
                HideAllFeatureControls();
                return;
            }

            var uiConfig = _configService.GetUiConfiguration();
            var features = selectedCamera.SupportedFeatures;

            RaltaTor.Logger.Log($"Updating feature visibility for camera: {selectedCamera.Name}");
            RaltaTor.Logger.Log($"Features - Zoom: {features.Zoom}, Pan: {features.Pan}, Tilt: {features.Tilt}, " +
                             $"Autoframe: {features.Autoframe}, Tiling: {features.Tiling}, Presets: {features.Presets}");

            this.Dispatcher.Invoke(() =>
            {
                // In hide mode only the Visible properties are written, so Enabled keeps whatever
                // an earlier call left; in disable mode every control is shown. Example: Zoom
                // false with hide mode off shows the zoom control but disabled.
                cameraControls.IsEnabled = true;
                // Handle zoom control based on configuration.
                if (uiConfig.HideUnsupportedControls)
                {
                    // Mode: Hide unsupported controls.
                    cameraControls.ZoomVisible = features.Zoom;
                }
                else
                {
                    // Mode: Disable unsupported controls.
                    // Always show zoom control, but disable if not supported.
                    cameraControls.ZoomVisible = true;
                    cameraControls.ZoomEnabled = features.Zoom;
                }

                // Handle pan/tilt controls radio button group based on configuration.
                bool supportsPanTilt = features.Pan && features.Tilt;
                // Pan and tilt share one control group, so it counts as supported only when both
                // flags are true; a camera with Pan true and Tilt false has the whole group hidden
                // or disabled.
                if (uiConfig.HideUnsupportedControls)
                {
                    // Mode: Hide unsupported controls.
                    cameraControls.PanTiltVisible = supportsPanTilt;
                }
                else
                {
                    // Mode: Disable unsupported controls.
                    // Always show pan/tilt controls, but disable if not supported.
                    cameraControls.PanTiltVisible = true;
                    cameraControls.PanTiltEnabled = supportsPanTilt;
                }

                // Handle AutoFrame control radio button based on configuration.
                if (uiConfig.HideUnsupportedControls)
                {
                    // Mode: Hide unsupported controls.
                    cameraControls.AutoFrameVisible = features.Autoframe;
                }
                else
                {
                    // Mode: Disable unsupported controls.
                    cameraControls.AutoFrameVisible = true;
                    cameraControls.AutoFrameEnabled = features.Autoframe;
                }

                // Handle Tiling control based on configuration.
                if (uiConfig.HideUnsupportedControls)
                {
                    // Mode: Hide unsupported controls.
                    cameraControls.TilingVisible = features.Tiling;
                }
                else
                {
                    // Mode: Disable unsupported controls.
                    cameraControls.TilingVisible = true;
                    cameraControls.TilingEnabled = features.Tiling;
                }

                // Handle presets based on configuration.
                // Note: Preset buttons are direct children of PresetsPanel (StackPanel), not UserControls.
                var presetsPanel = this.FindVisualParent<StackPanel>(btnPreset1);
                // The preset buttons have no visibility flag of their own; the StackPanel holding
                // btnPreset1 is shown or collapsed as a whole. If no such ancestor is found the
                // panel step is skipped.
                if (uiConfig.HideUnsupportedControls)
                {
                    // Mode: Hide unsupported controls.
                    if (presetsPanel != null)
                        presetsPanel.Visibility = features.Presets ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // Mode: Disable unsupported controls.
                    if (presetsPanel != null)
                        presetsPanel.Visibility = System.Windows.Visibility.Visible;
                    // Disable mode sets the three preset buttons from the Presets flag;
                    // UpdateManualControlStates later overwrites these values from the eptz mode
                    // once the mode has been read.
                    btnPreset1.IsEnabled = features.Presets;
                    btnPreset2.IsEnabled = features.Presets;
                    btnPreset3.IsEnabled = features.Presets;
                }

                RaltaTor.Logger.Log("Feature visibility updated successfully");
            });
        }

        /// <summary>
        /// Disables the whole camera control group and collapses the preset panel; used when there
        /// is no camera, no feature data, or the active camera has disconnected.
        /// </summary>
        private void HideAllFeatureControls()
        {
            this.Dispatcher.Invoke(() =>
            {
                cameraControls.IsEnabled = false;
                // Hide presets panel.
                var presetsPanel = this.FindVisualParent<StackPanel>(btnPreset1);
                if (presetsPanel != null)
                    presetsPanel.Visibility = System.Windows.Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Re-enables the group and shows the preset panel after teardown, so the controls start
        /// visible on the next show; UpdateFeatureVisibility applies per-camera rules once a camera
        /// is selected.
        /// </summary>
        private void ShowAllFeatureControls()
        {
            this.Dispatcher.Invoke(() =>
            {
                cameraControls.IsEnabled = true;

                // Show presets panel
                var presetsPanel = this.FindVisualParent<StackPanel>(btnPreset1);
                if (presetsPanel != null)
                    presetsPanel.Visibility = System.Windows.Visibility.Visible;
            });
        }

        // Helper method to find visual parent by type
        private T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Walks up the visual tree from the child's parent, returning the nearest ancestor of
            // type T, or null on reaching the root; the child itself is never tested.
            DependencyObject? parent = VisualTreeHelper.GetParent(child);
            if (parent == null)
                return null;

            if (parent is T typedParent)
                return typedParent;

            return FindVisualParent<T>(parent);
        }

        /// <summary>
        /// Reads all settings for the selected camera with a 10 s deadline and copies min, max,
        /// step and current value for zoom, pan and tilt into selectedCamera, only for the parts
        /// present in the response. The zoom control is configured with isUpdatingZoom set so no
        /// zoom request goes back. Errors are logged and leave earlier values in place.
        /// </summary>
        private async Task LoadCameraZoomSettingsAsync()
        {
            if (selectedCamera == null || string.IsNullOrEmpty(selectedCamera.Serial))
            {
                RaltaTor.Logger.Log("Cannot load zoom settings - camera or serial is null");
                return;
            }

            try
            {
                RaltaTor.Logger.Log("Loading camera settings for serial: " + selectedCamera.Serial);

                if (grpcClient == null)
                {
                    RaltaTor.Logger.Log("gRPC client is not initialized");
                    return;
                }

                // Call GetAllSettings to retrieve current zoom, pan, tilt values
                var request = new Duvc.GetAllSettingsRequest
                {
                    Serial = selectedCamera.Serial
                };

                var response = await grpcClient.GetAllSettingsAsync(request, deadline: DateTime.UtcNow.AddSeconds(10));

                if (!string.IsNullOrEmpty(response.Error))
                {
                    RaltaTor.Logger.Log($"Error getting camera settings: {response.Error}");
                    return;
                }

                if (response.Settings != null)
                {
                    // Extract zoom capabilities using the parser
                    if (response.Settings.Zoom != null)
                    {
                        var zoomCap = CameraCapabilitiesParser.ParseZoomCapabilities(response);
                        selectedCamera.ZoomMin = zoomCap.Min;
                        selectedCamera.ZoomMax = zoomCap.Max;
                        selectedCamera.ZoomStep = zoomCap.Step;
                        selectedCamera.ZoomCurrent = zoomCap.Value;

                        // Update UI controls with zoom capabilities (suppress event handler during initialization)
                        isUpdatingZoom = true;
                        cameraControls.ConfigureZoom(
                            zoomCap.Min,
                            zoomCap.Max,
                            zoomCap.Step,
                            zoomCap.Value);
                        isUpdatingZoom = false;

                        RaltaTor.Logger.Log($"Zoom: [{zoomCap.Min}-{zoomCap.Max}] Step:{zoomCap.Step} Current:{zoomCap.Value}");
                    }

                    // Extract pan capabilities using the parser
                    if (response.Settings.Pan != null)
                    {
                        var panCap = CameraCapabilitiesParser.ParsePanCapabilities(response);
                        selectedCamera.PanMin = panCap.Min;
                        selectedCamera.PanMax = panCap.Max;
                        selectedCamera.PanStep = panCap.Step;
                        selectedCamera.PanCurrent = panCap.Value;

                        RaltaTor.Logger.Log($"Pan: [{panCap.Min}-{panCap.Max}] Step:{panCap.Step} Current:{panCap.Value}");
                    }

                    // Extract tilt capabilities using the parser
                    if (response.Settings.Tilt != null)
                    {
                        var tiltCap = CameraCapabilitiesParser.ParseTiltCapabilities(response);
                        selectedCamera.TiltMin = tiltCap.Min;
                        selectedCamera.TiltMax = tiltCap.Max;
                        selectedCamera.TiltStep = tiltCap.Step;
                        selectedCamera.TiltCurrent = tiltCap.Value;

                        RaltaTor.Logger.Log($"Tilt: [{tiltCap.Min}-{tiltCap.Max}] Step:{tiltCap.Step} Current:{tiltCap.Value}");
                    }

                    RaltaTor.Logger.Log("Camera capabilities loaded successfully");

                    // Update Pan/Tilt button visual states after loading capabilities
                    UpdatePanTiltButtonStates();
                }
                else
                {
                    RaltaTor.Logger.Log("Camera settings not available in response");
                }
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
            {
                RaltaTor.Logger.Log("gRPC timeout while loading camera settings");
            }
            catch (Grpc.Core.RpcException ex)
            {
                RaltaTor.Logger.Log($"gRPC error loading camera settings: {ex.Status.Detail} (Status: {ex.StatusCode})");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Error loading camera settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Passes the stored pan and tilt limits and current values, plus zoom minimum and current
        /// value, to the control so it can set each direction button's state; without a selected
        /// camera it does nothing.
        /// </summary>
        private void UpdatePanTiltButtonStates()
        {
            if (selectedCamera == null)
                return;

            this.Dispatcher.Invoke(() =>
            {
                cameraControls.UpdateButtonStates(
                    selectedCamera.PanMin,
                    selectedCamera.PanMax,
                    selectedCamera.PanCurrent,
                    selectedCamera.TiltMin,
                    selectedCamera.TiltMax,
                    selectedCamera.TiltCurrent,
                    selectedCamera.ZoomMin,
                    selectedCamera.ZoomCurrent);
            });
        }

        /// <summary>
        /// async void handler: the await returns control to the UI while the call runs, and every
        /// exception, including ones SetCameraZoomAsync rethrows, is caught here.
        /// </summary>
        private async void CameraControls_ZoomValueChanged(object? sender, int newZoomValue)
        {
            // Skip processing if this is a backend update during camera initialization
            if (isUpdatingZoom)
                return;

            if (selectedCamera == null || string.IsNullOrEmpty(selectedCamera.Serial))
                return;

            try
            {
                RaltaTor.Logger.Log($"Zoom value changed to: {newZoomValue} for camera: {selectedCamera.Serial}");

                if (grpcClient == null)
                {
                    RaltaTor.Logger.Log("gRPC client is not initialized");
                    return;
                }

                // Call the private async method; it updates the camera model with the value set
                await SetCameraZoomAsync(selectedCamera.Serial, newZoomValue);

                // Update button visual states after zoom change
                UpdatePanTiltButtonStates();
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Error setting zoom value: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends one zoom value through SetSettings with a 5 s deadline. With a camera selected,
        /// the value is first clamped to its limits; for example ZoomMin 100, ZoomMax 500 and a
        /// request of 620 sends 500. ZoomCurrent changes only after the service reports success.
        /// </summary>
        private async Task SetCameraZoomAsync(string cameraSerial, int zoomValue)
        {
            if (string.IsNullOrEmpty(cameraSerial))
            {
                RaltaTor.Logger.Log("Cannot set zoom - camera serial is null or empty");
                return;
            }

            // Validate zoom value is within camera capabilities
            if (selectedCamera != null)
            {
                if (zoomValue < selectedCamera.ZoomMin || zoomValue > selectedCamera.ZoomMax)
                {
                    RaltaTor.Logger.Log($"Zoom value {zoomValue} out of range [{selectedCamera.ZoomMin}-{selectedCamera.ZoomMax}]");
                    zoomValue = Math.Max(selectedCamera.ZoomMin, Math.Min(selectedCamera.ZoomMax, zoomValue));
                    RaltaTor.Logger.Log($"Clamped zoom value to: {zoomValue}");
                }
            }

            try
            {
                // Build JSON settings using CameraSettingsHelper
                string settingsJson = CameraSettingsHelper.BuildZoomSettings(zoomValue);

                // Call gRPC SetSettings
                var request = new Duvc.SetSettingsRequest
                {
                    Serial = cameraSerial,
                    SettingsJson = settingsJson
                };

                // grpcClient is dereferenced without a null check here;
                // CameraControls_ZoomValueChanged checks it before calling.
                var response = await grpcClient!.SetSettingsAsync(request, deadline: DateTime.UtcNow.AddSeconds(5));

                if (!response.Success)
                {
                    RaltaTor.Logger.Log($"Failed to set zoom: {response.Error}");
                    return;
                }

                RaltaTor.Logger.Log($"Zoom successfully set to: {zoomValue}");
                if (selectedCamera != null)
                    selectedCamera.ZoomCurrent = zoomValue;
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
            {
                // A timeout is only logged; other RPC errors also show a 5 s toast; any other
                // exception is logged and rethrown to CameraControls_ZoomValueChanged.
                RaltaTor.Logger.Log("gRPC timeout while setting zoom");
            }
            catch (Grpc.Core.RpcException ex)
            {
                ShowToast("ERROR: Zoom and Pan/Tilt services unavailable", 5);
                RaltaTor.Logger.Log($"gRPC error setting zoom: {ex.Status.Detail} (Status: {ex.StatusCode})");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Exception in SetCameraZoomAsync: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Moves the camera one step in the pressed direction: Up adds TiltStep, Down subtracts it,
        /// Left subtracts PanStep and Right adds it, each clamped to the stored limits. The new
        /// value is stored before the call is sent and put back only when the service answers
        /// Success false; when the call throws, the catch blocks log and the stored value stays.
        /// </summary>
        private async void CameraControls_PanRequested(object? sender, UserControls.CameraControls.PanDirection direction)
        {
            if (selectedCamera == null || string.IsNullOrEmpty(selectedCamera.Serial))
            {
                RaltaTor.Logger.Log("Cannot pan camera - no camera selected");
                return;
            }

            if (grpcClient == null)
            {
                RaltaTor.Logger.Log("gRPC client is not initialized");
                return;
            }

            // Hard in-flight gate per camera.
            // If a pan/tilt RPC is already running, drop this button click entirely.
            // No local state changed, no repaint, no second RPC queued.
            if (!await _panTiltGate.WaitAsync(0))
            {
                RaltaTor.Logger.Log("Pan/tilt RPC already in-flight, dropping repeat");
                return;
            }

            try
            {
                // Step sizes come from the camera capabilities loaded on selection.
                int panStep  = selectedCamera.PanStep;
                int tiltStep = selectedCamera.TiltStep;
                string? settingsJson = null;
                int newValue = 0;
                int oldValue = 0;
                bool isPanChange = false;

                switch (direction)
                {
                    case UserControls.CameraControls.PanDirection.Up:
                        oldValue = selectedCamera.TiltCurrent;
                        // Example: TiltCurrent 30, TiltStep 10 and TiltMax 36 give 40, clamped to
                        // 36, and 36 is both stored and sent.
                        newValue = selectedCamera.TiltCurrent + tiltStep;
                        if (newValue > selectedCamera.TiltMax)
                            newValue = selectedCamera.TiltMax;
                        RaltaTor.Logger.Log($"Tilting camera up: {selectedCamera.TiltCurrent} -> {newValue}");
                        // Tilt changes pass null as the first argument and the value as the
                        // second; pan changes pass only the value.
                        settingsJson = CameraSettingsHelper.BuildCameraSettings(null, newValue);
                        selectedCamera.TiltCurrent = newValue;
                        break;

                    case UserControls.CameraControls.PanDirection.Down:
                        oldValue = selectedCamera.TiltCurrent;
                        newValue = selectedCamera.TiltCurrent - tiltStep;
                        if (newValue < selectedCamera.TiltMin)
                            newValue = selectedCamera.TiltMin;
                        RaltaTor.Logger.Log($"Tilting camera down: {selectedCamera.TiltCurrent} -> {newValue}");
                        settingsJson = CameraSettingsHelper.BuildCameraSettings(null, newValue);
                        selectedCamera.TiltCurrent = newValue;
                        break;

                    case UserControls.CameraControls.PanDirection.Left:
                        isPanChange = true;
                        oldValue = selectedCamera.PanCurrent;
                        newValue = selectedCamera.PanCurrent - panStep;
                        if (newValue < selectedCamera.PanMin)
                            newValue = selectedCamera.PanMin;
                        RaltaTor.Logger.Log($"Panning camera left: {selectedCamera.PanCurrent} -> {newValue}");
                        settingsJson = CameraSettingsHelper.BuildCameraSettings(newValue);
                        selectedCamera.PanCurrent = newValue;
                        break;

                    case UserControls.CameraControls.PanDirection.Right:
                        isPanChange = true;
                        oldValue = selectedCamera.PanCurrent;
                        newValue = selectedCamera.PanCurrent + panStep;
                        if (newValue > selectedCamera.PanMax)
                            newValue = selectedCamera.PanMax;
                        RaltaTor.Logger.Log($"Panning camera right: {selectedCamera.PanCurrent} -> {newValue}");
                        settingsJson = CameraSettingsHelper.BuildCameraSettings(newValue);
                        selectedCamera.PanCurrent = newValue;
                        break;

                    default:
                        RaltaTor.Logger.Log($"Unknown pan direction: {direction}");
                        // Returning from inside the try still runs the finally, so the gate is
                        // released for an unknown direction too.
                        return;
                }

                if (settingsJson != null)
                {
                    var request = new Duvc.SetSettingsRequest
                    {
                        Serial = selectedCamera.Serial,
                        SettingsJson = settingsJson
                    };

                    var response = await grpcClient.SetSettingsAsync(request, deadline: DateTime.UtcNow.AddSeconds(5));

                    if (!response.Success)
                    {
                        RaltaTor.Logger.Log($"Failed to pan/tilt camera: {response.Error}");
                        if (isPanChange)
                            selectedCamera.PanCurrent = oldValue;
                        else
                            selectedCamera.TiltCurrent = oldValue;
                    }
                    else
                    {
                        RaltaTor.Logger.Log($"Camera pan/tilt command successful - New value: {newValue}");
                    }

                    // Runs after both success and refusal, so the buttons reflect whichever value
                    // selectedCamera keeps.
                    UpdatePanTiltButtonStates();
                }
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
            {
                RaltaTor.Logger.Log("gRPC timeout while panning/tilting camera");
            }
            catch (Grpc.Core.RpcException ex)
            {
                RaltaTor.Logger.Log($"gRPC error in pan/tilt: {ex.Status.Detail} (Status: {ex.StatusCode})");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log($"Error in CameraControls_PanRequested: {ex.Message}");
            }
            finally
            {
                _panTiltGate.Release();
            }
        }

        /// <summary>
        /// Shows the preview area and starts capture into a native window sized to the container.
        /// The host is created only when none exists, and its SizeChanged subscription is added
        /// only then, so a start after StopCameraStream resubscribes exactly once. Sizes are
        /// rounded up: an ActualWidth of 639.5 gives 640.
        /// </summary>
        private void StartCameraStream()
        {
            if (selectedCamera == null)
                return;

            try
            {
                RaltaTor.Logger.Log("Starting camera stream: " + selectedCamera.Name);

                // Show video container
                videoPreviewContainer.Visibility = System.Windows.Visibility.Visible;
                cameraUnavailableOverlay.Visibility = System.Windows.Visibility.Collapsed;
                videoPreviewContainer.Background = System.Windows.Media.Brushes.Transparent;
                // UpdateLayout forces a layout pass so ActualWidth and ActualHeight reflect the
                // now visible container before they are read.
                videoPreviewContainer.UpdateLayout();

                RaltaTor.Logger.Log($"Video container dimensions: {videoPreviewContainer.ActualWidth}x{videoPreviewContainer.ActualHeight}");

                // Create video window host
                if (videoHost == null)
                {
                    videoHost = new VideoWindowHost();
                    videoHost.Width = videoPreviewContainer.ActualWidth;
                    videoHost.Height = videoPreviewContainer.ActualHeight;

                    // Add to container
                    videoPreviewContainer.Children.Clear();
                    videoPreviewContainer.Children.Add(videoHost);

                    // Handle container size changes
                    videoPreviewContainer.SizeChanged += VideoPreviewContainer_SizeChanged;

                    videoPreviewContainer.UpdateLayout();
                }

                // Start camera capture with actual dimensions
                if (cameraCapture == null)
                {
                    cameraCapture = new CameraCapture();
                }

                int width = (int)Math.Ceiling(videoPreviewContainer.ActualWidth);
                int height = (int)Math.Ceiling(videoPreviewContainer.ActualHeight);

                // When invoked from a SizeChanged event on first selection the container may
                // not yet have non-zero ActualWidth/Height.  Defer until SizeChanged fires.
                if (width <= 0 || height <= 0)
                {
                    // A zero size returns without capturing; the host is already subscribed to
                    // SizeChanged, and VideoPreviewContainer_SizeChanged starts capture once the
                    // container has a size.
                    RaltaTor.Logger.Log("Container not yet sized — deferring StartCapture to SizeChanged");
                    return;
                }

                cameraCapture.StartCapture(
                    selectedCamera,
                    videoHost.WindowHandle,
                    width,
                    height);

                RaltaTor.Logger.Log("Camera stream started successfully");
            }
            catch (System.Exception ex)
            {
                // Any failure shows the unavailable overlay and disposes both capture and host, so
                // the next StartCameraStream builds them from scratch.
                RaltaTor.Logger.Log("Error starting camera: " + ex.Message);
                // Show the camera-unavailable overlay so the user sees an explanation instead
                // of a transparent/dark placeholder area.
                this.Dispatcher.Invoke(() => cameraUnavailableOverlay.Visibility = System.Windows.Visibility.Visible);

                // Clean up on error
                if (cameraCapture != null)
                {
                    cameraCapture.Dispose();
                    cameraCapture = null;
                }

                if (videoHost != null)
                {
                    videoPreviewContainer.Children.Remove(videoHost);
                    videoHost.Dispose();
                    videoHost = null;
                }
            }
        }

        /// <summary>
        /// Stops capture but keeps the capture object for reuse, disposes and removes the host
        /// window, drops the SizeChanged handler and collapses the preview and the unavailable
        /// overlay. Errors are logged, not rethrown, since every teardown path calls it.
        /// </summary>
        private void StopCameraStream()
        {
            try
            {
                RaltaTor.Logger.Log("Stopping camera stream");

                if (cameraCapture != null)
                {
                    cameraCapture.StopCapture();
                }

                if (videoHost != null)
                {
                    videoPreviewContainer.Children.Remove(videoHost);
                    videoHost.Dispose();
                    videoHost = null;
                }

                // Unsubscribe from size changed event
                videoPreviewContainer.SizeChanged -= VideoPreviewContainer_SizeChanged;
                videoPreviewContainer.Visibility = System.Windows.Visibility.Collapsed;
                cameraUnavailableOverlay.Visibility = System.Windows.Visibility.Collapsed;
                RaltaTor.Logger.Log("Camera stream stopped successfully");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Error stopping camera: " + ex.Message);
            }
        }

        /// <summary>
        /// Acts only with a host and a non-zero size. If capture exists but is not running, this is
        /// the start deferred by StartCameraStream, using rounded-up sizes; if it is running the
        /// native window is resized, here with the size truncated, so 639.5 gives 639.
        /// </summary>
        private void VideoPreviewContainer_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (videoHost != null)
            {
                if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
                {
                    RaltaTor.Logger.Log($"Video container resized to: {e.NewSize.Width}x{e.NewSize.Height}");

                    // If StartCapture was deferred (because the container had zero size at
                    // camera-select time), kick it off now that we have real dimensions.
                    if (cameraCapture != null && !cameraCapture.IsCapturing && selectedCamera != null)
                    {
                        RaltaTor.Logger.Log("Deferred StartCapture now running after container sized");
                        int width = (int)Math.Ceiling(e.NewSize.Width);
                        int height = (int)Math.Ceiling(e.NewSize.Height);
                        try
                        {
                            cameraCapture.StartCapture(
                                selectedCamera,
                                videoHost.WindowHandle,
                                width,
                                height);
                            RaltaTor.Logger.Log("Deferred camera stream started successfully");
                        }
                        catch (Exception ex)
                        {
                            RaltaTor.Logger.Log("Error starting deferred camera stream: " + ex.Message);
                        }
                    }
                    else if (cameraCapture != null && cameraCapture.IsCapturing)
                    {
                        cameraCapture.ResizeVideoWindow((int)e.NewSize.Width, (int)e.NewSize.Height);
                    }
                }
            }
        }

        // Camera Polling Timer Control

        private void StartCameraPolling()
        {
            // Does nothing if polling already runs, so repeated tab switches do not add timers.
            // AutoReset keeps it ticking every 5000 ms until StopCameraPolling.
            if (_cameraPollingTimer != null) return;
            RaltaTor.Logger.Log("CameraPolling - Starting (interval: 5 s)");
            _cameraPollingTimer = new System.Timers.Timer(CameraPollingIntervalMs);
            _cameraPollingTimer.AutoReset = true;
            _cameraPollingTimer.Elapsed += CameraPollingTimer_Elapsed;
            _cameraPollingTimer.Start();
        }

        private void StopCameraPolling()
        {
            // Unhooks and disposes the timer and clears the in-flight flag; a poll already running
            // is not cancelled and still completes.
            if (_cameraPollingTimer == null) return;
            RaltaTor.Logger.Log("CameraPolling - Stopping");
            _cameraPollingTimer.Stop();
            _cameraPollingTimer.Elapsed -= CameraPollingTimer_Elapsed;
            _cameraPollingTimer.Dispose();
            _cameraPollingTimer = null;
            _isCameraPolling = false;
        }

        private void CameraPollingTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // Skips this tick while the previous poll is still in flight; the flag is set inside
            // PollCameraListAsync, not here.
            if (_isCameraPolling)
            {
                RaltaTor.Logger.Log("CameraPolling - Previous poll still running, skipping tick");
                return;
            }
            // The poll runs on a pool thread and is not awaited; its own catch blocks handle its
            // errors.
            _ = System.Threading.Tasks.Task.Run(() => PollCameraListAsync());
        }

        /// <summary>
        /// Lists devices with a 5 s deadline and compares serials with availableCameras. Example:
        /// known A and B, live B and C gives A removed and C added. With no change it returns
        /// without touching the UI; otherwise the list, combobox and selection are updated on the
        /// dispatcher.
        /// </summary>
        private async System.Threading.Tasks.Task PollCameraListAsync()
        {
            _isCameraPolling = true;
            try
            {
                if (grpcClient == null)
                {
                    RaltaTor.Logger.Log("CameraPolling - gRPC client not ready, skipping");
                    return;
                }

                var request = new Duvc.ListDevicesRequest();
                var response = await grpcClient.ListDevicesAsync(request,
                    deadline: DateTime.UtcNow.AddSeconds(5));

                var freshCameras = new List<CameraDevice>();
                int index = 0;
                foreach (var device in response.Devices)
                {
                    var cameraProfile = _configService.GetCameraProfile(device.Name);
                    freshCameras.Add(new CameraDevice
                    {
                        Name = device.Name,
                        DevicePath = device.Path,
                        Serial = device.Serial,
                        Index = index,
                        SupportedFeatures = cameraProfile.SupportedFeatures
                    });
                    index++;
                }

                bool listChanged = false;
                var removedCameras = new List<CameraDevice>();
                if (availableCameras != null)
                {
                    foreach (var known in availableCameras)
                    {
                        if (!freshCameras.Any(live => live.Serial == known.Serial))
                        {
                            removedCameras.Add(known);
                            listChanged = true;
                            RaltaTor.Logger.Log($"CameraPolling - Camera disconnected: {known.Name} ({known.Serial})");
                        }
                    }
                }
                var addedCameras = new List<CameraDevice>();
                foreach (var live in freshCameras)
                {
                    // While availableCameras is still null, every live camera counts as added.
                    if (!(availableCameras?.Any(known => known.Serial == live.Serial) ?? false))
                    {
                        addedCameras.Add(live);
                        listChanged = true;
                        RaltaTor.Logger.Log($"CameraPolling - Camera connected: {live.Name} ({live.Serial})");
                    }
                }

                if (!listChanged)
                    return;

                // Indices follow the order of the new list.
                for (int i = 0; i < freshCameras.Count; i++)
                    freshCameras[i].Index = i;

                // The shared fields availableCameras and selectedCamera, and all UI, change only
                // inside this dispatcher call, on the same thread as the handlers that also write
                // them.
                await this.Dispatcher.InvokeAsync(() =>
                {
                    availableCameras = freshCameras;
                    // Compares against the selection at the moment this runs on the dispatcher,
                    // not when the poll started.
                    bool activeDisconnected = removedCameras.Any(r => r.Serial == selectedCamera?.Serial);

                    // Update combobox items WITHOUT firing CameraSelectionChanged —
                    // PopulateCamerasPreservingSelection handles this internally.
                    cameraComboboxControl.PopulateCamerasPreservingSelection(availableCameras, selectedCamera?.Serial);

                    if (activeDisconnected)
                    {
                        // Active camera was unplugged: stop stream, clear state, hide controls.
                        RaltaTor.Logger.Log("CameraPolling - Active camera disconnected, handling stream");
                        StopCameraStream();
                        selectedCamera = null;
                        HideAllFeatureControls();
                        ResetPresetButtons();

                        // With cameras left, the first entry is selected in the combobox; with
                        // none left, the not-connected overlay is shown instead.
                        if (availableCameras.Count > 0)
                        {
                            // Auto-select first → fires CameraSelectionChanged → loads settings + starts stream.
                            RaltaTor.Logger.Log("CameraPolling - Auto-switching to: " + availableCameras[0].Name);
                            cameraComboboxControl.SelectCameraByIndex(0);
                        }
                        else
                        {
                            RaltaTor.Logger.Log("CameraPolling - No cameras remaining");
                            cameraNotConnectedOverlay.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                    else if (addedCameras.Count > 0 && selectedCamera == null)
                    {
                        // New camera appeared and nothing is selected: auto-select first → start.
                        RaltaTor.Logger.Log("CameraPolling - New camera appeared, none selected, auto-selecting: " + availableCameras[0].Name);
                        // A new camera is auto-selected only when nothing is selected, and the
                        // first entry of the list is chosen, which need not be the newly added
                        // one. The stripe is cleared first.
                        HideNotification();
                        cameraComboboxControl.SelectCameraByIndex(0);
                    }
                    else
                    {
                        RaltaTor.Logger.Log("CameraPolling - List updated (active camera unaffected)");
                    }
                });
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
            {
                RaltaTor.Logger.Log("CameraPolling - gRPC timeout during poll");
            }
            catch (Grpc.Core.RpcException ex)
            {
                RaltaTor.Logger.Log($"CameraPolling - gRPC error: {ex.Status.Detail} ({ex.StatusCode})");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("CameraPolling - Unexpected error: " + ex.Message);
            }
            finally
            {
                _isCameraPolling = false;
            }
        }

        /// <summary>
        /// Reads camera.eptz_mode for the selected camera with a 10 s deadline, shows the mode on
        /// the control and sets manual controls from it. An error text, empty settings or a
        /// non-integer value leaves the control unchanged.
        /// </summary>
        private async Task LoadAutoframeAndTilingSettingsAsync()
        {
            if (selectedCamera == null || string.IsNullOrEmpty(selectedCamera.Serial))
            {
                RaltaTor.Logger.Log("Cannot load autoframe/tiling settings - camera or serial is null");
                return;
            }

            if (usbManagerClient == null)
            {
                RaltaTor.Logger.Log("USB Manager gRPC client is not initialized");
                return;
            }

            try
            {
                RaltaTor.Logger.Log("Loading autoframe/tiling settings for camera serial: " + selectedCamera.Serial);

                // Call GetSetting for camera.eptz_mode via UsbManagerService.
                var request = new UsbManager.GetSettingRequest
                {
                    Serial = selectedCamera.Serial,
                    Key = "camera.eptz_mode"
                };

                var response = await usbManagerClient.GetSettingAsync(request, deadline: DateTime.UtcNow.AddSeconds(10));

                if (!string.IsNullOrEmpty(response.Error))
                {
                    RaltaTor.Logger.Log($"Error getting autoframe/tiling settings: {response.Error}");
                    return;
                }

                if (!string.IsNullOrEmpty(response.SettingsJson))
                {
                    // Parse eptz_mode value from response (trim surrounding quotes added by JSON serialization).
                    string rawValue = response.SettingsJson.Trim('"');

                    // eptz_mode is an integer enum: 0=none, 1=autoframe, 2=tiling.
                    if (!int.TryParse(rawValue, out int modeInt))
                    {
                        RaltaTor.Logger.Log($"Failed to parse eptz_mode value: '{rawValue}'. Expected integer.");
                        return;
                    }

                    // Any integer is cast. A value outside the defined modes becomes an unnamed
                    // EptzMode, and every value other than Off takes the auto-mode path below.
                    EptzMode eptzMode = (EptzMode)modeInt;
                    // Example: SettingsJson "1" with its quotes is trimmed to 1, parsed to 1 and
                    // cast to that mode; a text like abc ends the method at the parse step.
                    RaltaTor.Logger.Log($"Current eptz_mode: {modeInt} ({eptzMode})");

                    // Update UI with current mode.
                    this.Dispatcher.Invoke(() =>
                    {
                        cameraControls.SetEptzMode(eptzMode);
                    });

                    // Update manual control states based on eptz_mode.
                    UpdateManualControlStates();

                    // Reset Zoom Out when auto mode is active on load so manual controls start from minimum zoom.
                    if (eptzMode != EptzMode.Off && selectedCamera != null)
                    {
                        // In an auto mode only the zoom control's value is set to ZoomMin;
                        // isUpdatingZoom is raised around the assignment so a change event it
                        // raises is ignored and sends nothing to the camera.
                        RaltaTor.Logger.Log($"Auto mode active on load – resetting zoom to minimum ({selectedCamera.ZoomMin})");
                        this.Dispatcher.Invoke(() =>
                        {
                            isUpdatingZoom = true;
                            cameraControls.ZoomValue = selectedCamera.ZoomMin;
                            isUpdatingZoom = false;
                        });
                    }
                }
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
            {
                RaltaTor.Logger.Log("gRPC timeout while loading autoframe/tiling settings");
            }
            catch (Grpc.Core.RpcException ex)
            {
                RaltaTor.Logger.Log($"gRPC error loading autoframe/tiling settings: {ex.Status.Detail} (Status: {ex.StatusCode})");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Error loading autoframe/tiling settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Enables manual controls and the three preset buttons only when the control reports no
        /// auto mode. Because it runs after UpdateFeatureVisibility during selection, its preset
        /// values replace the ones set from the Presets feature.
        /// </summary>
        private void UpdateManualControlStates()
        {
            this.Dispatcher.Invoke(() =>
            {
                // Enable manual controls only when manual mode is selected
                bool manualControlsEnabled = !cameraControls.IsAutoModeActive;

                RaltaTor.Logger.Log($"Updating manual control states - Manual controls {(manualControlsEnabled ? "enabled" : "disabled")}");

                // Enable/disable manual controls.
                cameraControls.SetManualControlsEnabled(manualControlsEnabled);

                // Enable/disable preset buttons.
                btnPreset1.IsEnabled = manualControlsEnabled;
                btnPreset2.IsEnabled = manualControlsEnabled;
                btnPreset3.IsEnabled = manualControlsEnabled;
            });
        }

        /// <summary>
        /// Writes the eptz mode through the settings service with a 5 s deadline. Doubled braces in
        /// the interpolated string become literal braces, so mode value 2 sends
        /// {"camera":{"eptz_mode":2}}. A refusal or timeout is only logged; other RPC errors also
        /// show a 5 s toast.
        /// </summary>
        private async Task SetEptzModeAsync(EptzMode mode)
        {
            if (selectedCamera == null || string.IsNullOrEmpty(selectedCamera.Serial))
            {
                RaltaTor.Logger.Log("Cannot set eptz_mode - camera or serial is null");
                return;
            }

            if (usbManagerClient == null)
            {
                RaltaTor.Logger.Log("USB Manager gRPC client is not initialized");
                return;
            }

            int modeValue = (int)mode;

            try
            {
                RaltaTor.Logger.Log($"Setting eptz_mode to {modeValue} ({mode}) for camera serial: {selectedCamera.Serial}");

                // Build JSON settings (nested under "camera" object).
                string settingsJson = $"{{\"camera\":{{\"eptz_mode\":{modeValue}}}}}";

                // Call UsbManagerService SetSettings.
                var request = new UsbManager.SetSettingsRequest
                {
                    Serial = selectedCamera.Serial,
                    SettingsJson = settingsJson
                };

                var response = await usbManagerClient.SetSettingsAsync(request, deadline: DateTime.UtcNow.AddSeconds(5));

                if (!response.Success)
                {
                    RaltaTor.Logger.Log($"Failed to set eptz_mode: {response.Error}");
                    return;
                }

                RaltaTor.Logger.Log($"eptz_mode successfully set to: {modeValue} ({mode})");
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
            {
                RaltaTor.Logger.Log("gRPC timeout while setting eptz_mode");
            }
            catch (Grpc.Core.RpcException ex)
            {
                ShowToast("ERROR: Zoom and Pan/Tilt services unavailable", 5);
                RaltaTor.Logger.Log($"gRPC error setting eptz_mode: {ex.Status.Detail} (Status: {ex.StatusCode})");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Exception in SetEptzModeAsync: " + ex.Message);
            }
        }

        // After switching to an auto mode the camera zoom may keep changing. Poll until the
        // zoom reading stops changing, then refresh the UI.
        // The ct parameter is _eptzOperationCts.Token: it is cancelled and replaced by the
        // next toggle click, so a stale poll exits cleanly and lets the new operation proceed.
        private async Task WaitForZoomToStabilizeAsync(System.Threading.CancellationToken ct, int pollIntervalMs = 200, int timeoutMs = 3000)
        {
            // Polls zoom every 200 ms for up to 3000 ms and stops after two readings in a row
            // equal to the one before. lastZoom starts at int.MinValue, so the first reading
            // always counts as a change. Example: readings 100, 140, 160, 160, 160 give
            // stableCount 1 then 2 and end the loop. At most about 15 delays fit before the
            // deadline, fewer when calls are slow.
            if (selectedCamera == null || string.IsNullOrEmpty(selectedCamera.Serial) || grpcClient == null)
                return;

            var request = new Duvc.GetAllSettingsRequest { Serial = selectedCamera.Serial };
            int lastZoom = int.MinValue;
            int stableCount = 0;
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);

            RaltaTor.Logger.Log("WaitForZoomToStabilize - polling started");

            while (DateTime.UtcNow < deadline)
            {
                if (ct.IsCancellationRequested)
                {
                    RaltaTor.Logger.Log("WaitForZoomToStabilize - cancelled by toggle change, aborting");
                    return;
                }

                try
                {
                    await System.Threading.Tasks.Task.Delay(pollIntervalMs, ct);
                }
                catch (OperationCanceledException)
                {
                    RaltaTor.Logger.Log("WaitForZoomToStabilize - delay cancelled, aborting");
                    return;
                }

                try
                {
                    var response = await grpcClient.GetAllSettingsAsync(request,
                        deadline: DateTime.UtcNow.AddSeconds(5));

                    // A reading with an error text is skipped without resetting stableCount.
                    if (!string.IsNullOrEmpty(response.Error))
                        continue;

                    if (response.Settings?.Zoom != null)
                    {
                        int currentZoom = CameraCapabilitiesParser.ParseZoomCapabilities(response).Value;
                        if (currentZoom == lastZoom)
                        {
                            stableCount++;
                            RaltaTor.Logger.Log($"WaitForZoomToStabilize - stable reading #{stableCount}: {currentZoom}");
                            if (stableCount >= 2)
                            {
                                RaltaTor.Logger.Log("WaitForZoomToStabilize - zoom stabilized");
                                break;
                            }
                        }
                        else
                        {
                            stableCount = 0;
                            RaltaTor.Logger.Log($"WaitForZoomToStabilize - zoom changing: {lastZoom} → {currentZoom}");
                        }
                        lastZoom = currentZoom;
                    }
                }
                catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
                {
                    // A timed-out call or any other error ends the wait without the final refresh,
                    // unlike running out of time, which still refreshes.
                    RaltaTor.Logger.Log("WaitForZoomToStabilize - poll timed out, aborting");
                    return;
                }
                catch (Exception ex)
                {
                    RaltaTor.Logger.Log($"WaitForZoomToStabilize - poll error: {ex.Message}");
                    return;
                }
            }

            // A cancel that lands during the last call is caught here, so a superseded toggle does
            // not refresh the UI after the newer one.
            if (ct.IsCancellationRequested)
            {
                RaltaTor.Logger.Log("WaitForZoomToStabilize - cancelled before final refresh, aborting");
                return;
            }

            if (DateTime.UtcNow >= deadline)
                RaltaTor.Logger.Log("WaitForZoomToStabilize - overall timeout reached, refreshing anyway");

            await RefreshCameraPositionAsync();
        }

        /// <summary>
        /// Each toggle cancels the previous one's wait and starts its own. The mode write finishes
        /// first, then manual controls follow the control's current mode, whether or not the write
        /// succeeded. Off refreshes position at once; any other mode waits for zoom to settle
        /// first.
        /// </summary>
        private async void CameraControls_EptzModeChanged(object? sender, EptzMode mode)
        {
            RaltaTor.Logger.Log($"ePTZ mode changed to: {mode}");

            // Cancel any in-progress toggle operation, then hand the fresh token
            // to the operation being started so the next toggle can preempt it.
            _eptzOperationCts?.Cancel();
            _eptzOperationCts?.Dispose();
            _eptzOperationCts = new System.Threading.CancellationTokenSource();
            var ct = _eptzOperationCts.Token;

            await SetEptzModeAsync(mode);

            // Manual (None): refresh the camera position right away.
            // Auto (AutoFrame / Tiling): poll until zoom stabilizes, then refresh.
            UpdateManualControlStates();
            if (mode == EptzMode.Off)
            {
                await RefreshCameraPositionAsync();
            }
            else
            {
                await WaitForZoomToStabilizeAsync(ct);
            }
        }

        /// <summary>
        /// Asks the settings service to restore a preset with a 5 s deadline; value 1, for example,
        /// sends {"camera":{"restore_preset":1}}. On success it waits a fixed 1500 ms, then reads
        /// the position back. The preset buttons' backgrounds are not changed here.
        /// </summary>
        private async Task SetCameraPresetAsync(int presetValue)
        {
            if (selectedCamera == null || string.IsNullOrEmpty(selectedCamera.Serial))
            {
                RaltaTor.Logger.Log("Cannot set preset - camera or serial is null");
                return;
            }

            if (usbManagerClient == null)
            {
                RaltaTor.Logger.Log("USB Manager gRPC client is not initialized");
                return;
            }

            try
            {
                RaltaTor.Logger.Log($"Setting camera preset to {presetValue} for camera serial: {selectedCamera.Serial}");

                // Build JSON settings (nested under "camera" object).
                string settingsJson = $"{{\"camera\":{{\"restore_preset\":{presetValue}}}}}";

                var request = new UsbManager.SetSettingsRequest
                {
                    Serial = selectedCamera.Serial,
                    SettingsJson = settingsJson
                };

                var response = await usbManagerClient.SetSettingsAsync(request, deadline: DateTime.UtcNow.AddSeconds(5));

                if (!response.Success)
                {
                    RaltaTor.Logger.Log($"Failed to set preset: {response.Error}");
                    return;
                }

                RaltaTor.Logger.Log($"Preset {presetValue} successfully set for camera");

                // Wait before refreshing camera position
                await System.Threading.Tasks.Task.Delay(1500);

                // Refresh camera position after preset is applied
                await RefreshCameraPositionAsync();
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
            {
                RaltaTor.Logger.Log("gRPC timeout while setting preset");
            }
            catch (Grpc.Core.RpcException ex)
            {
                ShowToast("ERROR: Preset and Tiling/Autoframe services unavailable", 5);
                RaltaTor.Logger.Log($"gRPC error setting preset: {ex.Status.Detail} (Status: {ex.StatusCode})");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Exception in SetCameraPresetAsync: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the current zoom, pan and tilt for the selected camera with a 10 s deadline and
        /// updates only the current values, leaving the limits from LoadCameraZoomSettingsAsync.
        /// The zoom control is set with isUpdatingZoom raised so the value is not sent back. Errors
        /// are logged only.
        /// </summary>
        private async Task RefreshCameraPositionAsync()
        {
            if (selectedCamera == null || string.IsNullOrEmpty(selectedCamera.Serial))
            {
                RaltaTor.Logger.Log("Cannot refresh camera position - camera or serial is null");
                return;
            }

            if (grpcClient == null)
            {
                RaltaTor.Logger.Log("gRPC client is not initialized");
                return;
            }

            try
            {
                RaltaTor.Logger.Log("Refreshing camera position for serial: " + selectedCamera.Serial);

                // Call GetAllSettings to retrieve current zoom, pan, tilt values
                var request = new Duvc.GetAllSettingsRequest
                {
                    Serial = selectedCamera.Serial
                };

                var response = await grpcClient.GetAllSettingsAsync(request, deadline: DateTime.UtcNow.AddSeconds(10));

                if (!string.IsNullOrEmpty(response.Error))
                {
                    RaltaTor.Logger.Log($"Error refreshing camera position: {response.Error}");
                    return;
                }

                if (response.Settings != null)
                {
                    // Update zoom
                    if (response.Settings.Zoom != null)
                    {
                        var zoomCap = CameraCapabilitiesParser.ParseZoomCapabilities(response);
                        selectedCamera.ZoomCurrent = zoomCap.Value;

                        // Update zoom control UI
                        this.Dispatcher.Invoke(() =>
                        {
                            isUpdatingZoom = true;
                            cameraControls.ZoomValue = zoomCap.Value;
                            isUpdatingZoom = false;
                        });

                        RaltaTor.Logger.Log($"Zoom updated to: {zoomCap.Value}");
                    }

                    // Update pan
                    if (response.Settings.Pan != null)
                    {
                        var panCap = CameraCapabilitiesParser.ParsePanCapabilities(response);
                        selectedCamera.PanCurrent = panCap.Value;
                        RaltaTor.Logger.Log($"Pan updated to: {panCap.Value}");
                    }

                    // Update tilt
                    if (response.Settings.Tilt != null)
                    {
                        var tiltCap = CameraCapabilitiesParser.ParseTiltCapabilities(response);
                        selectedCamera.TiltCurrent = tiltCap.Value;
                        RaltaTor.Logger.Log($"Tilt updated to: {tiltCap.Value}");
                    }

                    // Update Pan/Tilt button visual states
                    UpdatePanTiltButtonStates();

                    RaltaTor.Logger.Log("Camera position refreshed and UI controls updated successfully");
                }
                else
                {
                    RaltaTor.Logger.Log("Camera settings not available in response");
                }
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.DeadlineExceeded)
            {
                RaltaTor.Logger.Log("gRPC timeout while refreshing camera position");
            }
            catch (Grpc.Core.RpcException ex)
            {
                RaltaTor.Logger.Log($"gRPC error refreshing camera position: {ex.Status.Detail} (Status: {ex.StatusCode})");
            }
            catch (System.Exception ex)
            {
                RaltaTor.Logger.Log("Error refreshing camera position: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the buttons directly, so callers must be on the UI thread; the polling path calls
        /// it from inside its dispatcher call.
        /// </summary>
        private void ResetPresetButtons()
        {
            btnPreset1.Background = PresetDefaultBrush;
            btnPreset2.Background = PresetDefaultBrush;
            btnPreset3.Background = PresetDefaultBrush;
            activePresetButton = null;
        }

        private async void BtnPreset1_Click(object sender, RoutedEventArgs e)
        {
            RaltaTor.Logger.Log("Preset1 button clicked");
            await SetCameraPresetAsync(0); // Preset 1 = value 0.
        }

        private async void BtnPreset2_Click(object sender, RoutedEventArgs e)
        {
            RaltaTor.Logger.Log("Preset2 button clicked");
            await SetCameraPresetAsync(1); // Preset 2 = value 1.
        }

        private async void BtnPreset3_Click(object sender, RoutedEventArgs e)
        {
            RaltaTor.Logger.Log("Preset3 button clicked");
            await SetCameraPresetAsync(2); // Preset 3 = value 2.
        }

        /*------------ Events of the shared/sockets object -----------------*/

        private void handleConnected(bool isConnected)
        {
            // Only logs the connection state; nothing else in this window reads it.
            if (isConnected == true)
                RaltaTor.Logger.Log("MTR room is connected");
            else
                RaltaTor.Logger.Log("MTR room is not connected");
        }

        /// <summary>
        /// async void handler for the show event, which can arrive on the pipe client's thread,
        /// hence the Invoke calls. The window is shown and the config re-read before any gRPC work,
        /// then cameras are listed again, which rebuilds both channels, and the starting tab is
        /// chosen by the same rule as MainWindow_Loaded.
        /// </summary>
        private async void handleShowPlugin()
        {
            RaltaTor.Logger.Log("Showing the plugin");

            // Show window immediately — backend must never block the UI show.
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Set before Show so a hide that follows is allowed to minimize.
                    _windowHasBeenShown = true;
                    WindowState = WindowState.Maximized;
                    this.BringIntoView();
                    Show();
                    FetchURL();
                    ApplyButtonVisibility();
                });

                // Load camera devices from backend — heavy gRPC, runs after UI is visible.
                await InitializeCameraControlsAsync();

                // Set default tab based on configuration.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    bool roomControlEnabled = _mtrClient.RoomControlEnabled;
                    if (_mtrClient.CameraControlEnabled && !roomControlEnabled)
                    {
                        // Camera option selected and no room ID.
                        ShowCameraOptions_Click(this, new RoutedEventArgs());
                    }
                    else
                    {
                        // Web option selected, or camera option selected and a room ID exists
                        ShowWebView_Click(this, new RoutedEventArgs());
                    }
                }
                );
            }
            catch (Exception ex)
            {
                RaltaTor.Logger.Log("Error in handleShowPlugin: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs its teardown on the dispatcher: cancel selection and eptz work, stop polling and
        /// the stream, clear the selection, restore controls and preset colours, then minimize only
        /// if the window has been shown before.
        /// </summary>
        private void handleHidePlugin()
        {
            RaltaTor.Logger.Log("Hiding the plugin");
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Cancel pending camera selection and zoom operations.
                _cameraSelectionCts?.Cancel();
                _cameraSelectionCts?.Dispose();
                _cameraSelectionCts = null;
                _eptzOperationCts?.Cancel();
                _eptzOperationCts?.Dispose();
                _eptzOperationCts = null;

                // Stop camera polling timer
                StopCameraPolling();

                // Stop camera stream
                StopCameraStream();

                // Reset camera controls to placeholder
                cameraComboboxControl.ResetSelection();
                selectedCamera = null;

                // Show all feature controls (so they're visible next time plugin is shown)
                ShowAllFeatureControls();

                // Reset preset button states
                ResetPresetButtons();

                // Never minimize a window that was never shown — on the first auto-hide from MTR Console
                // startup this would permanently leave the plugin window minimized.
                if (_windowHasBeenShown)
                    WindowState = WindowState.Minimized;
                else
                    RaltaTor.Logger.Log("handleHidePlugin - window not yet shown, skipping Minimized");
            });
        }

        /// <summary>
        /// Only logs.
        /// </summary>
        private void handleExitApp()
        {
            /*NO-ACTION Required*/
            RaltaTor.Logger.Log("Exiting the plugin");
        }

        /*----------------- UI Event Handlers -----------------*/

        private void ShowWebView_Click(object sender, RoutedEventArgs e)
        {
            // Cancel camera selection and any pending zoom operations.
            _cameraSelectionCts?.Cancel();
            // The selection token is cancelled but kept; the next selection disposes it when
            // replacing it. Switching to the browser tab stops camera polling and the stream and
            // clears the selection, then restarts the reload timer with the interval last set: 100
            // ms normally, 3000 ms if a load error armed a retry.
            _eptzOperationCts?.Cancel();
            _eptzOperationCts?.Dispose();
            _eptzOperationCts = null;

            // Hide video preview when switching to web view.
            videoPreviewContainer.Visibility = System.Windows.Visibility.Collapsed;

            WebViewGrid.Visibility = System.Windows.Visibility.Visible;
            CameraOptionsGrid.Visibility = System.Windows.Visibility.Collapsed;
            SetActiveButton(btnWebView);

            // Stop camera polling timer
            StopCameraPolling();

            // Stop camera stream
            StopCameraStream();

            // Reset camera controls to placeholder
            cameraComboboxControl.ResetSelection();
            selectedCamera = null;

            // Show all feature controls (so they're visible next time plugin is shown)
            ShowAllFeatureControls();

            // Reset preset button states
            ResetPresetButtons();

            // Resume the timer when switching back to WebView.
            RaltaTor.Logger.Log("Switched to WebView - resuming timer");
            timer!.Start();
        }

        private void ShowCameraOptions_Click(object sender, RoutedEventArgs e)
        {
            // Switching to the camera tab stops browser reloads, starts device polling, and
            // selects the first camera in the combobox when none is selected. With no cameras the
            // controls are disabled and the preset panel hidden.
            WebViewGrid.Visibility = System.Windows.Visibility.Collapsed;
            CameraOptionsGrid.Visibility = System.Windows.Visibility.Visible;
            SetActiveButton(btnCamera);

            // Stop the timer when switching to Camera Options.
            RaltaTor.Logger.Log("Switched to Camera Options - stopping WebView timer");
            timer!.Stop();

            StartCameraPolling();

            RaltaTor.Logger.Log("Show camera options clicked");

            // Auto-select first camera when switching to camera view if a camera exists.
            if (availableCameras != null && availableCameras.Count > 0 && selectedCamera == null)
            {
                RaltaTor.Logger.Log("Auto-selecting first camera: " + availableCameras[0].Name);
                cameraComboboxControl.SelectCameraByIndex(0);
            }
            else if (selectedCamera != null)
            {
                RaltaTor.Logger.Log("Camera already selected: " + selectedCamera.Name);
            }
            else
            {
                RaltaTor.Logger.Log("No cameras available to auto-select");
                HideAllFeatureControls();
            }
        }

        /// <summary>
        /// Resets all three tab buttons, btnHome included, then gives the passed button
        /// ActiveButtonBrush.
        /// </summary>
        private void SetActiveButton(Button activeButton)
        {
            // Reset all buttons to default color
            btnHome.Background = DefaultButtonBrush;
            btnWebView.Background = DefaultButtonBrush;
            btnCamera.Background = DefaultButtonBrush;

            // Set active button to active color
            activeButton.Background = ActiveButtonBrush;
        }

        // Displays an error message on the notification stripe (red, persistent until new message arrives).
        public void ShowError(string message)
        {
            // Auto-dismiss 0 keeps the message until another notification replaces it or
            // HideNotification runs, as at the start of each camera listing and on auto-selecting
            // a new camera.
            ShowNotification(message, "#FF4444", "#CC2A0000", 0);
        }

        // Displays a toast notification on the notification stripe (white, auto-dismisses after seconds).
        public void ShowToast(string message, int autoDismissSeconds = 4)
        {
            // Example: ShowToast with 5 shows the text for 5000 ms; a second notification before
            // then disposes this timer, so the newer call's settings decide.
            ShowNotification(message, "#FFFFFF", "#CC2A0000", autoDismissSeconds);
        }

        // Shows a notification in the notification stripe overlay with specified styling.
        public void ShowNotification(string message, string textColor = "#FFFFFF", string backgroundColor = "#CC1E1E1E", int autoDismissSeconds = 0)
        {
            // Colour strings go through ColorConverter; an invalid one falls back to white text or
            // a fixed dark background instead of throwing. The previous auto-dismiss timer is
            // disposed first, so an older toast cannot hide newer text.
            this.Dispatcher.Invoke(() =>
            {
                if (_notificationTimer != null)
                {
                    _notificationTimer.Stop();
                    _notificationTimer.Dispose();
                    _notificationTimer = null;
                }

                notificationText.Text = message;

                try
                {
                    notificationText.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(textColor));
                }
                catch
                {
                    notificationText.Foreground = Brushes.White;
                }

                try
                {
                    notificationBox.Background = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(backgroundColor));
                }
                catch
                {
                    notificationBox.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x1E, 0x1E, 0x1E));
                }

                notificationBox.Visibility = System.Windows.Visibility.Visible;
            });

            if (autoDismissSeconds > 0)
            {
                // The timer is created on the caller's thread after Invoke returns and fires once
                // on a pool thread; HideNotification marshals back to the dispatcher itself.
                _notificationTimer = new System.Timers.Timer(autoDismissSeconds * 1000);
                _notificationTimer.AutoReset = false;
                _notificationTimer.Elapsed += (s, e) =>
                {
                    HideNotification();
                    _notificationTimer?.Dispose();
                    _notificationTimer = null;
                };
                _notificationTimer.Start();
            }
        }

        // Hides the notification with text and red background.
        public void HideNotification()
        {
            // Collapses the stripe and clears its text; callable from any thread because the work
            // goes through Invoke.
            this.Dispatcher.Invoke(() =>
            {
                notificationBox.Visibility = System.Windows.Visibility.Collapsed;
                notificationText.Text = string.Empty;
            });
        }
        
        /// <summary>
        /// Shows the tab buttons only when both flags are true; for example Room true and Camera
        /// false collapses them, leaving the browser tab as the only view. Touches UI directly, so
        /// callers run it on the UI thread, through Loaded, BeginInvoke or Invoke.
        /// </summary>
        private void ApplyButtonVisibility()
        {
            bool roomControlEnabled = _mtrClient.RoomControlEnabled;
            bool cameraControlEnabled = _mtrClient.CameraControlEnabled;
            RaltaTor.Logger.Log($"ApplyButtonVisibility - RoomControl:{roomControlEnabled}  CameraControl:{cameraControlEnabled}");
            bool bothEnabled = roomControlEnabled && cameraControlEnabled;
            btnsContainer.Visibility = bothEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }
}
