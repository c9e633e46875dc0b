using System;
using System.Collections.Generic;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Helpers;

/// <summary>
/// Validates NatsOptions configuration at startup.
/// </summary>
public class NatsOptionsValidator : IValidateOptions<NatsOptions>
{
    /// <summary>
    /// Validates NatsOptions to ensure all required settings are present and valid.
    /// </summary>
    /// <param name="name">The options name (default instance should be empty string).</param>
    /// <param name="options">The NatsOptions instance to validate.</param>
    /// <returns>Validation result indicating success or failure with detailed error messages.</returns>
    public ValidateOptionsResult Validate(string? name, NatsOptions? options)
    {
        // All failures are collected before returning, so one startup error reports every bad
        // setting at once.
        var failures = new List<string>();

        // options is already validated as non-null by the options framework,
        // but we check anyway for defensive coding
        if (options == null)
        {
            return ValidateOptionsResult.Fail("NatsOptions cannot be null.");
        }

        // Validate NatsInfoServerUrl
        if (string.IsNullOrWhiteSpace(options.NatsInfoServerUrl))
        {
            failures.Add("NatsInfoServerUrl is required and cannot be empty.");
        }
        else if (!IsValidNatsUrl(options.NatsInfoServerUrl))
        {
            // The URL format check runs only when a value is present, so each field gives at most
            // one message.
            failures.Add($"NatsInfoServerUrl '{options.NatsInfoServerUrl}' is not a valid NATS URL format (expected host:port).");
        }

        // Validate NatsRelayServerUrl
        if (string.IsNullOrWhiteSpace(options.NatsRelayServerUrl))
        {
            failures.Add("NatsRelayServerUrl is required and cannot be empty.");
        }
        else if (!IsValidNatsUrl(options.NatsRelayServerUrl))
        {
            failures.Add($"NatsRelayServerUrl '{options.NatsRelayServerUrl}' is not a valid NATS URL format (expected host:port).");
        }

        // Validate ConnectionRetryCount
        if (options.ConnectionRetryCount < 1)
        {
            failures.Add("ConnectionRetryCount must be at least 1.");
        }

        // Validate MetricsPublishIntervalSec
        if (options.MetricsPublishIntervalSec < 1)
        {
            failures.Add("MetricsPublishIntervalSec must be at least 1 second.");
        }

        // Validate DeviceInfoPublishIntervalSec
        if (options.DeviceInfoPublishIntervalSec < 1)
        {
            failures.Add("DeviceInfoPublishIntervalSec must be at least 1 second.");
        }

        return failures.Count > 0
            ? ValidateOptionsResult.Fail(failures)
            : ValidateOptionsResult.Success;
    }

    /// <summary>
    /// Validates that a URL matches the expected NATS URL format (host:port).
    /// </summary>
    /// <param name="url">The URL to validate.</param>
    /// <returns>True if the URL is in valid host:port format, false otherwise.</returns>
    private static bool IsValidNatsUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // NATS URLs should be in "host:port" format
        var parts = url.Split(':');
        if (parts.Length != 2)
        {
            return false;
        }

        // Host should not be empty
        if (string.IsNullOrWhiteSpace(parts[0]))
        {
            return false;
        }

        // Port should be a valid number between 1 and 65535
        if (!int.TryParse(parts[1], out int port) || port < 1 || port > 65535)
        {
            return false;
        }

        return true;
    }
}
