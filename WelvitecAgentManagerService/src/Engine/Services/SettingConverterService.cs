/*
 * Translates between numeric option codes and their string names using two parallel lists from
 * configuration, where the string at index i pairs with the code at index i, and checks uint
 * values against an inclusive range. Each method logs and returns null or false instead of
 * throwing when input cannot be mapped.
 */
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Engine.Services;

/// <summary>
/// Service for converting between protocol-level uint values and user-facing string representations.
/// Uses bidirectional metadata from configuration.
/// </summary>
public sealed class SettingConverterService
    : ISettingConverterService
{
    private readonly ILogger<SettingConverterService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingConverterService"/> class.
    /// </summary>
    /// <param name="logger">Logger instance for diagnostic output.</param>
    public SettingConverterService(ILogger<SettingConverterService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public string? MapUIntToString(string settingName, uint uIntValue, IReadOnlyList<string>? availableOptions, IReadOnlyList<uint>? availableOptionsGrpc)
    {
        // Both lists must be present, non-empty and of equal length; otherwise no mapping is
        // attempted.
        if (availableOptions == null || availableOptions.Count == 0 || availableOptionsGrpc == null || availableOptions.Count != availableOptionsGrpc.Count)
        {
            _logger.LogWarning(
                "No available options configured for setting '{SettingName}'. Cannot map integer {Value} to string.",
                settingName,
                uIntValue);
            return null;
        }

        // Array index is the source of truth - it matches device firmware enum ordering
        for (int i = 0; i < availableOptionsGrpc.Count; i++)
        {
            // The first index whose code equals the value wins, so options ["Low","High"] with
            // codes [10,20] map 20 to "High"; a code with no match falls through to null without a
            // warning.
            if (availableOptionsGrpc[i] == uIntValue)
            {
                var mappedValue = availableOptions[i];
                _logger.LogDebug(
                    "Mapped {SettingName}: {UintValue} → '{StringValue}'",
                    settingName,
                    uIntValue,
                    mappedValue);
                return mappedValue;
            }
        }

        return null;
    }

    /// <inheritdoc />
    public uint? MapStringToUInt(string settingName, string stringValue, IReadOnlyList<string>? availableOptions, IReadOnlyList<uint>? availableOptionsGrpc)
    {
        if (string.IsNullOrWhiteSpace(stringValue))
        {
            _logger.LogWarning("Empty string value provided for setting '{SettingName}'", settingName);
            return null;
        }

        // Unlike MapUIntToString, empty lists are allowed here and simply end in the not-found
        // warning.
        if (availableOptions == null || availableOptionsGrpc == null || availableOptions.Count != availableOptionsGrpc.Count)
        {
            _logger.LogWarning(
                "No available options configured for setting '{SettingName}'. Cannot map string '{Value}' to integer.",
                settingName,
                stringValue);
            return null;
        }

        // Search available options for matching string
        for (int i = 0; i < availableOptions.Count; i++)
        {
            // The comparison ignores case, so "high" finds "High" and returns the code at the same
            // index, 20 in the example above; the number logged is the index i.
            if (string.Equals(availableOptions[i], stringValue, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogDebug(
                    "Mapped {SettingName}: '{StringValue}' → {IntValue}",
                    settingName,
                    stringValue,
                    i);
                return availableOptionsGrpc?[i] ?? 0;
            }
        }

        // String not found in available options
        _logger.LogWarning(
            "String value '{Value}' not found in available options for setting '{SettingName}'. Valid options: {Options}",
            stringValue,
            settingName,
            string.Join(", ", availableOptions));

        return null;
    }

    /// <inheritdoc />
    public bool ValidateUInt32(string settingName, uint value, uint min, uint max)
    {
        // Both bounds are inclusive: with min 1 and max 10, the value 10 passes and 11 fails.
        if (value < min || value > max)
        {
            _logger.LogWarning(
                "Value {Value} out of range [{Min}-{Max}] for setting '{SettingName}'",
                value,
                min,
                max,
                settingName);
            return false;
        }

        return true;
    }
}
