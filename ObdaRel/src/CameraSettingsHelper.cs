using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ObdaRel
{
    /// <summary>
    /// Helper class for building camera settings JSON
    /// </summary>
    public static class CameraSettingsHelper
    {
        /// <summary>
        /// Build JSON string for zoom setting
        /// </summary>
        public static string BuildZoomSettings(int zoomValue)
        {
            // A dictionary is used so the key is exactly "zoom"; for example, 150 gives
            // {"zoom":150}.
            var settings = new Dictionary<string, object>
            {
                { "zoom", zoomValue }
            };
            return JsonSerializer.Serialize(settings);
        }

        /// <summary>
        /// Build JSON string for pan/tilt/zoom settings
        /// </summary>
        public static string BuildCameraSettings(int? pan = null, int? tilt = null, int? zoom = null)
        {
            // Throws when all three are null, so an empty JSON object is never produced.
            if (pan == null && tilt == null && zoom == null)
            {
                throw new ArgumentException("At least one setting must be specified");
            }

            // Only the values given are added, so keys that were left out are not in the output;
            // for example, pan 10 with zoom 200 gives {"pan":10,"zoom":200}.
            var settings = new Dictionary<string, object>();

            if (pan.HasValue)
                settings["pan"] = pan.Value;

            if (tilt.HasValue)
                settings["tilt"] = tilt.Value;

            if (zoom.HasValue)
                settings["zoom"] = zoom.Value;

            return JsonSerializer.Serialize(settings);
        }
    }
}
