/*
 * Holds a relay server configuration read from a JSON file whose path is fixed at construction.
 * The constructor loads it once, and Load can be called again later to re-read the file. Load and
 * the Current getter share one lock, so a reader sees either the previous value or the newly
 * assigned one. A missing file or any exception during reading or parsing is logged and leaves
 * Current null instead of throwing.
 */
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Welvitec.AgentManager.Service.Providers
{
    public class DeviceInfoDataProvider
    {
        private readonly ILogger<DeviceInfoDataProvider> _logger;
        private readonly string _configFilePath;
        private RelayServerConfiguration? _current;
        private readonly object _sync = new();

        public DeviceInfoDataProvider(
            ILogger<DeviceInfoDataProvider> logger,
            string configFilePath)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Only null and empty paths are rejected here; a whitespace path passes, and Load then
            // finds no such file.
            if (string.IsNullOrEmpty(configFilePath))
            {
                throw new ArgumentNullException(nameof(configFilePath), "Config file path cannot be null or empty.");
            }
            _configFilePath = configFilePath;

            Load();
        }

        public RelayServerConfiguration? Current
        {
            get { lock (_sync) return _current; }
        }

        public void Load()
        {
            lock (_sync)
            {
                try
                {
                    if (!File.Exists(_configFilePath))
                    {
                        _logger.LogWarning("Device info config file not found: {path}", _configFilePath);
                        // This also drops any earlier loaded value, so a file deleted between
                        // loads leaves Current null.
                        _current = null;
                        return;
                    }

                    var json = File.ReadAllText(_configFilePath);
                    // Deserialize can itself return null, for example for the JSON text null,
                    // which leaves Current null with only the success log.
                    _current = JsonSerializer.Deserialize<RelayServerConfiguration>(json);
                    _logger.LogInformation("Device info config loaded from {path}", _configFilePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load device info config from {path}", _configFilePath);
                    _current = null;
                }
            }
        }

    }
}
