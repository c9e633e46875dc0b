/*
 * Enables, disables and reads BYOM state, and checks BIOS password protection. The state read
 * returns a nullable bool.
 */
namespace Welvitec.AgentManager.Service.Contracts;

public interface IBYOMService
{
    public Task<bool> EnableBYOMAsync(CancellationToken ct = default);

    public Task<bool> DisableBYOMAsync(CancellationToken ct = default);

    public Task<bool> IsBiosPasswordProtectedAsync();

    public Task<bool?> GetBYOMStateAsync(CancellationToken ct = default);
}
