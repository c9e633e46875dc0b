/*
 * Round-trips a protobuf settings response through bytes and checks that each parser copies min,
 * max, step and value from its own control. It then checks the JSON CameraSettingsHelper builds
 * for zoom, and for pan and tilt when one axis is absent.
 */
using System;
using Google.Protobuf;
using Xunit;

namespace ObdaRel.Tests
{
    public class CameraSettingsTests
    {
        [Fact]
        public void ParsersReadEachControlOfTheServiceResponse()
        {
            // Every control gets different numbers, including negatives and a zero, so a parser
            // reading the wrong control or field fails.
            var sent = new Duvc.GetAllSettingsResponse
            {
                Settings = new Duvc.CameraSettings
                {
                    Zoom = new Duvc.ControlRange { Min = 100, Max = 500, Step = 10, Value = 150 },
                    Pan = new Duvc.ControlRange { Min = -170, Max = 170, Step = 36, Value = -10 },
                    Tilt = new Duvc.ControlRange { Min = -30, Max = 90, Step = 30, Value = 0 },
                }
            };
            // Serializing and parsing back makes the parsers read a message as it would arrive
            // from the service.
            var response = Duvc.GetAllSettingsResponse.Parser.ParseFrom(sent.ToByteArray());

            var zoom = CameraCapabilitiesParser.ParseZoomCapabilities(response);
            var pan = CameraCapabilitiesParser.ParsePanCapabilities(response);
            var tilt = CameraCapabilitiesParser.ParseTiltCapabilities(response);

            Assert.Equal((100, 500, 10, 150), (zoom.Min, zoom.Max, zoom.Step, zoom.Value));
            Assert.Equal((-170, 170, 36, -10), (pan.Min, pan.Max, pan.Step, pan.Value));
            Assert.Equal((-30, 90, 30, 0), (tilt.Min, tilt.Max, tilt.Step, tilt.Value));
        }

        [Fact]
        public void ZoomSettingsNameOnlyZoom()
        {
            Assert.Equal("{\"zoom\":150}", CameraSettingsHelper.BuildZoomSettings(150));
        }

        /// <summary>
        /// An axis passed as null is left out of the JSON rather than written as null.
        /// </summary>
        [Theory]
        [InlineData(null, 30, "{\"tilt\":30}")]
        [InlineData(-170, null, "{\"pan\":-170}")]
        public void PanTiltSettingsNameOnlyTheAxisGiven(int? pan, int? tilt, string expected)
        {
            Assert.Equal(expected, CameraSettingsHelper.BuildCameraSettings(pan, tilt));
        }

        [Fact]
        public void SettingsWithNoValueAreRefused()
        {
            // With neither axis given, the helper throws ArgumentException instead of returning an
            // empty object.
            Assert.Throws<ArgumentException>(() => CameraSettingsHelper.BuildCameraSettings());
        }
    }
}
