using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObdaRel.UserControls
{
    public partial class CameraControls : UserControl
    {
        // Zoom configuration
        private double _zoomMinimum = 0;
        private double _zoomMaximum = 100;
        private double _zoomStep = 10;
        private double _zoomValue = 50;

        /// <summary>
        /// Pan here covers all four d-pad directions; Up and Down are tilt moves.
        /// </summary>
        public enum PanDirection
        {
            Up, Down, Left, Right
        }

        // Event with direction argument
        public event EventHandler<PanDirection> PanRequested;

        // Visual feedback brushes
        private readonly Brush enabledStroke = new SolidColorBrush(Colors.White);
        private readonly Brush disabledStroke = new SolidColorBrush(Colors.Gray);

        public CameraControls()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Updates button enabled state based on capabilities
        /// </summary>
        public void UpdateButtonStates(int panMin, int panMax, int panCurrent, int tiltMin, int tiltMax, int tiltCurrent, int zoomMin, int zoomCurrent)
        {
            // At or below minimum zoom every direction is disabled, whatever the pan and tilt
            // limits are.
            bool atMinZoom = zoomCurrent <= zoomMin;
            // Each arrow is enabled only while its axis has room left. Its stroke colour follows
            // that state so the glyph looks greyed out too.
            bool upEnabled = !atMinZoom && (tiltCurrent < tiltMax);
            btnUp.IsEnabled = upEnabled;
            pathUp.Stroke = upEnabled ? enabledStroke : disabledStroke;

            bool downEnabled = !atMinZoom && (tiltCurrent > tiltMin);
            btnDown.IsEnabled = downEnabled;
            pathDown.Stroke = downEnabled ? enabledStroke : disabledStroke;

            bool leftEnabled = !atMinZoom && (panCurrent > panMin);
            btnLeft.IsEnabled = leftEnabled;
            pathLeft.Stroke = leftEnabled ? enabledStroke : disabledStroke;

            bool rightEnabled = !atMinZoom && (panCurrent < panMax);
            btnRight.IsEnabled = rightEnabled;
            pathRight.Stroke = rightEnabled ? enabledStroke : disabledStroke;
        }

        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            PanRequested?.Invoke(this, PanDirection.Up);
        }

        private void DownButton_Click(object sender, RoutedEventArgs e)
        {
            PanRequested?.Invoke(this, PanDirection.Down);
        }

        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            PanRequested?.Invoke(this, PanDirection.Left);
        }

        private void RightButton_Click(object sender, RoutedEventArgs e)
        {
            PanRequested?.Invoke(this, PanDirection.Right);
        }

        // ─── Zoom Methods ───

        /// <summary>
        /// Event triggered when zoom value changes
        /// </summary>
        public event EventHandler<int> ZoomValueChanged;

        /// <summary>
        /// Gets or sets the current zoom value
        /// </summary>
        public double ZoomValue
        {
            get => _zoomValue;
            // Clamps to the range that is current when the value is set. Changing the minimum or
            // maximum later does not re-clamp a value already stored.
            set
            {
                if (value < _zoomMinimum) value = _zoomMinimum;
                if (value > _zoomMaximum) value = _zoomMaximum;

                _zoomValue = value;
                UpdateZoomButtonStates();
            }
        }

        /// <summary>
        /// Gets or sets the minimum zoom value
        /// </summary>
        public double ZoomMinimum
        {
            get => _zoomMinimum;
            set
            {
                _zoomMinimum = value;
                UpdateZoomButtonStates();
            }
        }

        /// <summary>
        /// Gets or sets the maximum zoom value
        /// </summary>
        public double ZoomMaximum
        {
            get => _zoomMaximum;
            set
            {
                _zoomMaximum = value;
                UpdateZoomButtonStates();
            }
        }

        /// <summary>
        /// Gets or sets the zoom step size
        /// </summary>
        public double ZoomStep
        {
            get => _zoomStep;
            // The new step takes effect on the next button click.
            set => _zoomStep = value;
        }

        /// <summary>
        /// Sets the zoom range and current value
        /// </summary>
        public void ConfigureZoom(int min, int max, int step, int current)
        {
            _zoomMinimum = min;
            _zoomMaximum = max;
            _zoomStep = step;
            _zoomValue = current;
            UpdateZoomButtonStates();
        }

        /// <summary>
        /// Updates zoom button enabled states based on current value
        /// </summary>
        private void UpdateZoomButtonStates()
        {
            // These calls can run before InitializeComponent has created the buttons, so they are
            // skipped until then.
            if (btnZoomIn == null || btnZoomOut == null) return;

            btnZoomIn.IsEnabled = _zoomValue < _zoomMaximum;
            btnZoomOut.IsEnabled = _zoomValue > _zoomMinimum;
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // The result is clamped to the maximum, and an unchanged result raises nothing.
            // Example: value 95, step 10, maximum 100 gives 100; a second click gives 100 again
            // and returns.
            double newValue = Math.Min(_zoomValue + _zoomStep, _zoomMaximum);
            if (newValue == _zoomValue) return;

            _zoomValue = newValue;
            UpdateZoomButtonStates();
            // Subscribers receive the value truncated to an int, so a fractional step such as 2.5
            // reports 52 when the stored value is 52.5.
            ZoomValueChanged?.Invoke(this, (int)_zoomValue);
        }

        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            double newValue = Math.Max(_zoomValue - _zoomStep, _zoomMinimum);
            if (newValue == _zoomValue) return;

            _zoomValue = newValue;
            UpdateZoomButtonStates();
            ZoomValueChanged?.Invoke(this, (int)_zoomValue);
        }

        // ─── EPTZ Mode Selector Methods ───

        /// <summary>
        /// Event triggered when the user selects a different EPTZ mode.
        /// </summary>
        public event EventHandler<EptzMode> EptzModeChanged;

        /// <summary>
        /// Suppresses the Checked event when we set IsChecked programmatically.
        /// </summary>
        private bool _suppressEptzModeEvent;

        /// <summary>
        /// Sets the radio button to match a known EptzMode value without
        /// firing EptzModeChanged.
        /// </summary>
        public void SetEptzMode(EptzMode mode)
        {
            // The Checked handlers read this flag. It is cleared in finally so that an exception
            // cannot leave user clicks muted.
            _suppressEptzModeEvent = true;
            try
            {
                switch (mode)
                {
                    case EptzMode.Autoframe:
                        rbAutoFrame.IsChecked = true;
                        break;
                    case EptzMode.Tiling:
                        rbTiling.IsChecked = true;
                        break;
                    // Any mode other than Autoframe or Tiling, including Off, shows as None.
                    default:
                        rbNone.IsChecked = true;
                        break;
                }
            }
            finally
            {
                _suppressEptzModeEvent = false;
            }
        }

        /// <summary>
        /// Returns true if Autoframe or Tiling is selected.
        /// </summary>
        public bool IsAutoModeActive =>
            rbAutoFrame.IsChecked == true || rbTiling.IsChecked == true;

        /// <summary>
        /// Enables or disables the user-adjustable PTZ controls (D-Pad + Zoom).
        /// </summary>
        public void SetManualControlsEnabled(bool enabled)
        {
            // This shares IsEnabled with the PanTiltEnabled and ZoomEnabled setters, so the last
            // call wins.
            dPadGrid.IsEnabled = enabled;
            zoomButtonsGrid.IsEnabled = enabled;
        }

        private void RbNone_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEptzModeEvent) return;
            // The None button maps to EptzMode.Off.
            EptzModeChanged?.Invoke(this, EptzMode.Off);
        }

        private void RbAutoFrame_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEptzModeEvent) return;
            EptzModeChanged?.Invoke(this, EptzMode.Autoframe);
        }

        private void RbTiling_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressEptzModeEvent) return;
            EptzModeChanged?.Invoke(this, EptzMode.Tiling);
        }

        // ─── Capability-Based Visibility / Enable ───

        /// <summary>
        /// Show or hide the D-Pad (Pan/Tilt controls).
        /// </summary>
        public bool PanTiltVisible
        {
            set => dPadGrid.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Enable or disable the D-Pad if visible.
        /// </summary>
        public bool PanTiltEnabled
        {
            set => dPadGrid.IsEnabled = value;
        }

        /// <summary>
        /// Show or hide the Zoom controls.
        /// </summary>
        public bool ZoomVisible
        {
            set => zoomButtonsGrid.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Enable or disable the Zoom controls if visible.
        /// </summary>
        public bool ZoomEnabled
        {
            set => zoomButtonsGrid.IsEnabled = value;
        }

        /// <summary>
        /// Show or hide the Autoframe radio button.
        /// </summary>
        public bool AutoFrameVisible
        {
            set => rbAutoFrame.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Enable or disable the Autoframe radio button if visible.
        /// </summary>
        public bool AutoFrameEnabled
        {
            set => rbAutoFrame.IsEnabled = value;
        }

        /// <summary>
        /// Show or hide the Tiling radio button.
        /// </summary>
        public bool TilingVisible
        {
            set => rbTiling.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Enable or disable the Tiling radio button if visible.
        /// </summary>
        public bool TilingEnabled
        {
            set => rbTiling.IsEnabled = value;
        }
    }
}
