/*
 * Builds the four kinds of device agent (discovery, registration, maintenance-and-monitoring,
 * settings-and-control) for a given DeviceContext. Each Create method validates its inputs and
 * resolves the agent's collaborators from the service provider at call time. Where the agent takes
 * one, it adds a handler from the handler factory. It passes the one NatsConnectionManager
 * resolved in the constructor to every agent it builds. Nothing is awaited, so each method
 * finishes synchronously and wraps the new agent in a completed Task, and the cancellation tokens
 * are accepted but never read. The factory keeps no per-device state, so the Create methods can be
 * called in any order.
 */
using Welvitec.AgentManager.Service.Agents;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Welvitec.AgentManager.Service.Services;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Providers;
using Welvitec.AgentManager.Service.Handlers;
using Welvitec.AgentManager.Service.Engine.Interfaces;

namespace Welvitec.AgentManager.Service.Factories
{
    /// <summary>
    /// Factory for creating agent instances and their NATS clients
    /// </summary>
    public class AgentFactory : IAgentFactory
    {
        /// <summary>
        /// Used to look up most agent dependencies inside each Create method instead of injecting
        /// them into the factory, so a missing registration shows up only when that kind of agent
        /// is first created.
        /// </summary>
        private readonly IServiceProvider _sp;
        private readonly IHandlerFactory _handlerFactory;
        private readonly IDeviceCompositionProvider _compositionProvider;
        /// <summary>
        /// Every agent created by this factory receives this same NatsConnectionManager instance.
        /// </summary>
        private readonly NatsConnectionManager _connectionManager;
        private readonly ILogger<AgentFactory> _logger;

