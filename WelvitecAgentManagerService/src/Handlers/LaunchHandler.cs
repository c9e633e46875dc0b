using Welvitec.AgentManager.Service.Contracts;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Handlers;

/// <summary>
/// Default launch handler for device management.
/// Logs that the default launch logic was executed.
/// </summary>
public class LaunchHandler : ILaunchHandler
{
    private readonly ILogger<LaunchHandler> _logger;

    /// <summary>
    /// The logger is not null-checked, unlike the other handlers.
    /// </summary>
    public LaunchHandler(ILogger<LaunchHandler> logger)
    {
        _logger = logger;
    }

    public Task LaunchAsync(CancellationToken ct)
    {
        _logger.LogInformation("Default launch logic executed.");
        return Task.CompletedTask;
    }
}
