using System;
using System.Collections.Generic;
using System.Linq;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Welvitec.AgentManager.Service.Contracts;

namespace Welvitec.AgentManager.Service.Providers
{
    /// <summary>
    /// Provides device composition resolution by converting raw device types
    /// to normalized family names and surfacing configured agent collections.
    /// </summary>
    public sealed class DeviceCompositionProvider : IDeviceCompositionProvider
    {
        /// <summary>
        /// Options are read once through IOptions.Value, so configuration changes after
        /// construction are never seen by this provider.
        /// </summary>
        private readonly ILogger<DeviceCompositionProvider> _logger;
        private readonly DeviceCompositionOptions _options;

        public DeviceCompositionProvider(
            ILogger<DeviceCompositionProvider> logger,
            IOptions<DeviceCompositionOptions> options)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Resolves a raw device type to its normalized family identifier.
        /// </summary>
        public string ResolveDeviceFamily(string rawDeviceType)
        {
            // Null, empty and whitespace-only input all skip normalisation and return the fallback
            // family as configured, without upper-casing it.
            if (string.IsNullOrWhiteSpace(rawDeviceType))
            {
                _logger.LogWarning("Empty device type provided, using fallback family: {Fallback}", _options.DefaultFallbackFamily);
                return _options.DefaultFallbackFamily;
            }

            var normalized = Normalize(rawDeviceType);

            // Check model-specific configuration first (highest priority)
            if (_options.Models.TryGetValue(normalized, out var modelConfig) &&
                !string.IsNullOrWhiteSpace(modelConfig.Family))
            {
                _logger.LogDebug("Device type {RawType} mapped to family {Family} via Models configuration", rawDeviceType, modelConfig.Family);
                // Only this path upper-cases the family; the heuristic path returns Classify's
                // value, which is already upper-case because the input was normalised.
                return modelConfig.Family.ToUpperInvariant();
            }

            // Fall back to heuristic-based classification
            var (family, _) = Classify(normalized);
            // A heuristic family counts only if it is also a key in Families, so "VIDI" or "PARLE"
            // with no Families entry still falls back.
            if (_options.Families.ContainsKey(family))
            {
                _logger.LogDebug("Device type {RawType} classified as family {Family} via heuristics", rawDeviceType, family);
                return family;
            }

            // Ultimate fallback
            _logger.LogWarning("Device type {RawType} not recognized (normalized: {Normalized}, classified: {Classified}). Using fallback family: {Fallback}", 
                                rawDeviceType, normalized, family, _options.DefaultFallbackFamily);
            // The fallback family is not checked against Families, so GetAgentDescriptors can get
            // a family with no configuration.
            return _options.DefaultFallbackFamily;
        }

        /// <summary>
        /// Returns descriptors and whether registration events should include
        /// this device type's family.
        /// </summary>
        public (IReadOnlyList<AgentDescriptor> Agents, bool IncludeRegistration) GetAgentDescriptors(string rawDeviceType)
        {
            var family = ResolveDeviceFamily(rawDeviceType);
            // Normalized again here because the Models lookup below uses the normalised key, not
            // the family; a null type, which ResolveDeviceFamily accepts, normalises to "".
            var normalized = Normalize(rawDeviceType ?? string.Empty);

            if (!_options.Families.TryGetValue(family, out var cfg))
            {
                _logger.LogWarning("Family {family} not defined for raw type {raw}. Returning empty list.", family, rawDeviceType);
                // An unknown family yields no agents, and registration stays included (true).
                return (Array.Empty<AgentDescriptor>(), true);
            }

            // Start with family-level configuration
            var descriptors = cfg.Agents
                                 .Select(a => new AgentDescriptor
                                 {
                                     Type = a.Type,
                                     Handlers = new List<string>(a.Handlers)
                                 })
                                 .ToDictionary(a => a.Type, a => a, StringComparer.OrdinalIgnoreCase);

            // When the family leaves IncludeRegistration unset, registration defaults to included.
            var includeRegistration = cfg.IncludeRegistration ?? true;

            // Apply model-specific overrides if they exist
            if (_options.Models.TryGetValue(normalized, out var modelConfig))
            {
                // Model-specific agents completely override family agents
                if (modelConfig.Agents != null)
                {
                    // Clearing before copying means that a model with an empty Agents list ends up
                    // with no agents at all.
                    descriptors.Clear(); // Override family agents with model-specific ones
                    foreach (var agent in modelConfig.Agents)
                    {
                        // Keys ignore case, so a later model agent whose Type differs from an
                        // earlier one only in case replaces it.
                        descriptors[agent.Type] = new AgentDescriptor
                        {
                            Type = agent.Type,
                            Handlers = new List<string>(agent.Handlers)
                        };
                    }
                }

                // Model-specific registration setting overrides family setting
                if (modelConfig.IncludeRegistration.HasValue)
                {
                    includeRegistration = modelConfig.IncludeRegistration.Value;
                }
            }

            _logger.LogDebug("Device type {RawType} resolved to family={Family}, agents={Count}, includeRegistration={Include}",
                rawDeviceType, family, descriptors.Count, includeRegistration);

            // Dictionary value order is not guaranteed to follow the configured order, so callers
            // should not rely on agent order.
            return (descriptors.Values.ToList(), includeRegistration);
        }

        // ----------------------------------------------------------------
        // Private helpers
        // ----------------------------------------------------------------

        private static (string Family, string Normalized) Classify(string raw)
        {
            // The callers shown always pass text that has already been normalised, so this guard
            // and the Normalize below have no effect on it.
            if (string.IsNullOrWhiteSpace(raw))
                return ("UNKNOWN", "UNKNOWN");

            var n = Normalize(raw);

            // Heuristic classification based on common patterns
            if (n.StartsWith("VIDI") || n.Contains("CAMERA") || n.StartsWith("VBC"))
                return ("VIDI", n);

            // "BAR" is a substring match, so any normalised type that contains it anywhere is
            // classed as PARLE.
            if (n.StartsWith("PARLE") || n.Contains("BAR"))
                return ("PARLE", n);

            // All four host spellings map to the single family "COMPUTE"; the second value is not
            // used by ResolveDeviceFamily.
            if (n is "COMPUTE" or "HOST" or "HOST_COMPUTE" or "COMPUTE_HOST")
                return ("COMPUTE", "COMPUTE_HOST");

            // Return normalized value as family if no pattern matches
            return (n, n);
        }

        /// <summary>
        /// Trims, turns spaces and hyphens into underscores, and upper-cases, e.g. " vidi-bar 50 "
        /// becomes "VIDI_BAR_50".
        /// </summary>
        private static string Normalize(string raw) =>
            raw.Trim().Replace(' ', '_').Replace('-', '_').ToUpperInvariant();
    }
}
