/*
 * Drives a native device engine through P/Invoke, with .NET supplying the engine's persistence,
 * UUID and logging callbacks. Initialize marshals configuration strings and callback pointers into
 * unmanaged memory and creates the engine handle. ConnectToNats, RegisterDeviceSettings, Tick and
 * UpdateSettingValue then work against that handle. RegisterDeviceSettings builds setting
 * components from a settings JSON, creates one entity, attaches the components and registers it
 * inside a start/conclude bracket, unwinding native state if any step fails. Each unmanaged block
 * is held in a field until a Free helper or Dispose releases it, and the logging callback is
 * static state shared by every instance.
 */
using Welvitec.AgentManager.Service.Engine.Configuration;
using Welvitec.AgentManager.Service.Engine.Components;
using Welvitec.AgentManager.Service.Engine.Interop;
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Welvitec.AgentManager.Service.Engine.Models;
using Welvitec.AgentManager.Service.Engine.Persistence;
using Microsoft.Extensions.Logging;
using Google.Protobuf;
using System.Runtime.InteropServices;

namespace Welvitec.AgentManager.Service.Engine
{
    /// <summary>
    /// Wrapper around the native BWP Device Engine with full entity component architecture.
    /// Manages initialization, entity/component creation, and cleanup.
    /// </summary>
    public class BwpDeviceEngineWrapper : IDisposable
    {
        private readonly ILogger _logger;
        private readonly EngineConfiguration _config;
        /// <summary>
        /// Supplies the save and load callbacks handed to the native engine; it is built in the
        /// constructor and disposed last in Dispose.
        /// </summary>
        private readonly EntityReportPersistence _persistence;
        private readonly IDeviceDefinitionService _deviceDefinitionService;
        private readonly ISettingsMatchingService _settingsMatchingService;
        private readonly IComponentFactory _componentFactory;

        /// <summary>
        /// Zero until Initialize succeeds and again after Dispose; every public method that calls
        /// the engine checks it first.
        /// </summary>
        private nint _engineHandle;
        /// <summary>
        /// Each wrapper holds at most one entity. CreateEntity sets it, and the registration
        /// failure path and Dispose destroy it and zero it.
        /// </summary>
        private nint _entityHandle;
        /// <summary>
        /// Set at the start of Dispose so a second call returns at once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// True only between a successful native create and Dispose.
        /// </summary>
        private bool _isInitialized;

        // Callback delegates (kept alive for native callback lifetime)
        private BwpDeviceEngineInterop.SaveDataCallback? _saveCallback;
        private BwpDeviceEngineInterop.LoadDataCallback? _loadCallback;
        /// <summary>
        /// Built from the instance method GenerateUuid, so the delegate also keeps this wrapper
        /// reachable while the field holds it.
        /// </summary>
        private BwpDeviceEngineInterop.UuidGeneratorCallback? _uuidGeneratorCallback;

        // Native memory pointers
        private nint _callbacksPtr;
        /// <summary>
        /// The engine config and callbacks struct point into these strings, so they must stay
        /// allocated for as long as the engine exists; FreeInitializationMemory releases them.
        /// </summary>
        private nint _engineTypePtr;
        private nint _versionPtr;
        private nint _engineIdPtr;
        private nint _deviceIdPtr;
        /// <summary>
        /// Entity buffers released by FreeEntityMemory, after entity creation fails, after a failed
        /// registration, or in Dispose.
        /// </summary>
        private nint _entityDataPtr;
        private nint _entityAppKeyPtr;
        private nint _entityConformancesPtr;
        /// <summary>
        /// Holds each conformance string separately, because the unmanaged array only stores copies
        /// of these addresses; freeing walks this array.
        /// </summary>
        private nint[]? _entityConformanceStringPtrs;
        /// <summary>
        /// Replaced on each ConnectToNats call and freed by FreeNatsMemory.
        /// </summary>
        private nint _natsUrlPtr;
        private nint _natsNamePtr;
        private nint _engineConfigPtr;

