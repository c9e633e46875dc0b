/*
 * Runs a per-device settings agent that links cloud-side setting changes and the device through a
 * native device engine wrapper. On start it builds a settings snapshot and uses it to create,
 * connect and register the engine, then starts a one-second tick loop. For peripherals the
 * snapshot comes from the primary and UVC gRPC clients, filtered and reshaped by component
 * definitions; for compute devices it holds only the BYOM state. Cloud updates arrive through the
 * engine callback and become nested JSON payloads, sent per source by fire-and-forget gRPC calls
 * or applied through the BYOM service. Device-side changes flow back from a primary gRPC watch
 * stream into the engine, and OnStopping cancels the tick loop and watch streams before disposing
 * the engine.
 */
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Engine;
using Welvitec.AgentManager.Service.Engine.Configuration;
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Welvitec.AgentManager.Service.Engine.Models;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Welvitec.AgentManager.Service.Agents;

/// <summary>
/// Agent responsible for device settings and control via the bwpdeviceengine.
/// </summary>
public class SettingsAndControlAgent : BaseAgent, ISettingsAndControlAgent
{
    /// <summary>
    /// Period of the background tick loop in milliseconds; the same value is passed to each loop
    /// Tick call as the elapsed time.
    /// </summary>
    private const int TickIntervalMs = 1000;
    /// <summary>
    /// Elapsed-time value for the single Tick call made right after initialization, separate from
    /// the loop's regular ticks.
    /// </summary>
    private const uint InitialTickDelayMs = 5000;

    /// <summary>
    /// The two gRPC clients serve the primary and UVC setting sources respectively. The definition
    /// and matching services decide which device values are mapped to named settings.
    /// </summary>
    private readonly IHandlerFactory _handlerFactory;
    private readonly IGrpcClient _grpcClient;
    private readonly IUvcGrpcClient _uvcGrpcClient;
    private readonly IDeviceDefinitionService _deviceDefinitionService;
    private readonly ISettingsMatchingService _settingsMatchingService;
    private readonly IEngineIdentifierService _engineIdentifierService;
    private readonly ISettingConverterService _converterService;
    private readonly IBYOMService _byomService;
    private readonly IDeviceBusyStateService _busyStateService;
    private readonly IComponentFactory _componentFactory;

    // Async-safe lock to prevent re-entrant InitializeEngineAsync calls (e.g. when the NATS
    // connection drops and reconnects quickly, StartedAsync can be called concurrently).
    // Acquired at the start of InitializeEngineAsync and released in the corresponding finally,
    // so concurrent calls will wait for the first one to finish (and see _engineInitialized).
    private readonly SemaphoreSlim _engineInitLock = new(1, 1);
    /// <summary>
    /// Set only while the init lock is held and cleared in the same finally that releases it;
    /// volatile so each thread reads the current value.
    /// </summary>
    private volatile bool _engineInitializing;

    /// <summary>
    /// Created by InitializeEngineAsync and disposed in OnStopping; null before the first
    /// initialization attempt and after stopping, so every caller checks it before use.
    /// </summary>
    private BwpDeviceEngineWrapper? _engineWrapper;
    /// <summary>
    /// Tick loop cancellation source and task, set together by StartTickLoop and cleared by
    /// StopTickLoopSync.
    /// </summary>
    private CancellationTokenSource? _tickLoopCts;
    private Task? _tickLoopTask;
    /// <summary>
    /// True only after the engine was created, connected and had its settings registered. The tick
    /// loop, OnDeviceSettingChanged and the NATS reconnect path all require it before touching the
    /// engine.
    /// </summary>
    private bool _engineInitialized;
    /// <summary>
    /// Watch-stream cancellation sources and tasks for the two sources; the UVC pair is only ever
    /// set to null by StartSettingsWatchStreams, so stopping it only logs.
    /// </summary>
    private CancellationTokenSource? _settingsWatchCts;
    private Task? _settingsWatchTask;
    private CancellationTokenSource? _uvcSettingsWatchCts;
    private Task? _uvcSettingsWatchTask;

    /// <summary>
    /// Read from the device context on each access rather than stored.
    /// </summary>
    public override string Id => DeviceContext.GetEffectiveId();
    public override string Type => "SETTINGS";

    /// <summary>
    /// Every injected service is required; a null one throws ArgumentNullException. The device
    /// context, logger and NATS pieces are passed on to the base agent.
    /// </summary>
    public SettingsAndControlAgent(
        DeviceContext deviceContext,
        ILogger<SettingsAndControlAgent> logger,
        NatsConnectionManager connectionManager,
        IOptions<NatsOptions> natsOptions,
        IHandlerFactory handlerFactory,
        IGrpcClient grpcClient,
        IUvcGrpcClient uvcGrpcClient,
        IDeviceDefinitionService deviceDefinitionService,
        ISettingsMatchingService settingsMatchingService,
        IComponentFactory componentFactory,
        IEngineIdentifierService engineIdentifierService,
        ISettingConverterService converterService,
        IBYOMService byomService,
        IDeviceBusyStateService busyStateService) : base(logger, connectionManager, natsOptions, deviceContext)
    {
        _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
        _uvcGrpcClient = uvcGrpcClient ?? throw new ArgumentNullException(nameof(uvcGrpcClient));
        _handlerFactory = handlerFactory ?? throw new ArgumentNullException(nameof(handlerFactory));
        _deviceDefinitionService = deviceDefinitionService ?? throw new ArgumentNullException(nameof(deviceDefinitionService));
        _settingsMatchingService = settingsMatchingService ?? throw new ArgumentNullException(nameof(settingsMatchingService));
        _engineIdentifierService = engineIdentifierService ?? throw new ArgumentNullException(nameof(engineIdentifierService));
        _converterService = converterService ?? throw new ArgumentNullException(nameof(converterService));
        _byomService = byomService ?? throw new ArgumentNullException(nameof(byomService));
        _componentFactory = componentFactory ?? throw new ArgumentNullException(nameof(componentFactory));
        _busyStateService = busyStateService ?? throw new ArgumentNullException(nameof(busyStateService));

        _logger.LogInformation("SettingsAndControlAgent created: Serial={serial}, DeviceId={deviceId}, Type={type}, IsRegistered={registered}",
            DeviceContext.SerialNumber, DeviceContext.DeviceId ?? "unregistered", DeviceContext.DeviceType, DeviceContext.IsRegistered);
    }

