/*
 * Creates the handlers that agents use for device work. Discovery and registration handlers are
 * keyed by a device id string, launch, unregister and metrics handlers by an agent id, and reboot,
 * firmware, hierarchy and UploadEngLogs handlers by a DeviceContext. Handlers that work over NATS
 * take the INatsClientManager as an argument.
 */
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Providers;
using Microsoft.Extensions.Logging;
 
namespace Welvitec.AgentManager.Service.Contracts;
 
public interface IHandlerFactory
{
    public IDiscoveryHandler      CreateDiscoveryHandler(string deviceId);
    public IRebootHandler         CreateRebootHandler(DeviceContext deviceContext);
    public IFirmwareUpdateHandler CreateFirmwareUpdateHandler(DeviceContext deviceContext);
    public IUploadEngLogsHandler  CreateUploadEngLogsHandler(DeviceContext deviceContext);
    public ILaunchHandler         CreateLaunchHandler(string agentId);
    /// <summary>
    /// Unregister also needs RegistrationOptions besides the NATS client.
    /// </summary>
    public IUnregisterHandler     CreateUnregisterHandler(string agentId, RegistrationOptions registrationOptions, INatsClientManager natsClient);
    public IMetricsHandler        CreateMetricsHandler(INatsClientManager natsClient, string agentId);
    public IRegistrationHandler   CreateRegistrationHandler(string deviceId);
    public IDeviceHierarchyHandler CreateDeviceHierarchyHandler(DeviceContext deviceContext, INatsClientManager natsClient);
    /// <summary>
    /// Builds a MaintenanceHandlerBundle from handlerKeys. It also needs the device info provider,
    /// the NATS client and options, registration options, a logger factory and the gRPC client, and
    /// IAgentFactory passes the same keys, logger factory and client.
    /// </summary>
    public MaintenanceHandlerBundle CreateMaintenanceHandlersByKeys(DeviceContext       deviceContext,
                                                                   DeviceInfoDataProvider deviceInfoProvider,
                                                                   INatsClientManager     natsClient,
                                                                   NatsOptions            natsOptions,
                                                                   RegistrationOptions    registrationOptions,
                                                                   IReadOnlyList<string>  handlerKeys,
                                                                   ILoggerFactory         loggerFactory,
                                                                   IGrpcClient            grpcClient);
}
