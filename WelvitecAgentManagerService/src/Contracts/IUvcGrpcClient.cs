/*
 * Reads a device's settings as one JSON string and writes settings from JSON, keyed by serial
 * number with an optional timeout.
 */
using Welvitec.AgentManager.Service.Models;

namespace Welvitec.AgentManager.Service.Contracts;

public interface IUvcGrpcClient
{
    public Task<string> GetAllSettingsJsonAsync(string serial, CancellationToken ct = default, TimeSpan? timeout = null);

    /// <summary>
    /// Returns a UvcSetSettingsResult rather than the raw gRPC response.
    /// </summary>
    public Task<UvcSetSettingsResult> SetSettingsAsync(
        string serial, string settingsJson, CancellationToken ct = default, TimeSpan? timeout = null);
}