    /// <summary>
    /// Initialization runs first and may throw, in which case no watch stream is started. Only
    /// peripherals get a watch stream; compute devices are seeded from the BYOM state instead.
    /// </summary>
    protected override async Task OnStartedAsync(CancellationToken ct)
    {
        _logger.LogInformation("SettingsAndControlAgent starting: Serial={serial}, DeviceId={deviceId}, EffectiveId={effectiveId}",
            DeviceContext.SerialNumber, DeviceContext.DeviceId ?? "unregistered", Id);

        // If no snapshot could be built, this returns without an engine and a peripheral's watch
        // stream still starts. Device changes then reach OnDeviceSettingChanged but are ignored
        // because the engine is not initialized.
        await InitializeEngineAsync(ct).ConfigureAwait(false);

        if (DeviceContext.IsPeripheral)
        {
            StartSettingsWatchStreams();
        }
        else
        {
            _logger.LogInformation(
                "SettingsAndControlAgent: skipping gRPC settings watch stream for compute device {Serial}.",
                DeviceContext.SerialNumber);
        }
    }

    /// <summary>
    /// Reconnects the engine to NATS when the shared connection becomes available and
    /// the initialized engine is not connected.
    /// </summary>
    protected override async Task OnNatsConnectionEstablishedAsync(CancellationToken ct)
    {
        // Only an engine that finished initializing is reconnected; this path never creates one.
        // The base handler runs after the engine reconnect.
        _logger.LogDebug("SettingsAndControlAgent OnNatsConnectionEstablishedAsync for {Id}", Id);

        if (_engineInitialized && _engineWrapper != null && !_engineWrapper.IsNatsConnected)
        {
            _engineWrapper.ConnectToNats();
        }

        await base.OnNatsConnectionEstablishedAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Called after the shared NATS connection is lost while this agent is enabled.
    /// </summary>
    protected override void OnNatsConnectionLost()
    {
        _logger.LogDebug("SettingsAndControlAgent OnNatsConnectionLost for {Id}", Id);

        // Disconnect the engine; it is reconnected once the shared connection is established again.
        if (_engineWrapper != null)
        {
            _logger.LogWarning("NATS connection lost for engine. Engine will attempt reconnection internally.");
            // The wrapper is kept rather than disposed, and _engineInitialized is unchanged, so
            // OnNatsConnectionEstablishedAsync can reconnect the same instance.
            _engineWrapper.DisconnectFromNats();
        }

        base.OnNatsConnectionLost();
    }

    protected override void OnStopping()
    {
        _logger.LogInformation("SettingsAndControlAgent stopping for {Id}", Id);

        // Cancel the background tick loop first so it stops calling through
        // the engine wrapper while we tear it down below.
        StopTickLoopSync();
        // Watch streams are also cancelled before the engine is disposed, each stop waiting up to
        // two seconds for its task.
        StopSettingsWatchStreams();

        // Clearing the wrapper and the flag makes later ticks, device changes and NATS callbacks
        // skip the engine.
        _engineWrapper?.Dispose();
        _engineWrapper = null;
        _engineInitialized = false;
        _engineInitLock.Dispose();

        base.OnStopping();
    }

    /// <summary>
    /// Builds the engine in a fixed order: fetch the snapshot, create the wrapper, Initialize,
    /// ConnectToNats, register settings with the cloud callback, mark initialized, start ticking,
    /// then one initial tick. Any exception is logged with a cause-specific message and rethrown to
    /// OnStartedAsync. Once the lock is taken, the finally clears the in-progress flag and releases
    /// the lock, including on the early returns.
    /// </summary>
    private async Task InitializeEngineAsync(CancellationToken ct)
    {
        // Fast-path: if we're already fully initialized, skip the lock acquisition.
        if (_engineInitialized)
        {
            _logger.LogDebug("Engine already initialized for {Serial}, skipping", DeviceContext.SerialNumber);
            return;
        }

        // Serialize re-entrant callers (e.g. concurrent StartedAsync calls during a quick
        // NATS flap). The first caller holds the lock and does the actual init; subsequent
        // callers wait, then see _engineInitialized == true and return immediately.
        await _engineInitLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Double-check after acquiring the lock - the previous holder may have just finished.
            if (_engineInitialized)
            {
                _logger.LogDebug("Engine already initialized for {Serial} (after lock), skipping", DeviceContext.SerialNumber);
                return;
            }

            // An initialization still marked as in progress while we hold the lock - bail out.
            if (_engineInitializing)
            {
                _logger.LogWarning("Engine initialization already in progress for {Serial}, skipping", DeviceContext.SerialNumber);
                return;
            }

            _engineInitializing = true;

            _logger.LogInformation("Initializing BWP Device Engine for {Serial} (IsPeripheral={IsPeripheral})...",
                DeviceContext.SerialNumber, DeviceContext.IsPeripheral);

            // Fetch all device settings
            var deviceSettingsJson = await FetchDeviceSettingsJsonAsync(ct).ConfigureAwait(false);
            // A null or empty snapshot leaves the engine uncreated and _engineInitialized false,
            // so a later call starts over from the fetch. This happens when the fetch fails or no
            // peripheral setting is mapped.
            if (string.IsNullOrEmpty(deviceSettingsJson))
            {
                _logger.LogWarning("Could not fetch device settings JSON, skipping engine initialization");
                return;
            }

            // Get device model
            var deviceModel = DeviceContext.DeviceModel;

            // NATS URL - engine expects full URI format
            var natsUrl = $"nats://{_natsOptions.NatsRelayServerUrl}";

            // Build engine configuration
            var engineConfig = new EngineConfiguration
            {
                EngineType = "settings",
                // EngineId must be unique and stable per device.
                EngineId = _engineIdentifierService.GetOrCreateEngineId(DeviceContext.SerialNumber, DeviceContext.IsPeripheral),
                DeviceId = DeviceContext.DeviceId ?? DeviceContext.SerialNumber,
                SerialNumber = DeviceContext.SerialNumber,
                DeviceModel = deviceModel,
                NatsUrl = natsUrl,
                // Use the device serial number so the engine's own NATS connection
                // is clearly associated with this agent's device.
                NatsConnectionName = $"sc-agent-{DeviceContext.SerialNumber}",
                IsPeripheral = DeviceContext.IsPeripheral
            };

            // Create and initialize engine wrapper
            _engineWrapper = new BwpDeviceEngineWrapper(engineConfig, _logger, _deviceDefinitionService, _settingsMatchingService, _componentFactory);
            // The wrapper is assigned before Initialize. If Initialize or a later step throws,
            // _engineWrapper stays set while _engineInitialized stays false, and
            // OnNatsConnectionLost and OnStopping still act on it.
            _engineWrapper.Initialize();

            // Connect to NATS
            _engineWrapper.ConnectToNats();

            // Register device settings with the engine
            _engineWrapper.RegisterDeviceSettings(deviceSettingsJson,
                new Engine.Components.SettingUpdateCallbackAsync(OnSettingUpdateFromCloudAsync));

            // Set before the tick loop starts because TickLoopAsync skips ticking while this flag
            // is false.
            _engineInitialized = true;

            // Start the engine's periodic tick loop.
            StartTickLoop();

            // Perform initial tick to ensure communication is established.
            _engineWrapper.Tick(InitialTickDelayMs);

            _logger.LogInformation("BWP Device Engine initialized for {Serial} (Model: {Model})",
                DeviceContext.SerialNumber, engineConfig.DeviceModel);
        }
        catch (DllNotFoundException ex)
        {
            // The native engine library could not be loaded; logged and rethrown.
            _logger.LogError(ex, "BWP Device Engine DLL not found. Ensure 'bwpdeviceengine-1.2.0.dll' is in the application directory.");
            throw;
        }
        catch (BadImageFormatException ex)
        {
            // The native library's bitness differs from the process. An IntPtr.Size of 8 marks a
            // 64-bit process, anything else is reported as 32-bit.
            _logger.LogError(ex, "BWP Device Engine DLL architecture mismatch. Process is {Arch}-bit.",
                IntPtr.Size == 8 ? "64" : "32");
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is rethrown unchanged so OnStartedAsync sees it.
            _logger.LogError(ex, "Failed to initialize BWP Device Engine for {Serial}", DeviceContext.SerialNumber);
            throw;
        }
        finally
        {
            // Cleared before the release so the next lock holder never sees a leftover in-progress
            // flag.
            _engineInitializing = false;
            _engineInitLock.Release();
        }
    }

