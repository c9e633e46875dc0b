using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Providers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// Runs one agent container per device: the compute device described by the relay configuration
/// file and each peripheral the USB manager reports. A device runs its discovery and registration
/// agents; once registered (at once when it already is) also its maintenance and settings agents.
/// </summary>
public class HostingManager : IHostedService
{
    private const string ComputeDeviceType = "COMPUTE";
    private static readonly TimeSpan WatchRetryDelay = TimeSpan.FromSeconds(5);

    private readonly ILogger<HostingManager> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly NatsConnectionManager _connectionManager;
    private readonly DeviceInfoDataProvider _deviceInfoProvider;
    private readonly IGrpcClient _grpcClient;
    private readonly IDeviceCompositionProvider _compositionProvider;
    private readonly IContainerFactory _containerFactory;
    private readonly IAgentFactory _agentFactory;
    private readonly RegistrationWatcher _registrationWatcher;
    private readonly RegistrationOptions _registrationOptions;

    /// <summary>
    /// Containers by serial number. Every change to them, and every agent start and stop, runs
    /// under _lock, so device changes, registration events and shutdown never interleave.
    /// </summary>
    private readonly Dictionary<string, IAgentContainer> _containers = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();
    private Task? _watchTask;

    public HostingManager(
        ILogger<HostingManager> logger,
        ILoggerFactory loggerFactory,
        NatsConnectionManager connectionManager,
        DeviceInfoDataProvider deviceInfoProvider,
        IGrpcClient grpcClient,
        IDeviceCompositionProvider compositionProvider,
        IContainerFactory containerFactory,
        IAgentFactory agentFactory,
        RegistrationWatcher registrationWatcher,
        IOptions<RegistrationOptions> registrationOptions)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        _deviceInfoProvider = deviceInfoProvider ?? throw new ArgumentNullException(nameof(deviceInfoProvider));
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        _compositionProvider = compositionProvider ?? throw new ArgumentNullException(nameof(compositionProvider));
        _containerFactory = containerFactory ?? throw new ArgumentNullException(nameof(containerFactory));
        _agentFactory = agentFactory ?? throw new ArgumentNullException(nameof(agentFactory));
        _registrationWatcher = registrationWatcher ?? throw new ArgumentNullException(nameof(registrationWatcher));
        _registrationOptions = registrationOptions?.Value ?? throw new ArgumentNullException(nameof(registrationOptions));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Throws when the info server stays unreachable, which ends the start-up.
        await _connectionManager.ConnectAllAsync(cancellationToken).ConfigureAwait(false);
        _registrationWatcher.Unregistered += OnUnregistered;

