namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Set of maintenance message handlers used by agent maintenance BWPs.
/// </summary>
public record MaintenanceHandlerBundle(
    IRebootHandler Reboot,
    IFirmwareUpdateHandler Firmware,
    IUploadEngLogsHandler UploadEngLogs,
    IDeviceInfoHandler DeviceInfo,
    IMetricsHandler Metrics,
    ILaunchHandler Launch,
    IUnregisterHandler Unregister,
    IDeviceHierarchyHandler? DeviceHierarchy = null
);