    /// <summary>
    /// Chooses the snapshot source by device kind; the compute path takes no token because the BYOM
    /// read accepts none.
    /// </summary>
    private Task<string?> FetchDeviceSettingsJsonAsync(CancellationToken ct)
    {
        return DeviceContext.IsPeripheral
            ? FetchPeripheralSettingsJsonAsync(ct)
            : FetchComputeSettingsJsonAsync();
    }

    /// <summary>
    /// Builds one case-insensitive nested dictionary from both sources, primary first then UVC, so
    /// a UVC value at the same path overwrites the primary one. Returns null when neither source
    /// contributed a matched setting or when anything throws, which makes initialization skip the
    /// engine.
    /// </summary>
    private async Task<string?> FetchPeripheralSettingsJsonAsync(CancellationToken ct)
    {
        try
        {
            var componentDefinitions = _deviceDefinitionService.GetComponentDefinitions(DeviceContext.DeviceModel);
            var mergedSettings = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var hasSettings = false;

            // With |=, hasSettings stays true once any source succeeds, and a primary source
            // returning false does not stop the UVC attempt.
            hasSettings |= await TryMergeSettingsFromPrimarySourceAsync(
                "primary",
                GetComponentDefinitionsBySource(componentDefinitions, SettingSources.Primary),
                mergedSettings,
                ct).ConfigureAwait(false);

            hasSettings |= await TryMergeSettingsFromUvcSourceAsync(
                "uvc",
                GetComponentDefinitionsBySource(componentDefinitions, SettingSources.Uvc),
                mergedSettings,
                ct).ConfigureAwait(false);

            if (!hasSettings)
            {
                _logger.LogWarning("No mapped peripheral settings were loaded for {Serial}", DeviceContext.SerialNumber);
                return null;
            }

            // The nested dictionaries serialize as nested JSON objects, for example
            // {"audio":{"input":{"doorMic":{"alwaysOn":true}}}}.
            var settingsJson = JsonSerializer.Serialize(mergedSettings);
            _logger.LogDebug("Fetched merged peripheral settings JSON for {Serial} ({Length} chars)", DeviceContext.SerialNumber, settingsJson.Length);
            return settingsJson;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching device settings for {Serial}", DeviceContext.SerialNumber);
            return null;
        }
    }

    /// <summary>
    /// Binds the primary gRPC client's fetch into the shared merge routine.
    /// </summary>
    private Task<bool> TryMergeSettingsFromPrimarySourceAsync(
        string sourceName,
        IReadOnlyList<ComponentDefinition> componentDefinitions,
        Dictionary<string, object?> mergedSettings,
        CancellationToken ct)
    {
        return TryMergeSettingsFromSourceAsync(
            sourceName,
            componentDefinitions,
            mergedSettings,
            ct,
            sourceCt => FetchSettingsJsonFromClientAsync(_grpcClient, sourceName, sourceCt));
    }

    /// <summary>
    /// Binds the UVC gRPC client's fetch into the shared merge routine.
    /// </summary>
    private Task<bool> TryMergeSettingsFromUvcSourceAsync(
        string sourceName,
        IReadOnlyList<ComponentDefinition> componentDefinitions,
        Dictionary<string, object?> mergedSettings,
        CancellationToken ct)
    {
        return TryMergeSettingsFromSourceAsync(
            sourceName,
            componentDefinitions,
            mergedSettings,
            ct,
            sourceCt => FetchSettingsJsonFromClientAsync(_uvcGrpcClient, sourceName, sourceCt));
    }