        // Global logging (must be set up before engine creation)
        private static readonly object _logInitLock = new();
        /// <summary>
        /// Read once without the lock as a fast path and again under the lock, so only one caller
        /// registers the native callback.
        /// </summary>
        private static bool _logInitialized;
        private static BwpDeviceEngineInterop.LogCallback? _globalLogCallback;  // Must be static to survive GC
        /// <summary>
        /// Captured by the static callback. The first logger passed here serves all later
        /// instances, since later calls return early.
        /// </summary>
        private static ILogger? _globalLogger;

        /// <summary>
        /// Initializes global logging callback. Must be called ONCE before the first engine is created.
        /// This routes all native BWP Device Engine logs through the .NET ILogger.
        /// </summary>
        /// <param name="logger">The logger to route native logs through</param>
        /// <param name="level">Minimum log level from native code (default: Info)</param>
        public static void InitializeGlobalLogging(ILogger logger, BwpDeviceEngineInterop.LogLevel level = BwpDeviceEngineInterop.LogLevel.Info)
        {
            // Fast path: logging is already set up, so the lock is skipped.
            if (_logInitialized)
            {
                return;
            }

            lock (_logInitLock)
            {
                // Re-checked under the lock, because another thread may have finished setup
                // between the first check and taking the lock.
                if (_logInitialized)
                {
                    return;
                }

                // Throws before any state changes, so a null logger leaves logging uninitialized
                // and a later call can still set it up.
                _globalLogger = logger ?? throw new ArgumentNullException(nameof(logger));

                // Create static callback that routes to logger (static to prevent GC)
                _globalLogCallback = (logLevel, levelStringPtr, messagePtr) =>
                {
                    // The native side passes an ANSI C string; a null pointer becomes an empty
                    // message rather than an exception.
                    var message = Marshal.PtrToStringAnsi(messagePtr) ?? "";

                    // Error, Warning and Debug map to matching ILogger levels; any other value,
                    // Info included, is logged as Information.
                    switch (logLevel)
                    {
                        case BwpDeviceEngineInterop.LogLevel.Error:
                            _globalLogger.LogError("[BWP-Engine] {Message}", message);
                            break;
                        case BwpDeviceEngineInterop.LogLevel.Warning:
                            _globalLogger.LogWarning("[BWP-Engine] {Message}", message);
                            break;
                        case BwpDeviceEngineInterop.LogLevel.Debug:
                            _globalLogger.LogDebug("[BWP-Engine] {Message}", message);
                            break;
                        default:
                            _globalLogger.LogInformation("[BWP-Engine] {Message}", message);
                            break;
                    }
                };

                // Register with native library
                BwpDeviceEngineInterop.bwp_deveng_set_log_fn(_globalLogCallback);
                // Sets the native minimum level after the sink exists. Messages below it are
                // filtered natively and never reach the callback.
                BwpDeviceEngineInterop.bwp_deveng_set_log_level(level);

                // Set only after both native calls return, so an exception from either leaves the
                // flag false.
                _logInitialized = true;
                logger.LogInformation("BWP Device Engine global logging initialized (level: {Level})", level);
            }
        }

        /// <summary>
        /// Indicates whether the engine is initialized and ready.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Indicates whether the engine is connected to NATS.
        /// </summary>
        public bool IsNatsConnected
        {
            // Queries the native client on each read instead of caching, so the value reflects the
            // live connection.
            get
            {
                // With no engine handle there is nothing to query, so false is returned.
                if (_engineHandle == nint.Zero) return false;
                // False both when the query call fails and when it reports zero; any nonzero flag
                // counts as connected.
                return BwpDeviceEngineInterop.bwp_deveng_nats_client_is_connected(_engineHandle, out var isConnected) == BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS && isConnected != 0;
            }
        }

        // Component and entity management
        private readonly List<ISettingComponent> _components = new();
        /// <summary>
        /// Every UUID string handed to the native side stays allocated until Dispose, so this list
        /// grows by one entry per generated UUID.
        /// </summary>
        private readonly List<nint> _allocatedUuidPtrs = new();
        /// <summary>
        /// Guards the UUID list between additions from GenerateUuid and the release in
        /// FreeUuidMemory.
        /// </summary>
        private readonly object _uuidLock = new();

