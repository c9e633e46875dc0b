/*
 * Drives the ConfigurationService singleton by overwriting appsettings.json in the base directory
 * and reloading it. The constructor snapshots the shipped file. Dispose writes that snapshot back
 * and reloads, so one test's settings do not stay in the singleton for the next. The tests cover
 * the shipped endpoints and features, profile matching by name, skipping a profile that has no
 * name, and falling back to defaults on unreadable JSON.
 */
using System;
using System.IO;
using ObdaRel.Configuration;
using Xunit;

namespace ObdaRel.Tests
{
    // ConfigurationService reads appsettings.json beside the program; each test puts its own
    // file there and the shipped one is restored afterwards.
    public class ConfigurationServiceTests : IDisposable
    {
        private readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
        private readonly string shipped;

        public ConfigurationServiceTests()
        {
            // xUnit builds a new instance for each test, so the snapshot is taken again before
            // each one.
            shipped = File.ReadAllText(path);
        }

        public void Dispose()
        {
            File.WriteAllText(path, shipped);
            // The singleton holds the parsed settings, so restoring the file alone would leave the
            // last test's values loaded.
            ConfigurationService.Instance.ReloadConfiguration();
        }

        private static ConfigurationService Load(string json)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"), json);
            // The reload must follow the write, and every test gets back the same shared Instance.
            ConfigurationService.Instance.ReloadConfiguration();
            return ConfigurationService.Instance;
        }

        [Fact]
        public void ShippedSettingsReachBothServicesAndShowEveryControl()
        {
            var config = Load(shipped);

            Assert.Equal("localhost:50051", config.GetCameraServiceEndpoint().GetAddress());
            Assert.Equal("localhost:50052", config.GetUsbManagerServiceEndpoint().GetAddress());
            var features = config.GetCameraProfile("Any USB Camera").SupportedFeatures;
            Assert.True(features.Zoom && features.Pan && features.Tilt && features.Autoframe && features.Tiling && features.Presets);
        }

        [Fact]
        public void ProfilesMatchByNameThenByTokensElseDefault()
        {
            var config = Load(@"{
              ""cameraProfiles"": [
                { ""modelName"": ""Cam X1"", ""supportedFeatures"": { ""zoom"": true } },
                { ""modelName"": ""Cam-X1_Pro"", ""supportedFeatures"": { ""pan"": true } }
              ],
              ""defaultProfile"": { ""modelName"": ""Default"", ""supportedFeatures"": { ""presets"": true } }
            }");

            // "cam-x1_pro" differs from "Cam-X1_Pro" only in case and should find it with its pan
            // flag.
            Assert.True(config.GetCameraProfile("cam-x1_pro").SupportedFeatures.Pan);
            // "Cam.X1 Pro" matches neither name exactly, yet it is expected to resolve to "Cam
            // X1".
            Assert.Equal("Cam X1", config.GetCameraProfile("Cam.X1 Pro").ModelName);
            Assert.Equal("Default", config.GetCameraProfile("Cam X2").ModelName);
            // An unknown model or an empty string both fall through to the default profile.
            Assert.Equal("Default", config.GetCameraProfile("").ModelName);
        }

        [Fact]
        public void ProfileWithoutModelNameIsSkipped()
        {
            // The first profile has no modelName, and the lookup must still reach the second.
            var config = Load(@"{ ""cameraProfiles"": [ { ""supportedFeatures"": { ""pan"": true } }, { ""modelName"": ""Cam X1"" } ] }");

            Assert.Equal("Cam X1", config.GetCameraProfile("Cam X1").ModelName);
        }

        [Fact]
        public void UnreadableFileFallsBackToDefaultsThatHideOptionalControls()
        {
            // Invalid JSON is expected to leave defaults: the localhost endpoint, hidden
            // unsupported controls, and every feature flag false.
            var config = Load("{ not json");

            Assert.Equal("localhost:50052", config.GetUsbManagerServiceEndpoint().GetAddress());
            Assert.True(config.GetUiConfiguration().HideUnsupportedControls);
            var features = config.GetCameraProfile("Cam X1").SupportedFeatures;
            Assert.False(features.Zoom || features.Pan || features.Tilt || features.Autoframe || features.Tiling || features.Presets);
        }
    }
}