    /// <summary>
    /// Returns false and leaves mergedSettings untouched when the source has no definitions, yields
    /// no JSON, or matches nothing; with no definitions the fetch is not even made. Otherwise each
    /// matched value is expanded from its dotted definition name and deep-merged in. For example,
    /// "audio.a" and "audio.b" end up as {"audio":{"a":...,"b":...}}.
    /// </summary>
    private async Task<bool> TryMergeSettingsFromSourceAsync(
        string sourceName,
        IReadOnlyList<ComponentDefinition> componentDefinitions,
        Dictionary<string, object?> mergedSettings,
        CancellationToken ct,
        Func<CancellationToken, Task<string?>> fetchSettingsJsonAsync)
    {
        if (componentDefinitions.Count == 0)
        {
            _logger.LogDebug("No {Source} component definitions configured for {Serial}", sourceName, DeviceContext.SerialNumber);
            return false;
        }

        var settingsJson = await fetchSettingsJsonAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(settingsJson))
        {
            return false;
        }

        var matchedSettings = _settingsMatchingService.MatchSettings(settingsJson, componentDefinitions);
        if (matchedSettings.Count == 0)
        {
            _logger.LogWarning("No {Source} settings matched configured component definitions for {Serial}", sourceName, DeviceContext.SerialNumber);
            return false;
        }

        foreach (var matchedSetting in matchedSettings)
        {
            var settingsDictionary = BuildSettingsDictionary(matchedSetting.Definition.Name, matchedSetting.Value);
            // MergeDictionaries returns a fresh dictionary with the comparer of mergedSettings.
            // Its entries are copied back into mergedSettings so the caller's instance, with its
            // OrdinalIgnoreCase comparer, stays the one being filled.
            var mergedDictionary = (Dictionary<string, object?>)MergeDictionaries(mergedSettings, settingsDictionary)!;
            // Clearing and refilling is possible here because mergedDictionary is a separate
            // object built from the old contents.
            mergedSettings.Clear();
            foreach (var kvp in mergedDictionary)
            {
                mergedSettings[kvp.Key] = kvp.Value;
            }
        }

