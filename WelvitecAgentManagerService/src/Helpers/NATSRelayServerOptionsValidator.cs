using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Helpers
{
    /// <summary>
    /// Centralized validator for NATSRelayServerOptions enforcing allowed executable paths
    /// and numeric configuration bounds.
    ///
    /// SECURITY: This validator ensures that only executables located in trusted directories
    /// (ProgramData or Program Files) are allowed to be executed by the NATS Relay service.
    /// This prevents arbitrary command execution from untrusted paths.
    /// </summary>
    public class NATSRelayServerOptionsValidator : IValidateOptions<NATSRelayServerOptions>
    {
        private const int MinRestartDelaySeconds = 1;
        private const int MaxRestartDelaySeconds = 300; // 5 minutes max

        /// <summary>
        /// Every failure is collected before returning, so one result lists both a bad path and an
        /// out-of-range delay.
        /// </summary>
        public ValidateOptionsResult Validate(string? name, NATSRelayServerOptions options)
        {
            var failures = new List<string>();

            // SECURITY: Validate executable path is in allowed directories
            if (string.IsNullOrWhiteSpace(options.ExePath))
            {
                failures.Add("ExePath is required.");
            }
            else if (!OptionsHelper.IsAllowedExecutablePath(options.ExePath))
            {
                failures.Add($"ExePath '{options.ExePath}' is not allowed. " +
                    $"Executables must be located in ProgramData or Program Files directories " +
                    $"and must be in the allowed executables whitelist (e.g., workplace_nats_relay-windows.exe).");
            }

            // Validate restart delay bounds
            if (options.RestartDelaySeconds < MinRestartDelaySeconds || 
                options.RestartDelaySeconds > MaxRestartDelaySeconds)
            {
                failures.Add($"RestartDelaySeconds must be between {MinRestartDelaySeconds} and {MaxRestartDelaySeconds}. " +
                    $"Current value: {options.RestartDelaySeconds}");
            }

            if (failures.Count > 0)
            {
                return ValidateOptionsResult.Fail(failures);
            }

            return ValidateOptionsResult.Success;
        }
    }
}