        /// <summary>
        /// Initializes a new instance of the BwpDeviceEngineWrapper class.
        /// Call Initialize() to create the native engine instance.
        /// </summary>
        public BwpDeviceEngineWrapper(
            EngineConfiguration config,
            ILogger logger,
            IDeviceDefinitionService deviceDefinitionService,
            ISettingsMatchingService settingsMatchingService,
            IComponentFactory componentFactory)
        {
            // Every dependency is checked for null up front, so a wrapper is never half-built.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _deviceDefinitionService = deviceDefinitionService ?? throw new ArgumentNullException(nameof(deviceDefinitionService));
            _settingsMatchingService = settingsMatchingService ?? throw new ArgumentNullException(nameof(settingsMatchingService));
            _componentFactory = componentFactory ?? throw new ArgumentNullException(nameof(componentFactory));
            // Persistence reads its directory from the configuration once, at construction.
            _persistence = new EntityReportPersistence(config.GetPersistenceDirectory(), logger, true);
        }

        /// <summary>
        /// Initializes the native BWP Device Engine with the configured settings.
        /// Sets up persistence callbacks and creates the engine instance.
        /// </summary>
        public void Initialize()
        {
            // A repeat call logs and returns without allocating anything, so the existing handle
            // and buffers are untouched.
            if (_isInitialized)
            {
                _logger.LogWarning("Engine already initialized for device {DeviceId}", _config.DeviceId);
                return;
            }

            _logger.LogInformation("Initializing BWP Device Engine for device {DeviceId} (Serial: {Serial})",
                _config.DeviceId, _config.SerialNumber);

            // Ensure global logging is initialized before engine creation
            InitializeGlobalLogging(_logger);

            // Create callbacks
            _saveCallback = _persistence.GetSaveCallback();
            // The delegates are stored in fields before their function pointers are taken, because
            // a function pointer alone does not keep its delegate from being garbage collected.
            _loadCallback = _persistence.GetLoadCallback();
            _uuidGeneratorCallback = GenerateUuid;

            // The context is zero; the callbacks work from state captured in their delegates
            // instead.
            var callbacks = new BwpDeviceEngineInterop.Callbacks
            {
                context = nint.Zero,
                uuid_generator = Marshal.GetFunctionPointerForDelegate(_uuidGeneratorCallback),
                save_data = Marshal.GetFunctionPointerForDelegate(_saveCallback),
                load_data = Marshal.GetFunctionPointerForDelegate(_loadCallback)
            };

            // Allocate callbacks structure
            _callbacksPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BwpDeviceEngineInterop.Callbacks>());
            // fDeleteOld is false because the block was just allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(callbacks, _callbacksPtr, false);

            // Allocate strings
            _engineTypePtr = Marshal.StringToHGlobalAnsi(_config.EngineType);
            // ANSI null-terminated copies that the config struct points to; they live until
            // FreeInitializationMemory.
            _engineIdPtr = Marshal.StringToHGlobalAnsi(_config.EngineId);
            _deviceIdPtr = Marshal.StringToHGlobalAnsi(_config.DeviceId);

            // Create engine configuration
            var config = new BwpDeviceEngineInterop.Config
            {
                engine_type = _engineTypePtr,
                engine_id = _engineIdPtr,
                device_id = _deviceIdPtr,
                callbacks = _callbacksPtr
            };

            // The config struct itself goes into unmanaged memory, and its address, not a copy, is
            // passed to the create call.
            _engineConfigPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BwpDeviceEngineInterop.Config>());
            Marshal.StructureToPtr(config, _engineConfigPtr, false);

            // Create engine
            var result = BwpDeviceEngineInterop.bwp_deveng_create(_engineConfigPtr, out _engineHandle);