        _logger.LogInformation("Mapped {Count} {Source} settings for {Serial}", matchedSettings.Count, sourceName, DeviceContext.SerialNumber);
        return true;
    }

    /// <summary>
    /// Fetches the device's settings JSON from the primary gRPC client and returns it directly (no nesting).
    /// </summary>
    private async Task<string?> FetchSettingsJsonFromClientAsync(IGrpcClient grpcClient, string sourceName, CancellationToken ct)
    {
        // The null-conditional check covers both a null response and an empty SettingsJson, and
        // either one yields null.
        _logger.LogDebug("Fetching {Source} device settings for {Serial}", sourceName, DeviceContext.SerialNumber);

        var response = await grpcClient.GetAllSettingsAsync(DeviceContext.SerialNumber, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(response?.SettingsJson))
        {
            _logger.LogWarning("No {Source} settings JSON returned for {Serial}", sourceName, DeviceContext.SerialNumber);
            return null;
        }

        _logger.LogDebug("Fetched {Source} settings JSON for {Serial} ({Length} chars)", sourceName, DeviceContext.SerialNumber, response.SettingsJson.Length);
        return response.SettingsJson;
    }

    /// <summary>
    /// UVC overload: this client returns the JSON string directly instead of a response object, and
    /// null or empty is reported as null.
    /// </summary>
    private async Task<string?> FetchSettingsJsonFromClientAsync(IUvcGrpcClient grpcClient, string sourceName, CancellationToken ct)
    {
        _logger.LogDebug("Fetching {Source} device settings for {Serial}", sourceName, DeviceContext.SerialNumber);

        var settingsJson = await grpcClient.GetAllSettingsJsonAsync(DeviceContext.SerialNumber, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(settingsJson))
        {
            _logger.LogWarning("No {Source} settings JSON returned for {Serial}", sourceName, DeviceContext.SerialNumber);
            return null;
        }

        _logger.LogDebug("Fetched {Source} settings JSON for {Serial} ({Length} chars)", sourceName, DeviceContext.SerialNumber, settingsJson.Length);
        return settingsJson;
    }

    /// <summary>
    /// Filters definitions by their effective source, ignoring case. A definition with a blank
    /// SettingsSource counts as primary, and the result is a new list, empty when nothing matches.
    /// </summary>
    private static IReadOnlyList<ComponentDefinition> GetComponentDefinitionsBySource(
        IReadOnlyList<ComponentDefinition> componentDefinitions,
        string source)
    {
        return componentDefinitions
            .Where(d => string.Equals(GetSettingsSource(d), source, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Deep-merges two nested dictionaries without modifying either. When both values under a key
    /// are Dictionary&lt;string, object?&gt;, they are merged recursively; otherwise the source
    /// value replaces the target. Example: target {a:{x:1}} with source {a:{y:2}} gives
    /// {a:{x:1,y:2}}, while source {a:5} gives {a:5}.
    /// </summary>
    private static object? MergeDictionaries(object? target, object? source)
    {
        if (target is not Dictionary<string, object?> targetDictionary ||
            source is not Dictionary<string, object?> sourceDictionary)
        {
            // If either side is not a dictionary, the source replaces the target outright, even
            // when the source is null.
            return source;
        }

        // The copy keeps the target's comparer, so a section that differs only in case from one
        // already there is merged into it rather than replacing it later.
        var mergedDictionary = new Dictionary<string, object?>(targetDictionary, targetDictionary.Comparer);

        foreach (var kvp in sourceDictionary)
        {
            if (mergedDictionary.TryGetValue(kvp.Key, out var existingValue) &&
                existingValue is Dictionary<string, object?> &&
                kvp.Value is Dictionary<string, object?>)
            {
                // Nested copies keep the comparer of that level's existing dictionary. For
                // dictionaries built by BuildSettingsDictionary this is the default case-sensitive
                // comparer, so only top-level section keys compare without case in the callers.
                mergedDictionary[kvp.Key] = MergeDictionaries(existingValue, kvp.Value);
            }
            else
            {
                mergedDictionary[kvp.Key] = kvp.Value;
            }
        }

        return mergedDictionary;
    }

    /// <summary>
    /// Builds a nested dictionary structure from dot-separated setting path.
    /// Example: "audio.input.doorMic.alwaysOn", value -> { "audio": { "input": { "doorMic": { "alwaysOn": value } } } }
    /// </summary>
    private static Dictionary<string, object?> BuildSettingsDictionary(string settingPath, object? value)
    {
        // Splits on every dot. A name with no dot gives a single part that is both section and
        // setting, producing {name:{name:value}}.
        var parts = settingPath.Split('.');
        var sectionName = parts[0];
        var settingName = parts[^1];

        if (parts.Length > 2)
        {
            // Nested structure: section.child.setting
            var current = new Dictionary<string, object?> { [settingName] = value };
            // Wraps from the innermost middle part outward and stops before index 0, which is
            // added last as the section. Example for a.b.c.d: start {d:v}, i=2 gives {c:{d:v}},
            // i=1 gives {b:{c:{d:v}}}, then the result is {a:{b:{c:{d:v}}}}.
            for (var i = parts.Length - 2; i > 0; i--)
            {
                current = new Dictionary<string, object?> { [parts[i]] = current };
            }
            return new Dictionary<string, object?> { [sectionName] = current };
        }
        else
        {
            // Simple structure: section.setting
            return new Dictionary<string, object?>
            {
                [sectionName] = new Dictionary<string, object?> { [settingName] = value }
            };
        }
    }

    /// <summary>
    /// Builds the compute engine's initial snapshot as a single-key object such as {"byom":true}.
    /// An unreadable state still yields {"byom":false}; null is returned only if the read or
    /// serialization throws.
    /// </summary>
    private async Task<string?> FetchComputeSettingsJsonAsync()
    {
        try
        {
            // Seed the compute engine's BYOM state from the device's current BYOM mode in BIOS,
            // falling back to false if it can't be read.
            var currentByomState = await _byomService.GetBYOMStateAsync().ConfigureAwait(false);
            bool byomEnabled;
            if (currentByomState.HasValue)
            {
                byomEnabled = currentByomState.Value;
                _logger.LogInformation(
                    "[BYOM] Read current BYOM state from device BIOS: {State} for {Serial}.",
                    byomEnabled ? "Enabled" : "Disabled", DeviceContext.SerialNumber);
            }
            else
            {
                byomEnabled = false;
                _logger.LogWarning(
                    "[BYOM] Could not read BYOM state from device (unsupported or error). Falling back to default byom=false for {Serial}.",
                    DeviceContext.SerialNumber);
            }
            // An anonymous type keeps the JSON key as lowercase "byom", the same name
            // ApplyComputeSettingAsync dispatches on.
            var seedSnapshot = new { byom = byomEnabled };

            // Serialize the snapshot to JSON for engine initialization.
            var settingsJson = JsonSerializer.Serialize(seedSnapshot);
            _logger.LogInformation("Using compute engine seed settings for {Serial}: {Json}", DeviceContext.SerialNumber, settingsJson);

            return settingsJson;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading compute settings for {Serial}", DeviceContext.SerialNumber);
            return null;
        }
    }

    /// <summary>
    /// Engine callback for cloud-side changes; updates are discarded, not queued, while the
    /// busy-state service reports the device's serial as busy. Compute updates go to the compute
    /// handler. For peripherals, the value is converted or range-checked against its component
    /// definition, expanded into nested JSON for its own source and each mirror path, and sent with
    /// one fire-and-forget call per source. Errors are logged, not thrown to the engine.
    /// </summary>
    private Task OnSettingUpdateFromCloudAsync(string settingName, object? newValue)
    {
        // Drop settings entirely (don't enqueue) while the device is busy.
        var key = DeviceContext.SerialNumber;
        if (_busyStateService.IsBusy(key, out var reason))
        {
            _logger.LogWarning("[Cloud→Device] Setting '{SettingName}' DROPPED for device {Serial} (Id={Id}): device is currently busy. Reason={Reason}",
                settingName, key, Id, reason);
            return Task.CompletedTask;
        }

        _logger.LogInformation("[Cloud→Device] Setting '{SettingName}' changed to '{Value}' for {Serial} (IsPeripheral={IsPeripheral})",
            settingName, newValue, DeviceContext.SerialNumber, DeviceContext.IsPeripheral);

        try
        {
            // Returned directly, so for compute devices the engine's task tracks the BYOM call,
            // whose handler catches its own errors.
            if (!DeviceContext.IsPeripheral)
            {
                // Handle compute device settings
                return HandleComputeSettingUpdateAsync(settingName, newValue);
            }

            // Handle peripheral device settings (sent via gRPC)
            // Find the component definition for this setting
            var componentDefinitions = _deviceDefinitionService.GetComponentDefinitions(DeviceContext.DeviceModel);
            // Lookup uses the exact, case-sensitive name; a setting without a definition is
            // dropped.
            var componentDefinition = componentDefinitions.FirstOrDefault(d => d.Name == settingName);

            if (componentDefinition == null)
            {
                _logger.LogWarning("No component definition found for setting '{SettingName}'", settingName);
                return Task.CompletedTask;
            }

            // Convert value if needed (string -> uint, etc.)
            var convertedValue = newValue;
            // String options are mapped to the unsigned code the device expects. An unknown string
            // falls back to the mapped default string, and to 0 when that also fails or the
            // default is not a string. Other value types, and strings for non-string settings,
            // pass through unchanged.
            if (componentDefinition.Type == "PayloadTypeString" && newValue is string stringValue)
            {
                var intValue = _converterService.MapStringToUInt(settingName, stringValue,
                    componentDefinition.StringMeta?.AvailableOptions, componentDefinition.StringMeta?.AvailableOptionsGrpc);
                if (intValue == null)
                {
                    _logger.LogWarning("Failed to convert string '{Value}' to integer for setting '{SettingName}'. Using default: {Default}",
                        stringValue, settingName, componentDefinition.DefaultValue);
                    intValue = componentDefinition.DefaultValue is string defaultString
                        ? _converterService.MapStringToUInt(settingName, defaultString,
                            componentDefinition.StringMeta?.AvailableOptions, componentDefinition.StringMeta?.AvailableOptionsGrpc) ?? 0
                        : 0;
                }
                convertedValue = intValue.Value;
            }
            else if (componentDefinition.Type == "PayloadTypeUInt32" && newValue is uint uintValue)
            {
                // Validate range
                if (componentDefinition.UInt32Meta != null &&
                    !_converterService.ValidateUInt32(settingName, uintValue,
                        componentDefinition.UInt32Meta.Min, componentDefinition.UInt32Meta.Max))
                {
                    // An out-of-range uint aborts the whole update, mirrors included. The check
                    // runs only when the value is already a uint and range metadata exists;
                    // otherwise the value is sent as is.
                    _logger.LogWarning("Value {Value} out of range [{Min}-{Max}] for setting '{SettingName}'. Rejecting update.",
                        uintValue, componentDefinition.UInt32Meta.Min, componentDefinition.UInt32Meta.Max, settingName);
                    return Task.CompletedTask;
                }
            }

            // Build JSON for the setting update
            // Example: "audio.input.doorMic.alwaysOn" -> { "audio": { "input": { "doorMic": { "alwaysOn": value } } } }
            var parts = settingName.Split('.');
            // Checked after conversion, so a one-part name is rejected here even though
            // BuildSettingsDictionary would accept it.
            if (parts.Length < 2)
            {
                _logger.LogWarning("Invalid setting name format '{SettingName}' - expected at least 'section.setting'", settingName);
                return Task.CompletedTask;
            }

            // Payloads are grouped by source, ignoring case, so the main path and any mirrors
            // bound for the same source share one JSON document and one gRPC call. Example: main
            // path on primary and one mirror on uvc give two sends.
            var settingsPayloads = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
            AddSettingPayload(settingsPayloads, GetSettingsSource(componentDefinition), settingName, convertedValue);

            // === HANDLE MIRROR WRITE PATHS ===
            // If this setting has mirror paths, write the same value to those paths too
            if (componentDefinition.MirrorWritePaths != null)
            {
                _logger.LogDebug("Setting '{SettingName}' has {Count} mirror paths defined. Processing mirrors.",
                    settingName, componentDefinition.MirrorWritePaths.Count);

                foreach (var mirrorPath in componentDefinition.MirrorWritePaths)
                {
                    // Each mirror receives the main setting's already converted value, not a
                    // conversion of its own.
                    var mirrorParts = mirrorPath.Split('.');
                    if (mirrorParts.Length < 2)
                    {
                        _logger.LogWarning("Invalid mirror path format '{MirrorPath}' for setting '{SettingName}'", mirrorPath, settingName);
                        continue;
                    }

                    // Use the mirror path's own settings source when it has a component definition
                    var mirrorDef = componentDefinitions.FirstOrDefault(d => d.Name == mirrorPath);
                    // A mirror with no definition of its own inherits the main setting's source.
                    var mirrorSource = mirrorDef != null
                        ? GetSettingsSource(mirrorDef)
                        : GetSettingsSource(componentDefinition);

                    AddSettingPayload(settingsPayloads, mirrorSource, mirrorPath, convertedValue);
                }
            }

            // Each send carries the main setting name, which SendSettingsUpdate uses only in its
            // logs.
            foreach (var (source, payload) in settingsPayloads)
            {
                var settingsJson = JsonSerializer.Serialize(payload);
                _logger.LogDebug("Sending {Source} settings JSON to device: {Json}", source, settingsJson);
                SendSettingsUpdate(source, settingName, settingsJson);
            }

            _logger.LogInformation("Setting '{SettingName}' request sent to device {Serial} (fire-and-forget)",
                settingName, DeviceContext.SerialNumber);
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Failures while building payloads are logged and reported as a completed task.
            // Failures of the sends themselves are handled inside SendSettingsUpdate.
            _logger.LogError(ex, "Error setting {SettingName} on device {Serial}", settingName, DeviceContext.SerialNumber);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A blank or whitespace SettingsSource means the primary source.
    /// </summary>
    private static string GetSettingsSource(ComponentDefinition componentDefinition)
    {
        return string.IsNullOrWhiteSpace(componentDefinition.SettingsSource)
            ? SettingSources.Primary
            : componentDefinition.SettingsSource;
    }

    /// <summary>
    /// Adds one setting path to the payload of its source, creating that payload with an
    /// OrdinalIgnoreCase comparer on first use. The merged result is copied back into the same
    /// instance, so the dictionary stored in settingsPayloads is the one that grows.
    /// </summary>
    private void AddSettingPayload(
        Dictionary<string, Dictionary<string, object?>> settingsPayloads,
        string source,
        string settingName,
        object? grpcValue)
    {
        if (!settingsPayloads.TryGetValue(source, out var payload))
        {
            payload = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            settingsPayloads[source] = payload;
        }

        var settingsDictionary = BuildSettingsDictionary(settingName, grpcValue);
        var mergedPayload = (Dictionary<string, object?>)MergeDictionaries(payload, settingsDictionary)!;
        payload.Clear();
        foreach (var kvp in mergedPayload)
        {
            payload[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// Starts the gRPC write on the thread pool and returns at once; nothing awaits the task, so
    /// every outcome is only logged. The call uses CancellationToken.None with a 60-second timeout,
    /// so stopping the agent does not cancel a write in progress. A UVC source uses the UVC client,
    /// and any other source string goes to the primary client.
    /// </summary>
    private void SendSettingsUpdate(string source, string settingName, string settingsJson)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var grpcOperationTimeout = TimeSpan.FromSeconds(60);
                UsbManager.SetSettingsResponse? response;
                if (string.Equals(source, SettingSources.Uvc, StringComparison.OrdinalIgnoreCase))
                {
                    var uvcResult = await _uvcGrpcClient.SetSettingsAsync(DeviceContext.SerialNumber, settingsJson, CancellationToken.None, grpcOperationTimeout).ConfigureAwait(false);
                    LogSettingsUpdateResult(source, settingName, uvcResult.Success, uvcResult.Error);
                    return;
                }

                response = await _grpcClient.SetSettingsAsync(DeviceContext.SerialNumber, settingsJson, CancellationToken.None, grpcOperationTimeout).ConfigureAwait(false);
                // A null response counts as a failure with no error text.
                LogSettingsUpdateResult(source, settingName, response?.Success ?? false, response?.Error);
            }
            catch (RpcException rpcEx) when (rpcEx.StatusCode == StatusCode.DeadlineExceeded)
            {
                // Deadline exceeded is expected - device reboots after receiving settings
                // The setting was likely applied, but device didn't respond before reboot
                _logger.LogInformation("Setting '{SettingName}' sent to {Source} settings (device may have rebooted, verification pending)",
                    settingName, source);
            }
            catch (RpcException rpcEx) when (rpcEx.StatusCode == StatusCode.Unavailable)
            {
                // Unavailable is also expected during reboot
                _logger.LogInformation("Setting '{SettingName}' sent to {Source} settings (device temporarily unavailable)",
                    settingName, source);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error applying setting '{SettingName}' to {Source} device settings for {Serial}",
                    settingName, source, DeviceContext.SerialNumber);
            }
        });
    }

    /// <summary>
    /// A failure without error text is logged as "Unknown error".
    /// </summary>
    private void LogSettingsUpdateResult(string source, string settingName, bool success, string? error)
    {
        if (success)
        {
            _logger.LogInformation("Setting '{SettingName}' successfully applied to {Source} device settings for {Serial}",
                settingName, source, DeviceContext.SerialNumber);
            return;
        }

        _logger.LogWarning("Setting '{SettingName}' sent to {Source} settings but response indicates failure: {Error}",
            settingName, source, error ?? "Unknown error");
    }

    /// <summary>
    /// Wraps the compute dispatch so no exception reaches the engine callback.
    /// </summary>
    private async Task HandleComputeSettingUpdateAsync(string settingName, object? newValue)
    {
        try
        {
            _logger.LogInformation("[Cloud→Compute] Applying compute setting '{SettingName}' = '{Value}' for {Serial}",
                settingName, newValue, DeviceContext.SerialNumber);

            await ApplyComputeSettingAsync(settingName, newValue).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling compute setting update for '{SettingName}' on {Serial}",
                settingName, DeviceContext.SerialNumber);
        }
    }

    /// <summary>
    /// Dispatch ignores case through ToLowerInvariant; only "byom" is recognised, and any other
    /// name is logged and ignored.
    /// </summary>
    private Task ApplyComputeSettingAsync(string settingName, object? newValue)
    {
        // Apply compute settings using specialized services
        return settingName.ToLowerInvariant() switch
        {
            "byom" => ApplyBYOMSettingAsync(newValue),
            _ => UnknownComputeSettingAsync(settingName, newValue)
        };
    }

    /// <summary>
    /// A bool is used as is. A string goes through bool.TryParse first, which accepts "true" or
    /// "false" in any case; failing that, only "1" is true. An int or long is true when nonzero,
    /// and null or any other type counts as false, which disables. For example "True" gives true,
    /// while "0" and "yes" give false.
    /// </summary>
    private async Task ApplyBYOMSettingAsync(object? newValue)
    {
        // Value is expected to be a bool; strings and integers are also interpreted.
        var enabled = newValue switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var parsed) => parsed,
            string s => s == "1",
            int i => i != 0,
            long l => l != 0,
            _ => false
        };

        // Surface non-bool inputs; the engine callback is expected to deliver a bool.
        if (newValue is not bool)
        {
            _logger.LogWarning(
                "[BYOM] Unexpected value type '{Type}' for BYOM setting (value='{Value}'). " +
                "Interpreted as {Interpreted}. Expected a bool from the BWP engine callback.",
                newValue?.GetType().Name ?? "null", newValue, enabled);
        }

        _logger.LogInformation("[BYOM] Received toggle: Enabled={Enable} for {Serial}.", enabled, DeviceContext.SerialNumber);

        bool success;
        // The BYOM service reports success as a bool; a false result is logged as an error and not
        // retried.
        if (enabled)
        {
            success = await _byomService.EnableBYOMAsync().ConfigureAwait(false);
        }
        else
        {
            success = await _byomService.DisableBYOMAsync().ConfigureAwait(false);
        }

        if (success)
        {
            _logger.LogInformation("[BYOM] BYOM mode successfully {Action} for {Serial}.",
                enabled ? "enabled" : "disabled", DeviceContext.SerialNumber);
        }
        else
        {
            _logger.LogError("[BYOM] Failed to {Action} BYOM mode for {Serial}. Check ByomService logs for details.",
                enabled ? "enable" : "disable", DeviceContext.SerialNumber);
        }
    }

    private Task UnknownComputeSettingAsync(string settingName, object? newValue)
    {
        _logger.LogWarning("[Cloud→Compute] Unrecognised compute setting '{SettingName}' = '{Value}' for {Serial}. Ignoring.",
            settingName, newValue, DeviceContext.SerialNumber);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called once per successful initialization; the first loop tick comes one interval after
    /// start, the initial tick being issued separately by InitializeEngineAsync.
    /// </summary>
    private void StartTickLoop()
    {
        _tickLoopCts = new CancellationTokenSource();
        _tickLoopTask = Task.Run(() => TickLoopAsync(_tickLoopCts.Token));
        _logger.LogDebug("Engine tick loop started for {Serial}", DeviceContext.SerialNumber);
    }

    /// <summary>
    /// Cancels the loop and blocks the caller for up to two seconds while it finishes; if it takes
    /// longer, the method moves on and disposes the source anyway. When no loop was started, only
    /// the log line runs.
    /// </summary>
    private void StopTickLoopSync()
    {
        if (_tickLoopCts != null)
        {
            _tickLoopCts.Cancel();
            try
            {
                _tickLoopTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                // Expected on cancel
            }
            catch (ObjectDisposedException)
            {
                // Tick loop may have been disposed already
            }
            _tickLoopCts.Dispose();
            _tickLoopCts = null;
        }
        _logger.LogDebug("Engine tick loop stopped for {Serial}", DeviceContext.SerialNumber);
    }

    /// <summary>
    /// Ticks every second until cancelled, passing the interval as the elapsed time, and skips
    /// ticks while the engine is absent or not initialized. A tick error is logged and the loop
    /// continues, so a lasting fault logs about once per interval. Cancellation during the delay
    /// ends the loop.
    /// </summary>
    private async Task TickLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TickIntervalMs, ct).ConfigureAwait(false);

                if (_engineWrapper != null && _engineInitialized)
                {
                    _engineWrapper.Tick(TickIntervalMs);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in engine tick loop for {Serial}", DeviceContext.SerialNumber);
            }
        }
    }

    /// <summary>
    /// Called when a device setting changes.
    /// Updates the engine with the new value.
    /// </summary>
    public void OnDeviceSettingChanged(string settingName, object? newValue)
    {
        // Device-to-engine path: changes arriving before initialization or after stopping are
        // dropped without logging.
        if (_engineWrapper != null && _engineInitialized)
        {
            _engineWrapper.UpdateSettingValue(settingName, newValue);
            _logger.LogDebug("[Device→Cloud] Setting '{SettingName}' changed to '{Value}'", settingName, newValue);
        }
    }

    /// <summary>
    /// Opens only the primary watch stream, and the UVC fields are reset to null. UVC-sourced
    /// settings are therefore read only in the initialization snapshot and are not watched here.
    /// </summary>
    private void StartSettingsWatchStreams()
    {
        var componentDefinitions = _deviceDefinitionService.GetComponentDefinitions(DeviceContext.DeviceModel);

        StartSettingsWatchStream(
            _grpcClient,
            "primary",
            GetComponentDefinitionsBySource(componentDefinitions, SettingSources.Primary),
            out _settingsWatchCts,
            out _settingsWatchTask);

        _uvcSettingsWatchCts = null;
        _uvcSettingsWatchTask = null;

        if (GetComponentDefinitionsBySource(componentDefinitions, SettingSources.Uvc).Count > 0)
        {
            _logger.LogInformation(
                "Skipping uvc settings watch stream for {Serial} because the UVC gRPC service does not expose WatchSettings.",
                DeviceContext.SerialNumber);
        }
    }

    /// <summary>
    /// When the source has no mapped definitions, both outputs stay null and no stream opens.
    /// Otherwise the stream runs on the thread pool, and each event is matched against the
    /// definition list captured here.
    /// </summary>
    private void StartSettingsWatchStream(
        IGrpcClient grpcClient,
        string sourceName,
        IReadOnlyList<ComponentDefinition> componentDefinitions,
        out CancellationTokenSource? settingsWatchCts,
        out Task? settingsWatchTask)
    {
        settingsWatchCts = null;
        settingsWatchTask = null;

        if (componentDefinitions.Count == 0)
        {
            _logger.LogDebug(
                "Skipping {Source} settings watch stream for {Serial} because no mapped settings are configured.",
                sourceName,
                DeviceContext.SerialNumber);
            return;
        }

        settingsWatchCts = new CancellationTokenSource();
        var ct = settingsWatchCts.Token;

        settingsWatchTask = Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("Starting {Source} settings watch stream for device {Serial}", sourceName, DeviceContext.SerialNumber);

                // Consumes events until the server ends the stream or the token is cancelled;
                // nothing here reopens the stream after it ends or fails.
                await foreach (var settingsEvent in grpcClient.WatchSettingsAsync(DeviceContext.SerialNumber, ct))
                {
                    try
                    {
                        // The per-event try keeps one bad event from ending the stream.
                        ProcessSettingsEvent(settingsEvent, sourceName, componentDefinitions);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing {Source} settings event for {Serial}", sourceName, DeviceContext.SerialNumber);
                    }
                }

                _logger.LogInformation("{Source} settings watch stream ended for device {Serial}", sourceName, DeviceContext.SerialNumber);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Treated as a normal stop only when this stream's own token requested it; any
                // other OperationCanceledException falls through to the failure branch.
                _logger.LogInformation("{Source} settings watch stream cancelled for device {Serial}", sourceName, DeviceContext.SerialNumber);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Source} settings watch stream failed for device {Serial}", sourceName, DeviceContext.SerialNumber);
            }
        }, ct);
    }

    /// <summary>
    /// Matches the event's JSON against the source's definitions and forwards each matched value to
    /// OnDeviceSettingChanged under its definition name. A null event or empty JSON is logged and
    /// ignored, and an error from matching discards the whole event.
    /// </summary>
    private void ProcessSettingsEvent(
        UsbManager.SettingsEvent? settingsEvent,
        string sourceName,
        IReadOnlyList<ComponentDefinition> componentDefinitions)
    {
        if (settingsEvent == null || string.IsNullOrEmpty(settingsEvent.SettingsJson))
        {
            _logger.LogWarning("Received empty {Source} settings event for {Serial}", sourceName, DeviceContext.SerialNumber);
            return;
        }

        _logger.LogDebug("[Device→Cloud] {Source} settings changed for {Serial}, processing update", sourceName, DeviceContext.SerialNumber);

        try
        {
            var matchedSettings = _settingsMatchingService.MatchSettings(settingsEvent.SettingsJson, componentDefinitions);
            foreach (var matchedSetting in matchedSettings)
            {
                var settingName = matchedSetting.Definition.Name;
                var value = matchedSetting.Value;

                _logger.LogInformation("[Device→Cloud] {Source} setting '{SettingName}' changed to '{Value}' on device {Serial}",
                    sourceName, settingName, value, DeviceContext.SerialNumber);

                OnDeviceSettingChanged(settingName, value);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error parsing {Source} settings event JSON for {Serial}", sourceName, DeviceContext.SerialNumber);
        }
    }

    /// <summary>
    /// Both pairs are stopped, but the UVC pair is null, so its call only logs.
    /// </summary>
    private void StopSettingsWatchStreams()
    {
        StopSettingsWatchStream(ref _settingsWatchCts, ref _settingsWatchTask, "primary");
        StopSettingsWatchStream(ref _uvcSettingsWatchCts, ref _uvcSettingsWatchTask, "uvc");
    }

    /// <summary>
    /// Cancels, waits up to two seconds, then disposes and nulls both fields through ref, so the
    /// agent's own fields are cleared. A null source only logs.
    /// </summary>
    private void StopSettingsWatchStream(ref CancellationTokenSource? settingsWatchCts, ref Task? settingsWatchTask, string sourceName)
    {
        if (settingsWatchCts != null)
        {
            settingsWatchCts.Cancel();
            try
            {
                settingsWatchTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException)
            {
                // Expected on cancel
            }
            catch (ObjectDisposedException)
            {
                // Cancellation source already disposed
            }
            settingsWatchCts.Dispose();
            settingsWatchCts = null;
            settingsWatchTask = null;
        }
        _logger.LogDebug("{Source} settings watch stream stopped for {Serial}", sourceName, DeviceContext.SerialNumber);
    }
}
