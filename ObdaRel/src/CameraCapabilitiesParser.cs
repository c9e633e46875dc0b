namespace ObdaRel
{
    /// <summary>
    /// Reads the Min, Max, Step and Value of one control from the camera service's settings
    /// response. Callers check that the control is present in the response first.
    /// </summary>
    public static class CameraCapabilitiesParser
    {
        public static Duvc.ControlRange ParseZoomCapabilities(Duvc.GetAllSettingsResponse response)
        {
            return response.Settings.Zoom;
        }

        public static Duvc.ControlRange ParsePanCapabilities(Duvc.GetAllSettingsResponse response)
        {
            return response.Settings.Pan;
        }

        public static Duvc.ControlRange ParseTiltCapabilities(Duvc.GetAllSettingsResponse response)
        {
            return response.Settings.Tilt;
        }
    }
}
