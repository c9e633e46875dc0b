using System.Collections.Generic;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Helpers;

/// <summary>
/// Validates RegistrationOptions configuration at startup.
/// </summary>
public class RegistrationOptionsValidator : IValidateOptions<RegistrationOptions>
{
    /// <summary>
    /// Validates RegistrationOptions to ensure all required settings are present and valid.
    /// </summary>
    /// <param name="name">The options name (default instance should be empty string).</param>
    /// <param name="options">The RegistrationOptions instance to validate.</param>
    /// <returns>Validation result indicating success or failure with detailed error messages.</returns>
    public ValidateOptionsResult Validate(string? name, RegistrationOptions? options)
    {
        var failures = new List<string>();

        // options is already validated as non-null by the options framework,
        // but we check anyway for defensive coding
        if (options == null)
        {
            return ValidateOptionsResult.Fail("RegistrationOptions cannot be null.");
        }

        // Validate DataDirectory
        if (string.IsNullOrWhiteSpace(options.DataDirectory))
        {
            failures.Add("DataDirectory is required and cannot be empty.");
        }

        // Validate PeripheralsDirectory
        if (string.IsNullOrWhiteSpace(options.PeripheralsDirectory))
        {
            failures.Add("PeripheralsDirectory is required and cannot be empty.");
        }

        // Validate RequiredFiles
        if (options.RequiredFiles == null || options.RequiredFiles.Length == 0)
        {
            failures.Add("RequiredFiles must contain at least one file name.");
        }
        else
        {
            // One blank entry is enough to fail; the loop stops so the message is added only once.
            for (int i = 0; i < options.RequiredFiles.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(options.RequiredFiles[i]))
                {
                    failures.Add($"RequiredFiles cannot contain null or empty file names.");
                    break;
                }
            }
        }

        // Validate PollIntervalSeconds
        if (options.PollIntervalSeconds < 1)
        {
            failures.Add("PollIntervalSeconds must be at least 1 second.");
        }

        return failures.Count > 0
            ? ValidateOptionsResult.Fail(failures)
            : ValidateOptionsResult.Success;
    }
}