        public AgentFactory(
            IServiceProvider sp,
            IHandlerFactory handlerFactory,
            IDeviceCompositionProvider compositionProvider,
            ILogger<AgentFactory> logger)
        {
            _sp = sp ?? throw new ArgumentNullException(nameof(sp));
            _handlerFactory = handlerFactory ?? throw new ArgumentNullException(nameof(handlerFactory));
            _compositionProvider = compositionProvider ?? throw new ArgumentNullException(nameof(compositionProvider));
            // Runs after the null check on sp, so a missing provider raises ArgumentNullException
            // first; if NatsConnectionManager is not registered, GetRequiredService throws
            // InvalidOperationException and the factory cannot be constructed.
            _connectionManager = sp.GetRequiredService<NatsConnectionManager>();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Needs only the device context; the discovery handler is created for the serial number,
        /// which unlike DeviceId is always read here without a null fallback.
        /// </summary>
        public Task<IDiscoveryAgent> CreateDiscoveryAgentAsync(
            DeviceContext deviceContext,
            CancellationToken cancellationToken = default)
        {
            if (deviceContext == null)
                throw new ArgumentNullException(nameof(deviceContext));

            _logger.LogDebug("Creating DiscoveryAgent: Serial={serial}, Type={type}",
                deviceContext.SerialNumber,
                deviceContext.DeviceType);

            var logger = _sp.GetRequiredService<ILogger<DiscoveryAgent>>();
            var handler = _handlerFactory.CreateDiscoveryHandler(deviceContext.SerialNumber);
            var natsOptions = _sp.GetRequiredService<IOptions<NatsOptions>>();

            var agent = new DiscoveryAgent(
                deviceContext,
                logger,
                handler,
                _connectionManager,
                natsOptions);

            // EphemeralId is read back from the constructed agent, so its value comes from
            // DiscoveryAgent and is not supplied by the factory.
            _logger.LogDebug("Created DiscoveryAgent for SerialNumber={serial}, EphemeralId={ephemeralId}",
                deviceContext.SerialNumber, agent.EphemeralId);

            return Task.FromResult<IDiscoveryAgent>(agent);
        }

        /// <summary>
        /// Rejects a null context and a null, empty or whitespace ephemeralId before resolving
        /// anything, then passes the ID to the RegistrationAgent constructor unchanged.
        /// </summary>
        public Task<IRegistrationAgent> CreateRegistrationAgentAsync(
            DeviceContext deviceContext,
            string ephemeralId,
            CancellationToken cancellationToken = default)
        {
            if (deviceContext == null)
                throw new ArgumentNullException(nameof(deviceContext));

            if (string.IsNullOrWhiteSpace(ephemeralId))
                throw new ArgumentException("EphemeralId cannot be null or empty", nameof(ephemeralId));

            _logger.LogDebug("Creating RegistrationAgent: Serial={serial}, Type={type}", deviceContext.SerialNumber, deviceContext.DeviceType);

            var logger = _sp.GetRequiredService<ILogger<RegistrationAgent>>();
            var handler = _handlerFactory.CreateRegistrationHandler(deviceContext.SerialNumber);
            var natsOptions = _sp.GetRequiredService<IOptions<NatsOptions>>();
            var registrationWatcher = _sp.GetService<RegistrationWatcher>()!;

            var agent = new RegistrationAgent(
                deviceContext,
                logger,
                handler,
                _connectionManager,
                registrationWatcher,
                natsOptions,
                ephemeralId
            );

            _logger.LogDebug("Created RegistrationAgent for SerialNumber={serial}", deviceContext.SerialNumber);

            return Task.FromResult<IRegistrationAgent>(agent);
        }


        /// <summary>
        /// Unlike the other methods, takes its logger factory, handler keys and gRPC client from
        /// the caller and does not null-check them. It creates no handler here; instead it passes
        /// _handlerFactory and handlerKeys through to the agent.
        /// </summary>
        public Task<IMaintenanceAndMonitoringAgent> CreateMaintenanceAndMonitoringAgentAsync(
            DeviceContext deviceContext,
            ILoggerFactory loggerFactory,
            IReadOnlyList<string> handlerKeys,
            IGrpcClient grpcClient,
            CancellationToken cancellationToken = default)
        {
            if (deviceContext == null)
                throw new ArgumentNullException(nameof(deviceContext));

            // DeviceId may be null for a device that has not registered yet, so this log
            // substitutes "unregistered"; the closing log passes DeviceId as it is.
            _logger.LogDebug("Creating MaintenanceAndMonitoringAgent: Serial={serial}, DeviceId={deviceId}, Type={type}",
                deviceContext.SerialNumber,
                deviceContext.DeviceId ?? "unregistered",
                deviceContext.DeviceType);

            // All six services are resolved with GetRequiredService, so any missing registration
            // throws InvalidOperationException before the agent is constructed.
            var natsOptions = _sp.GetRequiredService<IOptions<NatsOptions>>();
            var dataProvider = _sp.GetRequiredService<DeviceInfoDataProvider>();
            var registrationWatcher = _sp.GetRequiredService<RegistrationWatcher>();
            var registrationOptions = _sp.GetRequiredService<IOptions<RegistrationOptions>>();
            var busyStateService = _sp.GetRequiredService<IDeviceBusyStateService>();
            var commandGate = _sp.GetRequiredService<ICommandGateService>();

            var agent = new MaintenanceAndMonitoringAgent(
                deviceContext,
                loggerFactory, 
                dataProvider,
                _connectionManager,
                natsOptions,
                registrationWatcher,
                registrationOptions,
                _handlerFactory,
                handlerKeys,
                grpcClient,
                busyStateService,
                commandGate);

            _logger.LogDebug("Created MaintenanceAndMonitoringAgent for DeviceId={deviceId}", deviceContext.DeviceId);

            return Task.FromResult<IMaintenanceAndMonitoringAgent>(agent);
        }

        /// <summary>
        /// Resolves every collaborator from the provider, including the gRPC client; the
        /// maintenance agent method, by contrast, takes that client from its caller.
        /// </summary>
        public Task<ISettingsAndControlAgent> CreateSettingsAndControlAgentAsync(
            DeviceContext deviceContext,
            CancellationToken cancellationToken = default)
        {
            if (deviceContext == null)
                throw new ArgumentNullException(nameof(deviceContext));

            _logger.LogDebug("Creating SettingsAndControlAgent: Serial={serial}, DeviceId={deviceId}",
                deviceContext.SerialNumber,
                deviceContext.DeviceId ?? "unregistered");

            // Ten services are resolved here and two more, the BYOM service and the shared
            // connection manager, are added below. The constructor call must list them in its
            // expected parameter order.
            var logger = _sp.GetRequiredService<ILogger<SettingsAndControlAgent>>();
            var natsOptions = _sp.GetRequiredService<IOptions<NatsOptions>>();
            var grpcClient = _sp.GetRequiredService<IGrpcClient>();
            var uvcGrpcClient = _sp.GetRequiredService<IUvcGrpcClient>();
            var definitionService = _sp.GetRequiredService<IDeviceDefinitionService>();
            var settingsMatchingService = _sp.GetRequiredService<ISettingsMatchingService>();
            var identifierService = _sp.GetRequiredService<IEngineIdentifierService>();
            var componentFactory = _sp.GetRequiredService<IComponentFactory>();
            var converterService = _sp.GetRequiredService<ISettingConverterService>();
            var busyStateService = _sp.GetRequiredService<IDeviceBusyStateService>();

            // Resolve BYOM service
            IBYOMService byomService;
            // On both branches a missing IBYOMService ends in InvalidOperationException: on
            // non-Windows through GetService plus the explicit throw, on Windows through
            // GetRequiredService.
            if (!OperatingSystem.IsWindows())
            {
                byomService = _sp.GetService<IBYOMService>() 
                    ?? throw new InvalidOperationException("BYOM service is required for Windows platforms");
            }
            else
            {
                byomService = _sp.GetRequiredService<IBYOMService>();
            }

            var agent = new SettingsAndControlAgent(
                deviceContext,
                logger,
                _connectionManager,
                natsOptions,
                _handlerFactory,
                grpcClient,
                uvcGrpcClient,
                definitionService,
                settingsMatchingService,
                componentFactory,
                identifierService,
                converterService,
                byomService,
                busyStateService);

            _logger.LogDebug("Created SettingsAndControlAgent for DeviceId={deviceId}", deviceContext.DeviceId);

            return Task.FromResult<ISettingsAndControlAgent>(agent);
        }
    }
}
