using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace ObdaRel.UserControls
{
    public partial class CameraComboboxControl : UserControl
    {
        public event EventHandler<CameraDevice> CameraSelectionChanged;

        public CameraComboboxControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Populates the combobox with the provided list of cameras
        /// </summary>
        /// <param name="cameras">List of cameras to display</param>
        public void PopulateCameras(List<CameraDevice> cameras)
        {
            // Clears existing items first; this can raise SelectionChanged with no selection,
            // which the handler ignores.
            modernCameraComboBox.Items.Clear();

            if (cameras == null || cameras.Count == 0)
            {
                // A placeholder string is added instead of a device. The handler skips string
                // items, so this selection never raises CameraSelectionChanged.
                modernCameraComboBox.Items.Add("No cameras detected");
                modernCameraComboBox.SelectedIndex = 0;
                modernCameraComboBox.IsEnabled = false;
                return;
            }

            foreach (var camera in cameras)
            {
                modernCameraComboBox.Items.Add(camera);
            }

            // Select the first camera by default
            modernCameraComboBox.SelectedIndex = 0;
            modernCameraComboBox.IsEnabled = true;
        }

        /// <summary>
        /// Populates the combobox with cameras and tries to keep the supplied
        /// activeSerial selected. Avoids firing SelectionChanged because
        /// SelectedIndex is set with the event handler temporarily detached.
        /// </summary>
        public void PopulateCamerasPreservingSelection(List<CameraDevice> cameras, string activeSerial)
        {
            // Detaches the handler so that rebuilding the list and restoring the selection do not
            // look like a choice made by the user. The finally block reattaches it on every path,
            // including the early returns.
            modernCameraComboBox.SelectionChanged -= ModernCameraComboBox_SelectionChanged;
            try
            {
                modernCameraComboBox.Items.Clear();

                if (cameras == null || cameras.Count == 0)
                {
                    modernCameraComboBox.Items.Add("No cameras detected");
                    modernCameraComboBox.SelectedIndex = 0;
                    modernCameraComboBox.IsEnabled = false;
                    return;
                }

                foreach (var camera in cameras)
                {
                    modernCameraComboBox.Items.Add(camera);
                }
                modernCameraComboBox.IsEnabled = true;

                // Items are matched by Serial only. The first item with that serial wins, and a
                // null or empty serial leaves nothing selected.
                if (!string.IsNullOrEmpty(activeSerial))
                {
                    for (int i = 0; i < modernCameraComboBox.Items.Count; i++)
                    {
                        if (modernCameraComboBox.Items[i] is CameraDevice device && device.Serial == activeSerial)
                        {
                            modernCameraComboBox.SelectedIndex = i;
                            return;
                        }
                    }
                }
                // No match means no selection rather than falling back to the first camera, so a
                // vanished camera is never swapped for another one silently.
                modernCameraComboBox.SelectedIndex = -1;
            }
            finally
            {
                modernCameraComboBox.SelectionChanged += ModernCameraComboBox_SelectionChanged;
            }
        }

        /// <summary>
        /// Gets the currently selected camera device
        /// </summary>
        public CameraDevice SelectedCamera => modernCameraComboBox.SelectedItem as CameraDevice;

        /// <summary>
        /// Resets the combobox selection
        /// </summary>
        public void ResetSelection()
        {
            modernCameraComboBox.SelectedIndex = -1;
        }

        /// <summary>
        /// Selects a specific camera by index
        /// </summary>
        public void SelectCameraByIndex(int index)
        {
            if (index >= 0 && index < modernCameraComboBox.Items.Count)
            {
                modernCameraComboBox.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Internal event handler for combobox selection changes
        /// </summary>
        private void ModernCameraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index -1 occurs after Clear or ResetSelection, and is not a camera choice.
            if (modernCameraComboBox.SelectedIndex < 0)
                return;

            if (modernCameraComboBox.SelectedItem is string)
                return;

            if (modernCameraComboBox.SelectedItem is CameraDevice selectedCamera)
            {
                CameraSelectionChanged?.Invoke(this, selectedCamera);
            }
        }
    }
}
