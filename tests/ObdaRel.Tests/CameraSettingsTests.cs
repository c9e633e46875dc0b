/*
 * Checks that CameraSettingsHelper builds JSON naming only the values it is given, zoom alone or
 * just the one axis that is not null. A call with no value at all must throw ArgumentException.
 */
using System;
using Xunit;

namespace ObdaRel.Tests
{
    public class CameraSettingsTests
    {
        [Fact]
        public void ZoomSettingsNameOnlyZoom()
        {
            Assert.Equal("{\"zoom\":150}", CameraSettingsHelper.BuildZoomSettings(150));
        }

        /// <summary>
        /// Each row leaves one axis null, and the expected string omits that key entirely rather
        /// than writing it as null.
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
            Assert.Throws<ArgumentException>(() => CameraSettingsHelper.BuildCameraSettings());
        }
    }
}
