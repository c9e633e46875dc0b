/*
 * Supplies the compute device's identity, revision, architecture, type and command list through
 * the overrides that BaseDeviceInfoHandler calls. Identity fields are read from the provider's
 * Current value on each call, not cached in this class. The device ID reported is the effective ID
 * passed to the constructor, not a value from the settings file.
 */
using System.Runtime.InteropServices;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Welvitec.AgentManager.Service.Providers;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Handlers;

/// <summary>
/// Device info handler for the compute device; identity and version come from the relay settings
/// file held by DeviceInfoDataProvider.
/// </summary>
public class ComputeDeviceInfoHandler : BaseDeviceInfoHandler
{
    private readonly DeviceInfoDataProvider _deviceInfoProvider;
    private readonly string _effectiveId;
    private readonly IDeviceDefinitionService _deviceDefinitionService;

    public ComputeDeviceInfoHandler(
        ILogger<ComputeDeviceInfoHandler> logger,
        DeviceInfoDataProvider deviceInfoProvider,
        INatsClientManager natsClient,
        string effectiveId,
        IDeviceDefinitionService deviceDefinitionService)
        : base(logger, natsClient)
    {
        _deviceInfoProvider = deviceInfoProvider ?? throw new ArgumentNullException(nameof(deviceInfoProvider));
        // Null dependencies are rejected at construction, so the overrides below can use these
        // fields without checks.
        _effectiveId = effectiveId ?? throw new ArgumentNullException(nameof(effectiveId));
        _deviceDefinitionService = deviceDefinitionService ?? throw new ArgumentNullException(nameof(deviceDefinitionService));
    }

    /// <summary>
    /// Null (skip this cycle) while the settings file is missing or unreadable.
    /// </summary>
    protected override Task<DeviceData?> GetDeviceDataAsync(CancellationToken ct)
    {
        // Either a null provider snapshot or a null DeviceInfo inside it gives a null result.
        var info = _deviceInfoProvider.Current?.DeviceInfo;
        return Task.FromResult(info == null
            ? null
            : new DeviceData(_effectiveId, info.ProductFamily, info.ModelName, info.FirmwareVersion, info.SerialNumber));
    }

    /// <summary>
    /// With no settings yet, an empty model name is passed; whatever the definition service returns
    /// for it is used, and a null answer becomes N/A.
    /// </summary>
    protected override string GetProductRevision()
        => _deviceDefinitionService.GetProductRevision(_deviceInfoProvider.Current?.DeviceInfo.ModelName ?? "") ?? "N/A";

    /// <summary>
    /// Any OS architecture other than Arm64, including 32-bit x86 or Arm, is reported as x86_64.
    /// </summary>
    protected override string GetDeviceArchitecture()
        => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x86_64";

    protected override string GetDeviceType() => "Compute";

    protected override void AddSupportedCommands(Biampworkplace.Device.Common.V1.DeviceInfo deviceInfo)
    {
        // The commands MaintenanceAndMonitoringAgent subscribes to for a compute device.
        deviceInfo.SupportedCommands.Add("common.reboot");
        // These strings must match the subjects the agent handles; a command listed here without a
        // subscription would be advertised but not acted on.
        deviceInfo.SupportedCommands.Add("common.update_fw");
        deviceInfo.SupportedCommands.Add("common.unregister");
        deviceInfo.SupportedCommands.Add("englogs.upload_eng_logs");
    }
}
