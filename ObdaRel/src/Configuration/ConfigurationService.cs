/*
 * Loads application settings once from appsettings.json and serves them through a lazily created
 * shared instance. The file is read in the constructor. A missing file, a null result or any
 * exception during loading replaces the settings with built-in defaults: localhost endpoints on
 * ports 50051 and 50052, no camera profiles, and every feature off. The getters still guard
 * against null sections, because a JSON file can omit them. GetCameraProfile resolves a camera
 * model to a profile, and ReloadConfiguration re-reads the file and replaces the settings
 * wholesale.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using RaltaTor;

namespace ObdaRel.Configuration
{
    public class ConfigurationService
    {
        private static ConfigurationService _instance;
        private static readonly object _lock = new object();

        public static ConfigurationService Instance
        {
            get
            {
                // Double-checked locking. The outer test skips the lock once the instance exists,
                // and the inner test stops two racing threads from each constructing one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ConfigurationService();
                        }
                    }
                }
                return _instance;
            }
        }

        private AppSettings _settings;
        private readonly string _configFilePath;

        private ConfigurationService()
        {
            // Resolved against the executable's base directory, not the current working directory.
            _configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            LoadConfiguration();
        }

        private void LoadConfiguration()
        {
            // A read or parse failure is logged and replaced with defaults instead of escaping the
            // constructor.
            try
            {
                if (!File.Exists(_configFilePath))
                {
                    Logger.Log($"Configuration file not found: {_configFilePath}");
                    _settings = CreateDefaultSettings();
                    return;
                }

                string jsonContent = File.ReadAllText(_configFilePath);
                // Case-insensitive matching lets camelCase JSON keys bind to the PascalCase
                // properties.
                JsonSerializerOptions options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                _settings = JsonSerializer.Deserialize<AppSettings>(jsonContent, options);

                // Deserialize yields null when the file contains the JSON literal null.
                if (_settings == null)
                {
                    Logger.Log("Failed to deserialize configuration, using defaults");
                    _settings = CreateDefaultSettings();
                }
                else
                {
                    RaltaTor.Logger.Log($"Configuration loaded successfully from: {_configFilePath}");
                }
            }
            catch (Exception ex)
            {
                RaltaTor.Logger.Log($"Error loading configuration: {ex.Message}");
                _settings = CreateDefaultSettings();
            }
        }

        private AppSettings CreateDefaultSettings()
        {
            return new AppSettings
            {
                GrpcConfiguration = new GrpcConfiguration
                {
                    CameraService = new ServiceEndpoint
                    {
                        Host = "localhost",
                        Port = 50051,
                        UseInsecure = true,
                        ConnectionTimeoutSeconds = 30
                    },
                    UsbManagerService = new ServiceEndpoint
                    {
                        Host = "localhost",
                        Port = 50052,
                        UseInsecure = true,
                        ConnectionTimeoutSeconds = 30
                    }
                },
                CameraProfiles = new System.Collections.Generic.List<CameraProfile>(),
                DefaultProfile = new CameraProfile
                {
                    ModelName = "Default",
                    SupportedFeatures = new SupportedFeatures
                    {
                        Zoom = false,
                        Pan = false,
                        Tilt = false,
                        Autoframe = false,
                        Tiling = false,
                        Presets = false
                    }
                },
                UiConfiguration = new UiConfiguration
                {
                    HideUnsupportedControls = true,
                    ShowDisabledState = false
                }
            };
        }

        /// <summary>
        /// Sections the JSON leaves out stay null in _settings. This fallback then returns a new
        /// endpoint equal to the built-in default.
        /// </summary>
        public ServiceEndpoint GetCameraServiceEndpoint()
        {
            return _settings?.GrpcConfiguration?.CameraService ?? new ServiceEndpoint
            {
                Host = "localhost",
                Port = 50051,
                UseInsecure = true,
                ConnectionTimeoutSeconds = 30
            };
        }

        public ServiceEndpoint GetUsbManagerServiceEndpoint()
        {
            return _settings?.GrpcConfiguration?.UsbManagerService ?? new ServiceEndpoint
            {
                Host = "localhost",
                Port = 50052,
                UseInsecure = true,
                ConnectionTimeoutSeconds = 30
            };
        }

        /// <summary>
        /// Resolves in three steps: an exact case-insensitive name match, then a token match, then
        /// DefaultProfile. A null or empty name goes straight to the default.
        /// </summary>
        public CameraProfile GetCameraProfile(string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
            {
                RaltaTor.Logger.Log("Model name is null or empty, returning default profile");
                return _settings?.DefaultProfile ?? CreateDefaultSettings().DefaultProfile;
            }

            // Try exact match first
            CameraProfile exactMatch = _settings?.CameraProfiles?.FirstOrDefault(p =>
                string.Equals(p.ModelName, modelName, StringComparison.OrdinalIgnoreCase));
            if (exactMatch != null)
            {
                Logger.Log($"Found profile for camera: {modelName}");
                return exactMatch;
            }

            // Fall back to token-based matching: split on whitespace/underscore/dash/dot.
            // A profile matches if every one of its tokens appears in the device's
            // token list.
            string[] deviceTokens = Tokenize(modelName);
            // Takes the first profile, in list order, all of whose tokens appear in the device
            // name, compared case-insensitively. For example, profile "Cam X1" gives [Cam, X1] and
            // device "cam-x1_pro" gives [cam, x1, pro], so they match. An earlier, more general
            // profile therefore wins over a later, more specific one. A profile whose name yields
            // no tokens never matches, because of the length check.
            CameraProfile tokenMatch = _settings?.CameraProfiles?.FirstOrDefault(p =>
            {
                string[] profileTokens = Tokenize(p.ModelName);
                return profileTokens.Length > 0 && profileTokens.All(t =>
                    deviceTokens.Any(d => string.Equals(d, t, StringComparison.OrdinalIgnoreCase)));
            });

            if (tokenMatch != null)
            {
                Logger.Log($"Found profile for camera: {modelName}");
                return tokenMatch;
            }

            // No exact or token match, so the fallback profile is returned.
            return _settings?.DefaultProfile ?? CreateDefaultSettings().DefaultProfile;
        }

        private static string[] Tokenize(string name)
        {
            // Null or empty names give an empty token array, which the length check in
            // GetCameraProfile treats as no match.
            if (string.IsNullOrEmpty(name)) return new string[0];
            return name.Split(new[] { ' ', '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public UiConfiguration GetUiConfiguration()
        {
            return _settings?.UiConfiguration ?? new UiConfiguration { HideUnsupportedControls = true, ShowDisabledState = false };
        }

        /// <summary>
        /// Objects returned by earlier getter calls keep the old values. Only later calls see the
        /// newly loaded settings.
        /// </summary>
        public void ReloadConfiguration()
        {
            RaltaTor.Logger.Log("Reloading configuration...");
            LoadConfiguration();
        }
    }
}
