/*
 * Builds the handler each device needs. Peripheral and compute variants are chosen by
 * DeviceContext.IsPeripheral, and some handlers are only allowed for one kind of device. Reboot,
 * firmware, engineering-log and launch handlers come from the DI container, so their lifetime
 * follows the container's registrations. Discovery, registration, metrics, hierarchy and
 * unregister handlers are built directly because they need per-call values such as a device id or
 * a NATS client. CreateMaintenanceHandlersByKeys turns a list of string keys into a bundle of
 * optional handlers and passes the device's organisation id to the handlers that publish status.
 */
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Providers;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Handlers;

/// <summary>
/// Factory implementation for creating device-class-specific handler instances.
/// Uses the service provider to resolve dependencies and create appropriate handler
/// implementations based on device type classification.
/// </summary>
public class HandlerFactory : IHandlerFactory
{
    /// <summary>
    /// The container is used both to resolve dependencies and as the source of whole handler
    /// instances.
    /// </summary>
    private readonly IServiceProvider _sp;
    private readonly ILogger<HandlerFactory> _logger;

    public HandlerFactory(
        IServiceProvider sp,
        ILogger<HandlerFactory> logger)
    {
        _sp = sp ?? throw new ArgumentNullException(nameof(sp));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Each call resolves its dependencies and builds a new DiscoveryHandler for the given device
    /// id. A missing registration makes GetRequiredService throw.
    /// </summary>
    public IDiscoveryHandler CreateDiscoveryHandler(string deviceId)
    {
        var log = _sp.GetRequiredService<ILogger<DiscoveryHandler>>();
        var deviceInfoProvider = _sp.GetRequiredService<DeviceInfoDataProvider>();
        var registrationOptions = _sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<RegistrationOptions>>();
        var compositionProvider = _sp.GetRequiredService<IDeviceCompositionProvider>();
        var grpcClient = _sp.GetRequiredService<IGrpcClient>();
        var natsOptions = _sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<NatsOptions>>();

        return new DiscoveryHandler(
            log,
            deviceInfoProvider,
            registrationOptions,
            grpcClient,
            natsOptions,
            deviceId,
            compositionProvider);
    }
    
    /// <summary>
    /// Peripherals get the peripheral reboot handler and everything else gets the compute one. The
    /// instance's lifetime depends on how each handler type is registered.
    /// </summary>
    public IRebootHandler CreateRebootHandler(DeviceContext deviceContext)
    {
        if (deviceContext == null) throw new ArgumentNullException(nameof(deviceContext));
        
        if (deviceContext.IsPeripheral)
        {
            _logger.LogDebug("Creating PeripheralRebootHandler for device {Serial} (Type: {Type})", 
                deviceContext.SerialNumber, deviceContext.DeviceType);
            return _sp.GetRequiredService<PeripheralRebootHandler>();
        }
        else
        {
            _logger.LogDebug("Creating ComputeRebootHandler for device {Serial} (Type: {Type})", 
                deviceContext.SerialNumber, deviceContext.DeviceType);
            return _sp.GetRequiredService<ComputeRebootHandler>();
        }
    }

    /// <summary>
    /// A peripheral gets the gRPC-driven FirmwareUpdateHandler, and any other device gets the
    /// compute handler.
    /// </summary>
    public IFirmwareUpdateHandler CreateFirmwareUpdateHandler(DeviceContext deviceContext)
    {
        if (deviceContext == null) throw new ArgumentNullException(nameof(deviceContext));

        if (deviceContext.IsPeripheral)
        {
            _logger.LogDebug(
                "Creating FirmwareUpdateHandler (peripheral/gRPC) for device {Serial} (Type: {Type})",
                deviceContext.SerialNumber, deviceContext.DeviceType);
            return _sp.GetRequiredService<FirmwareUpdateHandler>();
        }

        _logger.LogDebug(
            "Creating ComputeFirmwareUpdateHandler (HTTP download + staging) for device {Serial} (Type: {Type})",
            deviceContext.SerialNumber, deviceContext.DeviceType);
        return _sp.GetRequiredService<ComputeFirmwareUpdateHandler>();
    }

    /// <summary>
    /// Only compute devices are allowed, and a peripheral throws. CreateMaintenanceHandlersByKeys
    /// checks this first, so it skips the key instead of throwing.
    /// </summary>
    public IUploadEngLogsHandler CreateUploadEngLogsHandler(DeviceContext deviceContext)
    {
        if (deviceContext == null) throw new ArgumentNullException(nameof(deviceContext));

        if (deviceContext.IsPeripheral)
        {
            throw new InvalidOperationException(
                $"UploadEngLogsHandler is only valid for compute devices. Device {deviceContext.SerialNumber} is peripheral.");
        }

        _logger.LogDebug("Creating ComputeUploadEngLogsHandler for device {Serial} (Type: {Type})",
            deviceContext.SerialNumber, deviceContext.DeviceType);
        return _sp.GetRequiredService<ComputeUploadEngLogsHandler>();
    }

    /// <summary>
    /// A handler built here keeps the default empty OrgId. The bundle path builds its
    /// MetricsHandler directly so that it can set OrgId.
    /// </summary>
    public IMetricsHandler CreateMetricsHandler(INatsClientManager natsClient, string agentId)
    {
        var log = _sp.GetRequiredService<ILogger<MetricsHandler>>();
        return new MetricsHandler(log, natsClient, agentId);
    }

    /// <summary>
    /// This is the reverse of the engineering-log rule: only peripherals are allowed, and a NATS
    /// client is required.
    /// </summary>
    public IDeviceHierarchyHandler CreateDeviceHierarchyHandler(DeviceContext deviceContext, INatsClientManager natsClient)
    {
        if (deviceContext == null) throw new ArgumentNullException(nameof(deviceContext));
        if (natsClient == null) throw new ArgumentNullException(nameof(natsClient));

        if (!deviceContext.IsPeripheral)
        {
            throw new InvalidOperationException(
                $"DeviceHierarchyHandler is only valid for peripheral devices. Device {deviceContext.SerialNumber} is not a peripheral.");
        }

        var log = _sp.GetRequiredService<ILogger<DeviceHierarchyHandler>>();
        var registrationOptions = _sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<RegistrationOptions>>();

        _logger.LogDebug("Creating DeviceHierarchyHandler for peripheral {Serial} (Type: {Type})",
            deviceContext.SerialNumber, deviceContext.DeviceType);
            
        return new DeviceHierarchyHandler(log, natsClient, deviceContext, registrationOptions);
    }

    /// <summary>
    /// Resolves the container's ILaunchHandler registration, and the agent id is not passed to it.
    /// </summary>
    public ILaunchHandler CreateLaunchHandler(string agentId)
    {
        return _sp.GetRequiredService<ILaunchHandler>();
    }

    /// <summary>
    /// The registration options come from the caller rather than the container, and the service
    /// provider itself is handed to the handler.
    /// </summary>
    public IUnregisterHandler CreateUnregisterHandler(string agentId, RegistrationOptions registrationOptions, INatsClientManager natsClient)
    {
        return new UnregisterHandler(
            _sp.GetRequiredService<ILogger<UnregisterHandler>>(),
            registrationOptions,
            _sp,
            natsClient,
            agentId);
    }
    
    /// <summary>
    /// Each call builds a new RegistrationHandler for the device id, with dependencies resolved
    /// from the container.
    /// </summary>
    public IRegistrationHandler CreateRegistrationHandler(string deviceId)
    {
        var log = _sp.GetRequiredService<ILogger<RegistrationHandler>>();
        var registrationOptions = _sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<RegistrationOptions>>();
        var grpcClient = _sp.GetRequiredService<IGrpcClient>();

        return new RegistrationHandler(
            log,
            registrationOptions,
            grpcClient,
            deviceId);
    }
    
    /// <summary>
    /// Each key may turn on one handler slot. If two keys map to the same slot, for example
    /// "REBOOT" and "camera_reboot", the handler from the later key replaces the earlier one.
    /// Unknown keys are logged and ignored, and a handler that is not allowed for the device type
    /// is skipped rather than thrown.
    /// </summary>
    public MaintenanceHandlerBundle CreateMaintenanceHandlersByKeys(
        DeviceContext deviceContext,
        DeviceInfoDataProvider deviceInfoProvider,
        INatsClientManager natsClient,
        NatsOptions natsOptions,
        RegistrationOptions registrationOptions,
        IReadOnlyList<string> handlerKeys,
        ILoggerFactory loggerFactory,
        IGrpcClient grpcClient)
    {
        // Each slot stays null unless a matching key arrives, and that null is passed on in the
        // bundle.
        IRebootHandler? reboot = null;
        IFirmwareUpdateHandler? firmware = null;
        IUploadEngLogsHandler? uploadEngLogs = null;
        IDeviceInfoHandler? deviceInfo = null;
        IMetricsHandler? metrics = null;
        ILaunchHandler? launch = null;
        IUnregisterHandler? unregister = null;
        IDeviceHierarchyHandler? deviceHierarchy = null;

        // The device's organisation for the status headers: line 2 of the bwpids.txt its
        // registration wrote ("" while it has none).
        var bwpids = Path.Combine(registrationOptions.GetDeviceDataDirectory(deviceContext.SerialNumber, deviceContext.IsPeripheral), RegistrationFileNames.BwpIds);
        // Lines are trimmed and blank ones dropped before Skip(1), so a file reading " d1 ", "", "
        // org7 " yields "org7". A missing file, or one with fewer than two non-blank lines, yields
        // "".
        var orgId = (File.Exists(bwpids) ? RegistrationFileHelper.ReadLinesWithRetry(bwpids, _logger, deviceContext.SerialNumber) : null)
            ?.Select(l => l.Trim()).Where(l => l.Length > 0).Skip(1).FirstOrDefault() ?? "";

        foreach (var key in handlerKeys)
        {
            // Matching is case-insensitive, so "reboot" and "Reboot" both select the reboot
            // handler. A null key throws here.
            switch (key.ToUpperInvariant())
            {
                case "REBOOT":
                case "CAMERA_REBOOT":
                case "AUDIO_REBOOT":
                    reboot = CreateRebootHandler(deviceContext);
                    break;

                case "FIRMWARE":
                case "CAMERA_FIRMWARE":
                case "AUDIO_FIRMWARE":
                    firmware = CreateFirmwareUpdateHandler(deviceContext);
                    break;

                case "UPLOAD_ENG_LOGS":
                case "UPLOAD_ENGLOGS":
                case "ENGLOGS":
                    // This device-type check avoids the InvalidOperationException that
                    // CreateUploadEngLogsHandler throws for peripherals.
                    if (!deviceContext.IsPeripheral)
                    {
                        uploadEngLogs = CreateUploadEngLogsHandler(deviceContext);
                    }
                    else
                    {
                        _logger.LogDebug("Skipping ENGLOGS handler for peripheral device {DeviceId}",
                            deviceContext.GetEffectiveId());
                    }
                    break;

                case "DEVICEINFO":
                    // The definition service is resolved only when this key is present. The
                    // peripheral variant reads through the gRPC client, and the compute variant
                    // reads through the device info provider.
                    var definitionService = _sp.GetRequiredService<IDeviceDefinitionService>();
                    if (deviceContext.IsPeripheral)
                    {
                        deviceInfo = new PeripheralDeviceInfoHandler(
                            loggerFactory.CreateLogger<PeripheralDeviceInfoHandler>(),
                            grpcClient,
                            natsClient,
                            deviceContext,
                            definitionService) { OrgId = orgId };
                    }
                    else
                    {
                        deviceInfo = new ComputeDeviceInfoHandler(
                            loggerFactory.CreateLogger<ComputeDeviceInfoHandler>(),
                            deviceInfoProvider,
                            natsClient,
                            deviceContext.GetEffectiveId(),
                            definitionService) { OrgId = orgId };
                    }
                    break;

                case "METRICS":
                    // Built directly rather than through CreateMetricsHandler so that the
                    // organisation id read above can be attached.
                    metrics = new MetricsHandler(_sp.GetRequiredService<ILogger<MetricsHandler>>(), natsClient, deviceContext.GetEffectiveId()) { OrgId = orgId };
                    break;

                case "LAUNCH":
                    launch = CreateLaunchHandler(deviceContext.GetEffectiveId());
                    break;

                case "UNREGISTER":
                    // The device's effective id is used as the agent id.
                    unregister = CreateUnregisterHandler(deviceContext.GetEffectiveId(), registrationOptions, natsClient);
                    break;
                    
                case "DEVICEHIERARCHY":
                case "DEVICE_HIERARCHY":
                    // Mirrors the check in CreateDeviceHierarchyHandler, so a compute device is
                    // logged and skipped instead of throwing.
                    if (deviceContext.IsPeripheral)
                    {
                        deviceHierarchy = CreateDeviceHierarchyHandler(deviceContext, natsClient);
                    }
                    else
                    {
                        _logger.LogDebug("Skipping DEVICEHIERARCHY handler for non-peripheral device {DeviceId}",
                            deviceContext.GetEffectiveId());
                    }
                    break;

                default:
                    _logger.LogDebug("Unknown maintenance handler key '{Key}' for device {DeviceId}",
                        key, deviceContext.GetEffectiveId());
                    break;
            }
        }

        // Slots whose keys were absent or skipped are passed as null.
        return new MaintenanceHandlerBundle(
            reboot,
            firmware,
            uploadEngLogs,
            deviceInfo,
            metrics,
            launch,
            unregister,
            deviceHierarchy);
    }
}
