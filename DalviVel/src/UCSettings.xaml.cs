/*
 * Settings panel that holds the device address, an interface selection and two toggles, and stores
 * them as JSON in an app-data file. On Loaded, Configuration reads the file, creating it empty if
 * it is missing, and restores the controls; then isLoading is cleared and the current state is
 * written back. After that, toggle changes and a successful connection, reported by the host
 * window through IsConnected, rewrite the file. The connect button only raises BtnConnectClick for
 * the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Text.Json;
using RaltaTor;

namespace DalviVel
{
    /// <summary>
    /// Interaction logic for UCSettings.xaml
    /// </summary>
    public partial class UCSettings : UserControl
    {
        /// <summary>
        /// Set by the host window after each connection check.
        /// </summary>
        private bool isConnected;

        private readonly string configFileName = FileStorage.GetAppDataFilePath("RaltaTor.config");
        /// <summary>
        /// Stays true until Configuration has finished restoring the controls; while it is true,
        /// the toggle handlers and SaveConfigFile do nothing.
        /// </summary>
        private bool isLoading = true;

        public event OnConnectButtonClickEventHandler BtnConnectClick;
        public delegate void OnConnectButtonClickEventHandler(object obj, EventArgs e);

        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                isConnected =  value;
                // When a check fails, the connect path writes nothing, so the file keeps the last
                // address that was saved.
                if (isConnected)
                    SaveConfigFile(); //saves only if connection is successful.
            }
        }

        public bool ToggleButtonChecked
        {
            // An indeterminate (null) toggle state reads as false.
            get { return tog.IsChecked.GetValueOrDefault(); }
            set { tog.IsChecked = value; }
        }
        public bool CameraToggleButtonChecked
        {
            get { return cameratog.IsChecked.GetValueOrDefault(); }
            set { cameratog.IsChecked = value; }
        }

        public UCSettings()
        {
            InitializeComponent();
        }

        private void Configuration()
        {
            ConfigurationData configuration = null;
            // A missing file is created empty, so the read below returns "" and the defaults in
            // the else branch apply.
            using (FileStream stream = File.Exists(configFileName) ? File.OpenRead(configFileName) : File.Create(configFileName))
            {
                string jsonString = new StreamReader(stream).ReadToEnd();

                if (!string.IsNullOrEmpty(jsonString))
                {
                    configuration = JsonSerializer.Deserialize<ConfigurationData>(jsonString);
                }
            }
            if (configuration != null)
            {
                txtIpAddress.Text = configuration.URL;
                // Example: a stored InterfaceId of 1 selects the first item, and a stored 0 gives
                // -1, which leaves nothing selected.
                cbInterfaceID.SelectedIndex = configuration.InterfaceId - 1; // Combobox uses a zero based index vs our 1 based index. Because of this, we need to subtract 1.
                ToggleButtonChecked = configuration.RoomsControlEnabled;
                CameraToggleButtonChecked = configuration.CameraControlEnabled;

            }
            else
            {
                // With no stored configuration, both toggles default to on; the address and the
                // interface selection keep their XAML values.
                ToggleButtonChecked = true;
                CameraToggleButtonChecked = true;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Configuration();
            isLoading = false;
            // This also writes the defaults into a file that Configuration has just created empty.
            SaveConfigFile(); // saved once, after the interface id and both toggles are restored.
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only while the box is empty; text made only of spaces still
            // hides it.
            if(txtIpAddress.Text != "")
            {
                txtIpAddressPlaceholder.Visibility = Visibility.Hidden;
            }
            else
            {
                txtIpAddressPlaceholder.Visibility = Visibility.Visible;
            }

        }


        private void tog_Checked(object sender, RoutedEventArgs e)
        {
            // Setting the toggles inside Configuration raises this event during load; the guard
            // keeps it from saving a half-restored state.
            if (isLoading) return;
            UpdateControlStates();
            SaveConfigFile();
        }

        private void cameratog_Checked(object sender, RoutedEventArgs e)
        {
            if (isLoading) return;
            UpdateControlStates();
            SaveConfigFile();
        }

        /// <summary>
        /// The enabled state follows only the rooms toggle (tog), even when this is called from the
        /// camera toggle's handler.
        /// </summary>
        private void UpdateControlStates()
        {
            bool isChecked = tog.IsChecked == true;

            txtIpAddress.IsEnabled = isChecked;
            btnConnect.IsEnabled = isChecked;
            cbInterfaceID.IsEnabled = isChecked;
            bdCombobox.IsEnabled = isChecked;
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // Passes the button's own sender and event args to the host window's handler.
            BtnConnectClick(sender, e);
        }

        private void SaveConfigFile()
        {
            try
            {
                // Returns without saving while loading or when the path is empty.
                if (string.IsNullOrEmpty(configFileName) || isLoading )
                    return;
    
                var configData = new ConfigurationData
                {
                    URL = txtIpAddress.Text,
                    RoomsControlEnabled = this.ToggleButtonChecked,
                    CameraControlEnabled = this.CameraToggleButtonChecked,
                    InterfaceId = cbInterfaceID.SelectedIndex + 1 // we need to add 1 because index starts at 0.
                };

                string jsonString = JsonSerializer.Serialize(configData);
                // Each save replaces the whole file with the current state of the controls.
                File.WriteAllText(configFileName, jsonString);

            }
            catch (Exception ex)
            {
                // Errors are logged and shown but not rethrown, so the setter or handler that
                // triggered the save carries on.
                Logger.Log(ex, true);
                MessageBox.Show(ex.Message, "Error Config", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }
        }
    }
}
