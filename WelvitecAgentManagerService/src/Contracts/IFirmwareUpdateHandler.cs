namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Handler for firmware updates.
/// </summary>
public interface IFirmwareUpdateHandler
{
    /// <summary>
    /// Installs firmware from the specified archive.
    /// </summary>
    /// <param name="serialNumber">Target device serial number.</param>
    /// <param name="archivePath">Path of the firmware archive.</param>
    /// <param name="ct">Cancellation token.</param>
    public Task UpdateFirmwareAsync(string serialNumber, string archivePath, CancellationToken ct);
}
