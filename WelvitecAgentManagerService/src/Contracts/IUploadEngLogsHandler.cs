/*
 * Runs UploadEngLogs against the given URL and returns a bool result.
 */
namespace Welvitec.AgentManager.Service.Contracts;

public interface IUploadEngLogsHandler
{
    public Task<bool> UploadEngLogsAsync(string uploadUrl, CancellationToken ct);
}