            // On failure every block allocated above is released and _isInitialized stays false,
            // so a later Initialize allocates afresh.
            if (result != BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS)
            {
                FreeInitializationMemory();
                throw new InvalidOperationException($"Failed to create BWP Device Engine. Result: {result}");
            }

            _isInitialized = true;
            _logger.LogInformation("BWP Device Engine created successfully for {DeviceId}", _config.DeviceId);
        }

        /// <summary>
        /// Generates a unique UUID string using .NET's Guid.NewGuid().
        /// The returned pointer is tracked and freed when the wrapper is disposed.
        /// </summary>
        /// <param name="context">Context pointer (unused)</param>
        /// <returns>Pointer to a UUID string (native_uint8_t*)</returns>
        private nint GenerateUuid(nint context)
        {
            // All exceptions are caught because this runs as a native callback; failure is
            // reported as a zero pointer.
            try
            {
                // The D format gives 36 characters: 32 hex digits in groups of 8-4-4-4-12 with
                // hyphens. As ANSI that is 37 bytes with the terminator.
                var uuid = Guid.NewGuid().ToString("D");
                var ptr = Marshal.StringToHGlobalAnsi(uuid);

                // Track this pointer for cleanup
                lock (_uuidLock)
                {
                    // The pointer is recorded before it is returned, so it is freed in Dispose
                    // whatever the native side does with it.
                    _allocatedUuidPtrs.Add(ptr);
                }

                _logger.LogDebug("Generated UUID: {Uuid}", uuid);
                return ptr;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to generate UUID");
                return nint.Zero;
            }
        }

        /// <summary>
        /// Connects the engine to NATS server.
        /// </summary>
        /// <returns>True if connection succeeded, false otherwise</returns>
        public bool ConnectToNats()
        {
            // Returns false instead of throwing, so callers can treat NATS as optional.
            if (!_isInitialized || _engineHandle == nint.Zero)
            {
                _logger.LogWarning("Cannot connect to NATS - engine not initialized");
                return false;
            }

            // Starts from the native default settings and overwrites only the url and name.
            var natsConfig = BwpDeviceEngineInterop.bwp_deveng_nats_config_default();
            // A reconnect first frees the strings of the previous call.
            FreeNatsMemory();
            // Held in a field, not a local, so the string outlives the connect call and is freed
            // on the next connect or in Dispose.
            _natsUrlPtr = Marshal.StringToHGlobalAnsi(_config.NatsUrl);
            // A null or empty connection name is passed as a zero pointer, not as an empty string.
            _natsNamePtr = string.IsNullOrEmpty(_config.NatsConnectionName)
                ? nint.Zero
                : Marshal.StringToHGlobalAnsi(_config.NatsConnectionName);

            natsConfig.url = _natsUrlPtr;
            natsConfig.name = _natsNamePtr;

            // The config is passed by reference to the native connect call.
            var result = BwpDeviceEngineInterop.bwp_deveng_nats_client_connect(_engineHandle, ref natsConfig);

            if (result == BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS)
            {
                _logger.LogInformation("Engine connected to NATS at {Url}", _config.NatsUrl);
                return true;
            }
            else
            {
                // Failure is not fatal: the strings stay allocated and the engine keeps ticking
                // without NATS.
                _logger.LogWarning("Failed to connect engine to NATS at {Url}. Engine will continue without NATS.", _config.NatsUrl);
                return false;
            }
        }

        /// <summary>
        /// Disconnects the engine from NATS server.
        /// </summary>
        /// <returns>True if disconnection succeeded, false otherwise</returns>
        public bool DisconnectFromNats()
        {
            // Without an engine there is nothing to disconnect, so false is returned.
            if (!_isInitialized || _engineHandle == nint.Zero)
            {
                return false;
            }

            // Only the native result decides the return value; the NATS strings are kept until the
            // next connect or Dispose.
            var result = BwpDeviceEngineInterop.bwp_deveng_nats_client_disconnect(_engineHandle);
            return result == BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS;
        }

        /// <summary>
        /// Tells the engine a device has arrived. Engine will create and conclude entity registration.
        /// </summary>
        public void RegisterDeviceSettings(string settingsJson, SettingUpdateCallbackAsync updateCallback)
        {
            // Unlike Tick and the NATS methods, this throws, because registration cannot proceed
            // without an engine.
            if (!_isInitialized || _engineHandle == nint.Zero)
            {
                throw new InvalidOperationException("Engine not initialized");
            }

            // Device model comes from config (set during instantiation)
            var deviceModel = _config.DeviceModel;

            // Create components from the settings JSON response
            _logger.LogInformation("Creating device components for {DeviceModel}", deviceModel);
            // Components are built before the entity. If no definitions or matched settings exist,
            // the entity is still created and registered with zero components.
            CreateComponentsFromSettingsJson(settingsJson, deviceModel, updateCallback);

            // Get device definition including conformances
            var deviceDef = _deviceDefinitionService.GetDeviceDefinition(deviceModel);
            // Without a device definition, the model alone is the single conformance; for example,
            // model "X" gives the array ["X"].
            var conformances = deviceDef?.Conformances.ToArray() ?? new[] { deviceModel };

            // Create entity with conformances and add components
            CreateEntity(deviceModel, conformances);

            // Add all components to entities and register
            foreach (var comp in _components)
            {
                // Components whose native handle is zero are not attached, though they stay in the
                // list.
                if (comp.Handle != nint.Zero)
                {
                    BwpDeviceEngineInterop.bwp_deveng_entity_add_component(_entityHandle, comp.Handle);
                }
            }

            // Records whether the start call succeeded, so the catch block concludes only a
            // bracket that was actually opened.
            var bracketStarted = false;
            try
            {
                _logger.LogDebug("Starting entity registration bracket...");
                // Start, register and conclude must run in this order; each failing result is
                // turned into an exception handled below.
                var startResult = BwpDeviceEngineInterop.bwp_deveng_start_entity_registration_change(_engineHandle);
                if (startResult != BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS)
                {
                    throw new InvalidOperationException($"Failed to start entity registration. Result: {startResult}");
                }
                // Set only after a successful start; a failed start throws before this line, so
                // the catch skips the conclude call.
                bracketStarted = true;

                _logger.LogDebug("Registering entity with {Count} components", _components.Count);
                // Registers the entity built by CreateEntity, with the components attached above.
                var result = BwpDeviceEngineInterop.bwp_deveng_register_entity(_engineHandle, _entityHandle);
                if (result != BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS)
                {
                    throw new InvalidOperationException($"Failed to register entity. Result: {result}");
                }

                _logger.LogDebug("Concluding entity registration bracket...");
                // A failing conclude also throws, so the catch tries a second conclude before
                // destroying the entity.
                var concludeResult = BwpDeviceEngineInterop.bwp_deveng_conclude_entity_registration_change(_engineHandle);
                if (concludeResult != BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS)
                {
                    throw new InvalidOperationException($"Failed to conclude entity registration. Result: {concludeResult}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Entity registration bracket failed for {DeviceModel}. Cleaning up native resources.", deviceModel);

                // Only a bracket that was opened is closed, leaving the engine out of a
                // half-finished registration change.
                if (bracketStarted)
                {
                    try
                    {
                        _logger.LogDebug("Attempting to conclude registration bracket after failure...");
                        // The result is not checked; this is a best-effort close, and any
                        // exception is only logged.
                        BwpDeviceEngineInterop.bwp_deveng_conclude_entity_registration_change(_engineHandle);
                    }
                    catch (Exception concludeEx)
                    {
                        _logger.LogWarning(concludeEx, "Failed to conclude registration bracket during cleanup for {DeviceModel}", deviceModel);
                    }
                }

                // The entity is destroyed and its handle zeroed, so Dispose will not destroy it
                // again.
                if (_entityHandle != nint.Zero)
                {
                    try
                    {
                        BwpDeviceEngineInterop.bwp_deveng_entity_destroy(_entityHandle);
                    }
                    catch (Exception destroyEx)
                    {
                        _logger.LogWarning(destroyEx, "Failed to destroy entity during cleanup for {DeviceModel}", deviceModel);
                    }
                    _entityHandle = nint.Zero;
                }
                // Frees the entity's protobuf, key and conformance buffers; the helper zeroes each
                // pointer, so Dispose skips them later.
                FreeEntityMemory();

                // Each component is disposed in its own try, so one failure does not stop the
                // rest; clearing the list lets a later call start empty.
                foreach (var comp in _components)
                {
                    try { comp.Dispose(); }
                    catch (Exception disposeEx) { _logger.LogWarning(disposeEx, "Failed to dispose component {SettingName} during cleanup", comp.SettingName); }
                }
                _components.Clear();
                // Rethrows the original exception with its stack after all cleanup.
                throw;
            }

            // Reached only when all three bracket calls succeed.
            _logger.LogInformation("Entity registration complete for {DeviceModel} with {Count} components", deviceModel, _components.Count);
        }

        /// <summary>
        /// Performs a tick operation. Handles NATS message processing and state updates.
        /// </summary>
        /// <param name="elapsedMs">Number of milliseconds that have passed since the last tick call</param>
        /// <returns>True if tick succeeded, false otherwise</returns>
        public bool Tick(uint elapsedMs)
        {
            // Returns false quietly so a tick loop can run before or after the engine's lifetime.
            if (!_isInitialized || _engineHandle == nint.Zero)
            {
                return false;
            }

            // Passes the caller's elapsed time straight to the engine, which does its timed work
            // and message handling in this call.
            var result = BwpDeviceEngineInterop.bwp_deveng_tick(_engineHandle, elapsedMs);
            return result == BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS;
        }

        /// <summary>
        /// Updates a setting component value.
        /// </summary>
        public void UpdateSettingValue(string settingName, object value)
        {
            // Finds the first component whose name matches exactly; if names repeat, only that
            // first one is updated.
            var component = _components.FirstOrDefault(c => c.SettingName == settingName);
            if (component != null)
            {
                // The component does the value change itself; this wrapper only finds it and logs.
                component.UpdateValue(value);
                _logger.LogDebug("Updated setting {SettingName} to {Value}", settingName, value);
            }
            else
            {
                _logger.LogWarning("Setting component not found: {SettingName}", settingName);
            }
        }

        /// <summary>
        /// Creates setting components from JSON data using the settings matching service.
        /// </summary>
        private void CreateComponentsFromSettingsJson(
            string settingsJson,
            string deviceModel,
            SettingUpdateCallbackAsync updateCallback)
        {
            // Any exception is logged and rethrown, so RegisterDeviceSettings stops before
            // creating the entity.
            try
            {
                // Get component definitions for this device type
                var componentDefinitions = _deviceDefinitionService.GetComponentDefinitions(deviceModel);
                // No definitions for the model is a warning, not an error; the caller goes on with
                // no components.
                if (componentDefinitions.Count == 0)
                {
                    _logger.LogWarning("No component definitions found for device model '{DeviceModel}'", deviceModel);
                    return;
                }

                _logger.LogDebug("Found {Count} component definitions for device model '{DeviceModel}'",
                    componentDefinitions.Count, deviceModel);

                // Match settings from JSON to component definitions
                var matchedSettings = _settingsMatchingService.MatchSettings(settingsJson, componentDefinitions);
                // A settings JSON that matches no definition likewise yields no components.
                if (matchedSettings.Count == 0)
                {
                    _logger.LogWarning("No settings matched from gRPC response for device model '{DeviceModel}'", deviceModel);
                    return;
                }

                _logger.LogInformation("Matched {MatchedCount} of {TotalCount} settings for device model '{DeviceModel}'",
                    matchedSettings.Count, componentDefinitions.Count, deviceModel);

                // Create components from matched settings
                var components = _componentFactory.CreateComponents(
                    matchedSettings,
                    deviceModel,
                    _config.SerialNumber,
                    _config.IsPeripheral,
                    updateCallback);

                // Store components for later use
                _components.AddRange(components);

                // Logs the whole list's count, which includes any components still held from an
                // earlier call.
                _logger.LogInformation("Created {Count} components for device model '{DeviceModel}'",
                    _components.Count, deviceModel);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating components from settings JSON for device model '{DeviceModel}'", deviceModel);
                // Rethrows the caught exception so its stack is preserved.
                throw;
            }
        }

        /// <summary>
        /// Creates an entity for a device with the specified conformances.
        /// </summary>
        private void CreateEntity(string deviceModel, string[] conformances)
        {
            // Look up friendly name from device definitions
            var entityFriendlyName = _deviceDefinitionService.GetDeviceDefinition(deviceModel)?.Name ?? deviceModel;

            // The entity message carries only a friendly name: the definition's Name, or the model
            // string when no definition exists.
            var bwpEntity = new BwpEngineApi.Entity
            {
                FriendlyName = entityFriendlyName
            };

            // Serialize protobuf
            var bytes = bwpEntity.ToByteArray();
            // The protobuf bytes go into an unmanaged buffer kept until FreeEntityMemory. Their
            // length is passed separately because the bytes are not null-terminated.
            _entityDataPtr = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, _entityDataPtr, bytes.Length);

            // Create entity app key (the device model)
            _entityAppKeyPtr = Marshal.StringToHGlobalAnsi(deviceModel);

            // Create conformances array
            _entityConformanceStringPtrs = conformances.Select(c => Marshal.StringToHGlobalAnsi(c)).ToArray();
            // One pointer-sized slot per conformance; for example, three conformances on a 64-bit
            // process take 3 × 8 = 24 bytes.
            _entityConformancesPtr = Marshal.AllocHGlobal(IntPtr.Size * conformances.Length);
            // Copies the string addresses into the native array; the strings themselves stay where
            // they are.
            Marshal.Copy(_entityConformanceStringPtrs, 0, _entityConformancesPtr, conformances.Length);

            // Create entity
            var result = BwpDeviceEngineInterop.bwp_deveng_entity_create(
                _entityDataPtr,
                (nuint)bytes.Length,
                _entityAppKeyPtr,
                _entityConformancesPtr,
                (nuint)conformances.Length,
                out _entityHandle);

            // On failure the buffers are freed at once and an exception is thrown, which
            // RegisterDeviceSettings does not catch.
            if (result != BwpDeviceEngineInterop.BWP_DEVENG_RET_SUCCESS)
            {
                FreeEntityMemory();
                throw new InvalidOperationException($"Failed to create entity for {deviceModel}");
            }

            // Reached only after the native create call reports success.
            _logger.LogDebug("Created entity: {FriendlyName}", bwpEntity.FriendlyName);
        }

        /// <summary>
        /// Gets all component IDs registered with the engine.
        /// </summary>
        public IEnumerable<string> GetComponentIds() => _components.Select(c => c.SettingName);


        /// <summary>
        /// Frees entity-specific memory.
        /// </summary>
        private void FreeEntityMemory()
        {
            // Each pointer is zeroed after it is freed, so calling this twice, first in the
            // failure path and then in Dispose, frees nothing twice.
            if (_entityDataPtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_entityDataPtr);
                _entityDataPtr = nint.Zero;
            }
            if (_entityAppKeyPtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_entityAppKeyPtr);
                _entityAppKeyPtr = nint.Zero;
            }
            // The strings are freed through the managed array, then the array is dropped so a
            // later call skips this block.
            if (_entityConformanceStringPtrs != null)
            {
                foreach (var ptr in _entityConformanceStringPtrs)
                {
                    // Zero entries are skipped.
                    if (ptr != nint.Zero)
                        Marshal.FreeHGlobal(ptr);
                }
                _entityConformanceStringPtrs = null;
            }
            // The pointer array goes last; it only held the string addresses freed above.
            if (_entityConformancesPtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_entityConformancesPtr);
                _entityConformancesPtr = nint.Zero;
            }
        }

        /// <summary>
        /// Frees NATS-specific memory.
        /// </summary>
        private void FreeNatsMemory()
        {
            // Same release-and-zero pattern, so the reconnect path and Dispose can both call this.
            if (_natsUrlPtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_natsUrlPtr);
                _natsUrlPtr = nint.Zero;
            }
            if (_natsNamePtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_natsNamePtr);
                _natsNamePtr = nint.Zero;
            }
        }

        /// <summary>
        /// Frees memory allocated during initialization.
        /// </summary>
        private void FreeInitializationMemory()
        {
            // The config struct is released first, then the callbacks and strings it pointed to;
            // each pointer is zeroed after release.
            if (_engineConfigPtr != nint.Zero)
            {
                Marshal.DestroyStructure<BwpDeviceEngineInterop.Config>(_engineConfigPtr);
                Marshal.FreeHGlobal(_engineConfigPtr);
                _engineConfigPtr = nint.Zero;
            }
            // The callbacks block holds only function pointers, so freeing its memory is enough.
            if (_callbacksPtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_callbacksPtr);
                _callbacksPtr = nint.Zero;
            }
            if (_engineTypePtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_engineTypePtr);
                _engineTypePtr = nint.Zero;
            }
            if (_versionPtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_versionPtr);
                _versionPtr = nint.Zero;
            }
            if (_engineIdPtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_engineIdPtr);
                _engineIdPtr = nint.Zero;
            }
            if (_deviceIdPtr != nint.Zero)
            {
                Marshal.FreeHGlobal(_deviceIdPtr);
                _deviceIdPtr = nint.Zero;
            }
        }

        /// <summary>
        /// Frees UUID string memory that was allocated in GenerateUuid.
        /// </summary>
        private void FreeUuidMemory()
        {
            // Holds the same lock as GenerateUuid, so no pointer is added while the list is being
            // released.
            lock (_uuidLock)
            {
                // Free all allocated UUID strings
                foreach (var ptr in _allocatedUuidPtrs)
                {
                    if (ptr != nint.Zero)
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
                // Clearing the list means a repeat call frees nothing twice.
                _allocatedUuidPtrs.Clear();
            }
        }

        /// <summary>
        /// Disposes the engine and releases all native resources.
        /// </summary>
        public void Dispose()
        {
            // The flag is set before any teardown, so a second or nested Dispose returns at once.
            if (_disposed) return;
            _disposed = true;

            _logger.LogInformation("Disposing BWP Device Engine for {DeviceId}", _config.DeviceId);

            // Dispose all components
            foreach (var comp in _components)
            {
                // Per-component errors are logged and skipped, so the remaining components and
                // native resources are still released.
                try { comp.Dispose(); }
                catch (Exception ex) { _logger.LogError(ex, "Error disposing component {SettingName}", comp.SettingName); }
            }
            _components.Clear();

            // Destroy entity
            if (_entityHandle != nint.Zero)
            {
                // The entity goes before the engine that registered it.
                BwpDeviceEngineInterop.bwp_deveng_entity_destroy(_entityHandle);
                _entityHandle = nint.Zero;
            }
            FreeEntityMemory();

            // Destroy engine
            if (_engineHandle != nint.Zero)
            {
                // Disconnects before destroying the engine; neither result is checked.
                BwpDeviceEngineInterop.bwp_deveng_nats_client_disconnect(_engineHandle);
                BwpDeviceEngineInterop.bwp_deveng_destroy(_engineHandle);
                _engineHandle = nint.Zero;
            }

            // Free NATS memory
            FreeNatsMemory();

            // Free initialization memory
            FreeInitializationMemory();

            // Free UUID memory
            FreeUuidMemory();

            // Dispose persistence
            _persistence.Dispose();

            // With the flag false and the engine handle zero, Tick and the NATS methods return
            // false and RegisterDeviceSettings throws.
            _isInitialized = false;
            _logger.LogInformation("BWP Device Engine disposed for {DeviceId}", _config.DeviceId);
        }
    }
}
