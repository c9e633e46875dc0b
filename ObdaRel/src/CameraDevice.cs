/*
 * Holds one camera's identity as filled by CameraCapture.GetVideoDevices (name, device path,
 * enumeration index), plus serial, pan, tilt and zoom range fields and supported features that
 * GetVideoDevices leaves at their defaults; ToString returns Name so the friendly name appears
 * wherever the object is displayed.
 */
using System.Text.Json;

namespace ObdaRel
{
    /// <summary>
    /// Represents a USB camera device
    /// </summary>
    public class CameraDevice
    {
        public string Name { get; set; }
        public string DevicePath { get; set; }  // DirectShow device path (unique identifier)
        public int Index { get; set; }
        public string Serial { get; set; }

        // PTZ Properties
        public int ZoomMin { get; set; }
        public int ZoomMax { get; set; }
        public int ZoomStep { get; set; }
        public int ZoomCurrent { get; set; }

        public int PanMin { get; set; }
        public int PanMax { get; set; }
        public int PanStep { get; set; }
        public int PanCurrent { get; set; }

        public int TiltMin { get; set; }
        public int TiltMax { get; set; }
        public int TiltStep { get; set; }
        public int TiltCurrent { get; set; }

        public Configuration.SupportedFeatures SupportedFeatures { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
