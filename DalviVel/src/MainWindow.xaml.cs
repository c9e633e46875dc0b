/*
 * Checks whether a device at the address typed into the settings control answers an HTTP GET,
 * showing a loading bar during the check and then a success or error toast. The settings control's
 * connect event drives BtnConnectClick, which disables the button, shows the loading bar and
 * awaits isValidIpAddressAndAvailable, which calls isDeviceAvailable. Each path through that chain
 * ends by setting IsConnected. The IsConnected setter passes the value to the settings control,
 * hides the loading bar and shows the toast. StatusCode keeps the last HTTP status received.
 */
using RaltaTor;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Net;
using System.Windows.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Reflection;

namespace DalviVel
{
    public partial class MainWindow : Window
    {
        private bool _isConnected;
        private DispatcherTimer _toastTimer;
        private const int HttpConnectTimeoutSecs = 30;
        private const int ToastDurationSecs = 15;      // toast stays for 15 seconds
        /// <summary>
        /// Stays Unused until a response arrives; when a request throws instead, it keeps whatever
        /// status the previous response left, because only the response branches assign it.
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.Unused;
        public MainWindow()
        {
            InitializeComponent();
            // Connect clicks in the settings control are only forwarded here, so the whole
            // connection check runs in this window.
            this.UCSettings.BtnConnectClick += new UCSettings.OnConnectButtonClickEventHandler(BtnConnectClick);
            // Runs after InitializeComponent so that this.Width already holds the width set in
            // XAML.
            SetWindowSize();
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            txtVersion.Text = $"© 2026 Welvitec Systems LLC.  v{version.Major}.{version.Minor}.{version.Build}";

        }    


        /// <summary>
        /// The setter ends every connection attempt: it restores the cursor, forwards the value to
        /// UCSettings (which saves its config when true) and swaps the loading bar for a toast.
        /// Assigning the same value again still repeats all of these steps.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                this.Cursor = Cursors.Arrow;  // Set cursor to arrow
                _isConnected = value;
                this.UCSettings.IsConnected = value;
                showConnectionStatus(_isConnected);
            }
        }


        /// <summary>
        /// The button stays disabled for the whole await, so a second click cannot start an
        /// overlapping check; finally re-enables it on success and on failure.
        /// </summary>
        private async void BtnConnectClick(object obj, EventArgs e)
        {
            try
            {
                UCSettings.btnConnect.IsEnabled = false;
                HideToasts();
                ShowLoading(true);
                this.Cursor = Cursors.Wait;                        // wait cursor
                // Trimming first makes input of only spaces count as empty, so it fails without
                // sending a request.
                await isValidIpAddressAndAvailable(UCSettings.txtIpAddress.Text.Trim());
            }
            catch (Exception ex)
            {
                // Reached for exceptions that isDeviceAvailable does not catch itself, such as
                // errors raised while turning the text into a request URI.
                Logger.Log(ex, true);
                IsConnected = false;
            }
            finally
            {
                UCSettings.btnConnect.IsEnabled = true;
            }
        }

        private void showConnectionStatus(bool isConnected)
        {
            ShowLoading(false);
            if (isConnected)
            {
                ShowToast(true);
            }
            else
            {
                ShowToast(false);
            }
        }


        private void ShowLoading(bool visible)
        {
            loadingBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
           loadingtext.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowToast(bool success)
        {
            HideToasts();

            if (success)
            {
                bdToastSuccess.Visibility = Visibility.Visible;
            }
            else
            {
                bdToastError.Visibility = Visibility.Visible;
            }

            // Stops the previous timer before replacing it, so an older toast's tick cannot hide
            // the new toast early; each call restarts the full 15-second window.
            _toastTimer?.Stop();
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastDurationSecs) };
            _toastTimer.Tick += (s, e) =>
            {
                // Stopping inside the tick makes the toast hide once instead of the timer firing
                // again every 15 seconds.
                _toastTimer.Stop();
                HideToasts();
            };
            _toastTimer.Start();
        }

        private void HideToasts()
        {
            bdToastSuccess.Visibility = Visibility.Collapsed;
            bdToastError.Visibility = Visibility.Collapsed;
        }



        /// <summary>
        /// Invoke blocks until the dispatcher has run an empty delegate at Render priority, so
        /// queued work at that priority or higher, such as layout and rendering, is processed
        /// first.
        /// </summary>
        public static void DoEvents()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));
        }

        private async Task isDeviceAvailable(string ipAddress)
        {
            if (!ipAddress.ToLower().StartsWith("http"))
            {
                ipAddress = "http://" + ipAddress;
            }

            // Create an HttpClientHandler to disable SSL verification
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (HttpRequestMessage message, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors) => true
            };

            using (HttpClient httpClient = new HttpClient(handler))
            {
                try
                {

                    // Create a CancellationTokenSource with the desired timeout
                    using (var cancellationTokenSource = new CancellationTokenSource())
                    {
                        // After 30 seconds the token cancels the request, and the timeout then
                        // reaches the TaskCanceledException handler below.
                        cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(HttpConnectTimeoutSecs));

                        // Make the request with the CancellationToken
                        HttpResponseMessage response = await httpClient.GetAsync(ipAddress, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token);

                        // Success means a status from 200 to 299; a 404, for example, stores
                        // NotFound and reports not connected.
                        if (response.IsSuccessStatusCode)
                        {
                            StatusCode = response.StatusCode;
                            IsConnected = true;
                        }
                        else
                        {
                            StatusCode = response.StatusCode;
                            IsConnected = false;
                        }
                    }
                }
                catch (HttpRequestException reqEx)
                {
                    Logger.Log(reqEx, true);
                    IsConnected = false;
                }
                catch (TaskCanceledException canEx)
                {
                    Logger.Log(canEx, true);
                    IsConnected = false;
                }
            }
        }

        private async Task isValidIpAddressAndAvailable(string ipAddress)
        {
            // An empty address sets IsConnected to false and shows the error toast without making
            // a network call.
            if (string.IsNullOrEmpty(ipAddress))
            {
                IsConnected = false;
                return;
            }
            await isDeviceAvailable(ipAddress);
        }

        /// <summary>
        /// Keeps the XAML width, sets the height to 800, clamps both to the work area and centres
        /// the window. Example: work area 1920×1040 at (0,0) with width 1200 gives Left =
        /// (1920−1200)/2 = 360 and Top = (1040−800)/2 = 120.
        /// </summary>
        private void SetWindowSize()
        {
            double newWidth = this.Width;
            double newHeight = 800;

            // Get the working area for the current screen (excludes taskbar)
            var workingArea = SystemParameters.WorkArea;

            // If your window's Width/Height are in DIPs and might exceed the screen,
            // clamp them to the working area
            double clampedWidth = Math.Min(newWidth, workingArea.Width);
            double clampedHeight = Math.Min(newHeight, workingArea.Height);

            this.Width = clampedWidth;
            this.Height = clampedHeight;

            // Center on the working area of the primary screen
            this.Left = (workingArea.Width - clampedWidth) / 2 + workingArea.Left;
            this.Top = (workingArea.Height - clampedHeight) / 2 + workingArea.Top;
        }
    }
}
