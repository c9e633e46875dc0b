using System;
using System.Collections.Generic;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Helpers;

/// <summary>
/// Validates GrpcOptions configuration at startup.
/// </summary>
public class GrpcOptionsValidator : IValidateOptions<GrpcOptions>
{
    /// <summary>
    /// Validates GrpcOptions to ensure all required settings are present and valid.
    /// </summary>
    /// <param name="name">The options name (default instance should be empty string).</param>
    /// <param name="options">The GrpcOptions instance to validate.</param>
    /// <returns>Validation result indicating success or failure with detailed error messages.</returns>
    public ValidateOptionsResult Validate(string? name, GrpcOptions? options)
    {
        var failures = new List<string>();

        // options is already validated as non-null by the options framework,
        // but we check anyway for defensive coding
        if (options == null)
        {
            return ValidateOptionsResult.Fail("GrpcOptions cannot be null.");
        }

        // Validate GrpcUrl
        if (string.IsNullOrWhiteSpace(options.GrpcUrl))
        {
            failures.Add("GrpcUrl is required and cannot be empty.");
        }
        else if (!IsValidGrpcUrl(options.GrpcUrl))
        {
            failures.Add($"GrpcUrl '{options.GrpcUrl}' is not a valid gRPC URL format (expected host:port or http://host:port).");
        }

        // Validate DefaultTimeoutSeconds
        if (options.DefaultTimeoutSeconds < 1)
        {
            failures.Add("DefaultTimeoutSeconds must be at least 1 second.");
        }

        // Validate ProbeTimeoutSeconds
        if (options.ProbeTimeoutSeconds < 1)
        {
            failures.Add("ProbeTimeoutSeconds must be at least 1 second.");
        }

        // Validate MaxRetryAttempts
        if (options.MaxRetryAttempts < 1)
        {
            failures.Add("MaxRetryAttempts must be at least 1.");
        }

        // Validate BaseRetryDelayMs
        if (options.BaseRetryDelayMs < 0)
        {
            failures.Add("BaseRetryDelayMs must be non-negative.");
        }

        return failures.Count > 0
            ? ValidateOptionsResult.Fail(failures)
            : ValidateOptionsResult.Success;
    }

    /// <summary>
    /// Validates that a URL matches the expected gRPC URL format (host:port or http://host:port).
    /// </summary>
    /// <param name="url">The URL to validate.</param>
    /// <returns>True if the URL is in valid format, false otherwise.</returns>
    private static bool IsValidGrpcUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Check for http:// or https:// prefix
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // Validate it's a valid URI
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            // Port should be valid (0 means default port, which is invalid for our purpose)
            return !string.IsNullOrWhiteSpace(uri.Host) && uri.Port > 0;
        }

        // Validate host:port format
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
