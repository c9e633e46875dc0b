using Welvitec.AgentManager.Service.Engine.Interfaces;
using Welvitec.AgentManager.Service.Helpers;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Welvitec.AgentManager.Service.Engine.Services;

/// <summary>
/// Service for managing engine and route identifiers (UUIDs) with persistence.
/// Ensures identifiers remain stable across restarts by storing them at a fixed application data path.
/// </summary>
public class EngineIdentifierService : IEngineIdentifierService
{
    private sealed class EngineIdentifiers
    {
        public required string EngineId { get; set; }
        public required string RouteId { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    private readonly ILogger<EngineIdentifierService> _logger;
    private const string IdentifiersFileName = "engine_identifiers.json";
    // Ids that could not be written, by file path, so later calls in this run get the same pair.
    private readonly ConcurrentDictionary<string, EngineIdentifiers> _unsaved = new();


    /// <summary>
    /// Initializes a new instance of the <see cref="EngineIdentifierService"/> class.
    /// </summary>
    /// <param name="logger">Logger instance for diagnostic output.</param>
    /// <exception cref="ArgumentNullException">Thrown when logger is null.</exception>
    public EngineIdentifierService(ILogger<EngineIdentifierService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public string GetOrCreateEngineId(string serialNumber, bool isPeripheral)
    {
        return LoadOrCreateIdentifiers(serialNumber, isPeripheral).EngineId;
    }

    /// <inheritdoc />
    public string GetOrCreateRouteId(string serialNumber, bool isPeripheral)
    {
        return LoadOrCreateIdentifiers(serialNumber, isPeripheral).RouteId;
    }

    /// <summary>
    /// Loads existing identifiers from disk or creates new ones.
    /// </summary>
    private EngineIdentifiers LoadOrCreateIdentifiers(string serialNumber, bool isPeripheral)
    {
        // Peripherals keep one file per serial number; the compute device uses a single directory
        // that does not depend on the serial.
        var directory = isPeripheral
            ? OptionsHelper.GetPeripheralPersistenceDirectory(serialNumber)
            : OptionsHelper.GetComputePersistenceDirectory();
        var filePath = Path.Combine(directory, IdentifiersFileName);
        if (_unsaved.TryGetValue(filePath, out var kept))
        {
            return kept;
        }

        // Unreadable or malformed files fall through to regeneration, so both ids change together
        // and any stored ids are lost.
        try
        {
            // Try to load existing identifiers
            if (File.Exists(filePath))
            {
                var json = File.ReadAllText(filePath);
                var identifiers = JsonSerializer.Deserialize<EngineIdentifiers>(json);

                // Both ids must parse as GUIDs; if one is bad, both are replaced so the pair stays
                // consistent.
                if (identifiers is not null &&
                    IsValidUuid(identifiers.EngineId) &&
                    IsValidUuid(identifiers.RouteId))
                {
                    _logger.LogDebug(
                        "Loaded persisted identifiers for {Serial}: EngineId={EngineId}, RouteID={RouteId}",
                        serialNumber, identifiers.EngineId, identifiers.RouteId);
                    return identifiers;
                }

                _logger.LogWarning("Invalid engine identifiers file for {Serial}, regenerating", serialNumber);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading engine identifiers for {Serial}, regenerating", serialNumber);
        }

        // Create new identifiers
        var newIdentifiers = new EngineIdentifiers
        {
            EngineId = Guid.NewGuid().ToString("D"),
            RouteId = Guid.NewGuid().ToString("D"),
            CreatedAt = DateTime.UtcNow
        };

        // Persist to disk
        try
        {
            // Creates the directory first, since WriteAllText does not create missing folders.
            Directory.CreateDirectory(directory);
            var json = JsonSerializer.Serialize(newIdentifiers, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);

            _logger.LogInformation(
                "Created and persisted new engine identifiers for {Serial}: EngineId={EngineId}, RouteId={RouteId}",
                serialNumber, newIdentifiers.EngineId, newIdentifiers.RouteId);
        }
        catch (Exception ex)
        {
            // If the write fails, the pair is kept in memory, so the engine and route ids stay
            // the same for every component of the device in this run.
            _logger.LogError(ex, "Failed to persist engine identifiers for {Serial}", serialNumber);
            _unsaved[filePath] = newIdentifiers;
            // Continue anyway - identifiers will be regenerated on restart if not persisted
        }

        return newIdentifiers;
    }

    /// <summary>
    /// Guid.TryParse accepts several formats, so a stored id may not be in the "D" format used when
    /// new ids are written.
    /// </summary>
    private static bool IsValidUuid(string value) => !string.IsNullOrWhiteSpace(value) && Guid.TryParse(value, out _);
}