        var deviceInfo = _deviceInfoProvider.Current?.DeviceInfo;
        if (deviceInfo == null)
        {
            _logger.LogError("Relay configuration not loaded; the compute device is not hosted.");
        }
        else
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await AddDeviceAsync(deviceInfo.SerialNumber, ComputeDeviceType, deviceInfo.ModelName, false).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        _watchTask = Task.Run(() => WatchPeripheralsAsync(_stopping.Token));
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _registrationWatcher.Unregistered -= OnUnregistered;
        _stopping.Cancel();
        if (_watchTask != null)
            await _watchTask.ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var container in _containers.Values)
                await StopContainerAsync(container, cancellationToken).ConfigureAwait(false);
            _containers.Clear();
        }
        finally
        {
            _lock.Release();
        }

        await _connectionManager.DisconnectAllAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the USB manager's device list, then the list each change event carries. A lost
    /// stream or an unreachable USB manager is retried after a short delay.
    /// </summary>
    private async Task WatchPeripheralsAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                try
                {
                    var listed = await _grpcClient.ListDevicesAsync(ct).ConfigureAwait(false);
                    await SyncPeripheralsAsync(listed.Devices, ct).ConfigureAwait(false);
                    await foreach (var change in _grpcClient.WatchDevicesAsync(ct).ConfigureAwait(false))
                        await SyncPeripheralsAsync(change.Devices, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    _logger.LogWarning("USB manager device list unavailable ({Error}); retrying in {Delay}.", ex.Message, WatchRetryDelay);
                }
                await Task.Delay(WatchRetryDelay, ct).ConfigureAwait(false);
            }
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Hosts each listed peripheral that has no container yet and stops those no longer listed.
    /// </summary>
    private async Task SyncPeripheralsAsync(IEnumerable<UsbManager.DeviceInfo> devices, CancellationToken ct)
    {
        var listed = devices.Select(d => d.Serial).ToHashSet(StringComparer.OrdinalIgnoreCase);

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var container in _containers.Values.Where(c => c.DeviceContext.IsPeripheral && !listed.Contains(c.SerialNumber)).ToList())
            {
                _logger.LogInformation("Peripheral {Serial} detached.", container.SerialNumber);
                _containers.Remove(container.SerialNumber);
                await StopContainerAsync(container, ct).ConfigureAwait(false);
            }

            foreach (var serial in listed.Where(s => !_containers.ContainsKey(s)))
            {
                var info = await _grpcClient.GetDeviceInfoAsync(serial, ct).ConfigureAwait(false);
                if (info != null)
                    await AddDeviceAsync(serial, info.DeviceType, info.DeviceType, true).ConfigureAwait(false);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task AddDeviceAsync(string serialNumber, string deviceType, string deviceModel, bool isPeripheral)
    {
        try
        {
            var container = await _containerFactory.CreateAgentContainerAsync(
                serialNumber, deviceType, deviceModel, deviceModel, isPeripheral, _stopping.Token).ConfigureAwait(false);
            _containers[serialNumber] = container;
            await StartAgentsAsync(container, registered: false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not host device {Serial} ({Type}).", serialNumber, deviceType);
        }
    }

    /// <summary>
    /// Starts the operational agents of a registered device (or of a device whose composition
    /// leaves registration out), else its discovery and registration agents; the registration
    /// agent fires RegistrationReady at once for a device that is already registered.
    /// </summary>
    private async Task StartAgentsAsync(IAgentContainer container, bool registered)
    {
        var context = container.DeviceContext;
        var (descriptors, includeRegistration) = _compositionProvider.GetAgentDescriptors(context.DeviceType);

        // Discovery, registration and the JWT lookup use Peripherals/<serial> only if it exists;
        // otherwise they would take the compute device's files.
        if (context.IsPeripheral)
            _registrationOptions.EnsurePeripheralDirectory(context.SerialNumber);

        if (registered || !includeRegistration)
        {
            await AddAgentAsync(container, descriptors, "MAINTENANCE", d =>
                _agentFactory.CreateMaintenanceAndMonitoringAgentAsync(context, _loggerFactory, d.Handlers, _grpcClient, _stopping.Token)).ConfigureAwait(false);
            await AddAgentAsync(container, descriptors, "SETTINGS", _ =>
                _agentFactory.CreateSettingsAndControlAgentAsync(context, _stopping.Token)).ConfigureAwait(false);
            return;
        }

        var discovery = await AddAgentAsync(container, descriptors, "DISCOVERY", _ =>
            _agentFactory.CreateDiscoveryAgentAsync(context, _stopping.Token)).ConfigureAwait(false);
        if (discovery == null)
            return;

        await AddAgentAsync(container, descriptors, "REGISTRATION", _ =>
            _agentFactory.CreateRegistrationAgentAsync(context, discovery.EphemeralId, _stopping.Token),
            agent => agent.RegistrationReady += (sender, e) => _ = OnRegistrationReadyAsync(container, sender)).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates, adds and starts the agent of the given type when the device's composition lists
    /// it. A refusal by the factory or a failed start is logged and the device carries on without
    /// it; prepare runs before the start.
    /// </summary>
    private async Task<T?> AddAgentAsync<T>(IAgentContainer container, IReadOnlyList<AgentDescriptor> descriptors, string type,
        Func<AgentDescriptor, Task<T>> create, Action<T>? prepare = null) where T : class, IAgent
    {
        var descriptor = descriptors.FirstOrDefault(d => string.Equals(d.Type, type, StringComparison.OrdinalIgnoreCase));
        if (descriptor == null)
            return null;

        try
        {
            var agent = await create(descriptor).ConfigureAwait(false);
            prepare?.Invoke(agent);
            container.AddAgent(agent);
            await agent.StartAsync(_stopping.Token).ConfigureAwait(false);
            return agent;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Type} agent not running for {Serial}.", type, container.SerialNumber);
            return null;
        }
    }

    /// <summary>
    /// May fire more than once, and synchronously from the agent's start, which already holds the
    /// lock; so it runs as its own task and ignores agents that were replaced meanwhile.
    /// </summary>
    private async Task OnRegistrationReadyAsync(IAgentContainer container, object? sender)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (sender is not IAgent registrationAgent || !container.Agents.Contains(registrationAgent)
                || container.Agents.Any(a => a.Type is "MAINTENANCE" or "SETTINGS"))
                return;

            // The registration agent updates the context itself when it receives the JWT; files
            // that appeared otherwise are read back through the container factory.
            if (!container.DeviceContext.IsRegistered)
            {
                var context = container.DeviceContext;
                var current = await _containerFactory.CreateAgentContainerAsync(context.SerialNumber, context.DeviceType,
                    context.GrpcDeviceModel ?? string.Empty, context.DeviceModel ?? string.Empty, context.IsPeripheral, _stopping.Token).ConfigureAwait(false);
                container.UpdateRegistration(current.DeviceId, current.DeviceContext.Jwt ?? string.Empty);
            }

            _logger.LogInformation("Device {Serial} registered as {DeviceId}; starting operational agents.", container.SerialNumber, container.DeviceId);
            await StartAgentsAsync(container, registered: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not start operational agents for {Serial}.", container.SerialNumber);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The watcher names the compute device by its cloud device ID and a peripheral by its serial
    /// number. The device's agents are replaced by fresh discovery and registration agents.
    /// </summary>
    private async void OnUnregistered(object? sender, DeviceRegistrationEventArgs e)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var container = _containers.Values.FirstOrDefault(c =>
                string.Equals(c.SerialNumber, e.DeviceId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.DeviceId, e.DeviceId, StringComparison.OrdinalIgnoreCase));
            if (container == null || _stopping.IsCancellationRequested)
                return;

            _logger.LogInformation("Device {Serial} unregistered; back to discovery.", container.SerialNumber);
            foreach (var agent in container.Agents)
            {
                container.RemoveAgent(agent);
                await agent.DisposeAsync().ConfigureAwait(false);
            }
            await StartAgentsAsync(container, registered: false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error returning device {DeviceId} to discovery.", e.DeviceId);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task StopContainerAsync(IAgentContainer container, CancellationToken ct)
    {
        try
        {
            await container.StopAllAsync(ct).ConfigureAwait(false);
            await container.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping the agents of {Serial}.", container.SerialNumber);
        }
    }
}
