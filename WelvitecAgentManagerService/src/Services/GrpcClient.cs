/*
 * Wraps the generated UsbManagerService gRPC client so the service can list USB devices, read and
 * write device settings, run device commands, and follow device, settings and firmware-update
 * streams. The unary calls mostly follow one pattern: check disposal, validate arguments, compute
 * one deadline with GetDeadline, run the call inside InvokeWithRetryAsync, and pass any
 * RpcException to HandleRpcException before rethrowing it. The streaming methods use neither retry
 * nor a deadline. They open a server-streaming call, yield messages until the stream ends, the
 * token is cancelled or an error occurs, and then dispose the call in a finally block.
 * EnsureServerAvailableAsync makes a single ListDevices call without retry and turns the outcome
 * into a boolean.
 */
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Models;
using Grpc.Core;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using UsbManager;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// Client, Logger, Options, ThrowIfDisposed, GetDeadline, InvokeWithRetryAsync and
/// HandleRpcException are not declared in this class and come from GrpcClientBase.
/// </summary>
public class GrpcClient : GrpcClientBase<UsbManagerService.UsbManagerServiceClient>, IGrpcClient
{
    /// <summary>
    /// Dependency-injection entry point: it unwraps IOptions.Value and chains to the protected
    /// constructor, so both paths reach the base constructor with a plain GrpcOptions.
    /// </summary>
    public GrpcClient(IOptions<GrpcOptions> options, ILogger<GrpcClient> logger)
        : this(options.Value, logger)
    {
    }

    /// <summary>
    /// For derived types that bring their own options.
    /// </summary>
    protected GrpcClient(GrpcOptions options, ILogger logger)
        : base(options, logger)
    {
    }

    /// <summary>
    /// Supplies the typed generated client for a channel; this is the only place in the class where
    /// that client type is constructed.
    /// </summary>
    protected override UsbManagerService.UsbManagerServiceClient CreateClient(Grpc.Net.Client.GrpcChannel channel)
        => new UsbManagerService.UsbManagerServiceClient(channel);

    /// <summary>
    /// Lists all connected devices.
    /// </summary>
    public async Task<ListDevicesResponse> ListDevicesAsync(
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        // Runs before any deadline or request is built, so a disposed client throws without
        // touching the network.
        ThrowIfDisposed();

        // The deadline is computed once, outside the retry delegate, and captured by every
        // attempt. All retries therefore share one absolute deadline, and later attempts get
        // whatever time is left.
        var deadline = GetDeadline(timeout);

        try
        {
            return await InvokeWithRetryAsync(async attempt =>
            {
                // A fresh empty request is built per attempt because ListDevices takes no
                // arguments.
                var request = new ListDevicesRequest();
                var response = await Client.ListDevicesAsync(
                    request: request,
                    headers: null,
                    deadline: deadline,
                    cancellationToken: ct).ResponseAsync.ConfigureAwait(false);

                Logger.LogDebug("ListDevicesAsync succeeded (devices={Count}).", response.Devices.Count);
                return response;
            }, "ListDevices", ct).ConfigureAwait(false);
        }
        catch (RpcException rpcEx)
        {
            // The bare throw after HandleRpcException keeps the original stack, so callers still
            // receive the RpcException itself.
            HandleRpcException(rpcEx, "ListDevices");
            throw;
        }
        catch (OperationCanceledException oce) when (!ct.IsCancellationRequested)
        {
            // This filter only matches cancellation that did not come from the caller's token,
            // such as an internal timeout. Cancellation from the caller's token matches neither
            // this filter nor the next one, so it propagates without logging.
            Logger.LogWarning(oce, "ListDevicesAsync operation canceled internally.");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError(ex, "Unexpected failure in ListDevicesAsync.");
            // Unlike the other unary methods, which rethrow unexpected exceptions unchanged,
            // ListDevices wraps them in InvalidOperationException with the original as the inner
            // exception.
            throw new InvalidOperationException("Failed to list devices from gRPC server (unexpected).", ex);
        }
    }

    /// <summary>
    /// Gets information about a specific device by serial number.
    /// </summary>
    public async Task<DeviceInfo?> GetDeviceInfoAsync(
        string serial,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        // A blank serial returns null before the disposal check and without any call. The other
        // serial-taking methods throw ArgumentException in this case.
        if (string.IsNullOrWhiteSpace(serial)) return null;

        ThrowIfDisposed();

        var deadline = GetDeadline(timeout);

        try
        {
            return await InvokeWithRetryAsync(async attempt =>
            {
                var request = new GetDeviceInfoRequest { Serial = serial };
                Logger.LogDebug("GetDeviceInfoAsync attempt {Attempt} for serial={Serial}", attempt, serial);
                return await Client.GetDeviceInfoAsync(
                    request: request,
                    headers: null,
                    deadline: deadline,
                    cancellationToken: ct).ResponseAsync.ConfigureAwait(false);
            }, "GetDeviceInfo", ct).ConfigureAwait(false);
        }
        catch (RpcException rpcEx) when (rpcEx.StatusCode == StatusCode.NotFound)
        {
            // This catch is placed before the general RpcException catch because the first
            // matching catch wins; a NotFound status that reaches here becomes a null result
            // instead of an exception.
            Logger.LogWarning("Device serial {Serial} not found.", serial);
            return null;
        }
        catch (RpcException rpcEx)
        {
            HandleRpcException(rpcEx, "GetDeviceInfo");
            throw;
        }
        catch (Exception ex)
        {
            // This also catches OperationCanceledException, including cancellation from the
            // caller's token, logs it as an error and rethrows it unchanged.
            Logger.LogError(ex, "Unexpected failure in GetDeviceInfoAsync for {Serial}.", serial);
            throw;
        }
    }

    /// <summary>
    /// Watches for device events.
    /// </summary>
    public async IAsyncEnumerable<DevicesChangedEvent> WatchDevicesAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Because this is an async iterator, this check runs only when enumeration starts, not
        // when the method is called.
        ThrowIfDisposed();

        var request = new WatchDevicesRequest();

        // Declared outside the try so the finally block can dispose whatever call was opened; it
        // stays null if opening the stream throws.
        AsyncServerStreamingCall<DevicesChangedEvent>? call = null;

        try
        {
            // No deadline and no retry are used, so the stream lasts until the server completes
            // it, the token fires or an error ends it.
            call = Client.WatchDevices(request, cancellationToken: ct);

            Logger.LogInformation("WatchDevices stream started");

            while (!ct.IsCancellationRequested)
            {
                DevicesChangedEvent? evt = null;

                // The read has its own try because C# does not allow yield return inside a try
                // that has catch clauses. The message is stored in evt and yielded after the try.
                try
                {
                    // A false result means the server completed the stream normally.
                    if (!await call.ResponseStream.MoveNext(ct).ConfigureAwait(false))
                        break;

                    evt = call.ResponseStream.Current;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation through the caller's token ends the sequence quietly instead of
                    // throwing into the consumer's loop.
                    Logger.LogInformation("WatchDevices stream cancelled.");
                    break;
                }
                catch (RpcException ex)
                {
                    // An RPC failure is reported through HandleRpcException and then simply ends
                    // the sequence. The consumer sees a normal end of enumeration, and
                    // reconnecting is left to it.
                    HandleRpcException(ex, "WatchDevices");
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Unexpected error in WatchDevices stream.");
                    break;
                }

                if (evt != null)
                    yield return evt;
            }
        }
        finally
        {
            // The finally block also runs when the consumer stops early by breaking out or
            // disposing the enumerator, so the call is released on every exit path.
            call?.Dispose();
        }
    }

    /// <summary>
    /// Watches for configuration change events.
    /// </summary>
    public async IAsyncEnumerable<SettingsEvent> WatchSettingsAsync(
        string serial,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // As with WatchDevices, both this check and the serial validation run on the first
        // MoveNextAsync, not at the call site.
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(serial))
        {
            throw new ArgumentException("Serial number is required", nameof(serial));
        }

        var request = new WatchSettingsRequest { Serial = serial };

        AsyncServerStreamingCall<SettingsEvent>? call = null;

        try
        {
            call = Client.WatchSettings(request, cancellationToken: ct);
            Logger.LogInformation("WatchSettings stream started for serial={Serial}", serial);

            while (!ct.IsCancellationRequested)
            {
                SettingsEvent? evt = null;

                try
                {
                    if (!await call.ResponseStream.MoveNext(ct).ConfigureAwait(false))
                        break;

                    evt = call.ResponseStream.Current;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    Logger.LogInformation("WatchSettings stream cancelled for serial={Serial}.", serial);
                    break;
                }
                catch (RpcException rpcEx) when (rpcEx.StatusCode == StatusCode.Cancelled)
                {
                    Logger.LogInformation("WatchSettings stream cancelled by client for serial={Serial}.", serial);
                    break;
                }
                catch (RpcException ex)
                {
                    HandleRpcException(ex, "WatchSettings");
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Unexpected error in WatchSettings stream for serial={Serial}.", serial);
                    break;
                }

                if (evt != null)
                    yield return evt;
            }
        }
        finally
        {
            // This disposes the settings stream on normal completion, on error and on early exit
            // by the consumer.
            call?.Dispose();
        }
    }

    /// <summary>
    /// Gets all settings for a device.
    /// </summary>
    public async Task<GetAllSettingsResponse> GetAllSettingsAsync(
        string serial,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(serial))
        {
            throw new ArgumentException("Serial number is required", nameof(serial));
        }

        // As in ListDevicesAsync, every retry attempt reuses this single deadline.
        var deadline = GetDeadline(timeout);

        try
        {
            return await InvokeWithRetryAsync(async attempt =>
            {
                var request = new GetAllSettingsRequest { Serial = serial };
                Logger.LogDebug("GetAllSettingsAsync attempt {Attempt} for serial={Serial}", attempt, serial);
                return await Client.GetAllSettingsAsync(
                    request: request,
                    headers: null,
                    deadline: deadline,
                    cancellationToken: ct).ResponseAsync.ConfigureAwait(false);
            }, "GetAllSettings", ct).ConfigureAwait(false);
        }
        catch (RpcException rpcEx)
        {
            HandleRpcException(rpcEx, "GetAllSettings");
            throw;
        }
        catch (Exception ex)
        {
            // Cancellation from the caller also lands here, is logged as an error and is rethrown
            // unchanged.
            Logger.LogError(ex, "Unexpected failure in GetAllSettingsAsync for {Serial}.", serial);
            throw;
        }
    }

    /// <summary>
    /// Gets a single setting value.
    /// </summary>
    public async Task<GetSettingResponse> GetSettingAsync(
        string serial,
        string key,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(serial))
        {
            throw new ArgumentException("Serial number is required", nameof(serial));
        }

        // Both serial and key must be non-blank; a whitespace-only key is rejected just like an
        // empty one.
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Setting key is required", nameof(key));
        }

        var deadline = GetDeadline(timeout);

        try
        {
            return await InvokeWithRetryAsync(async attempt =>
            {
                var request = new GetSettingRequest { Serial = serial, Key = key };
                Logger.LogDebug("GetSettingAsync attempt {Attempt} for serial={Serial}, key={Key}", attempt, serial, key);
                return await Client.GetSettingAsync(
                    request: request,
                    headers: null,
                    deadline: deadline,
                    cancellationToken: ct).ResponseAsync.ConfigureAwait(false);
            }, "GetSetting", ct).ConfigureAwait(false);
        }
        catch (RpcException rpcEx)
        {
            HandleRpcException(rpcEx, "GetSetting");
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Unexpected failure in GetSettingAsync for {Serial}, key={Key}.", serial, key);
            throw;
        }
    }

    /// <summary>
    /// Sets device settings from JSON.
    /// </summary>
    public async Task<SetSettingsResponse> SetSettingsAsync(
        string serial,
        string settingsJson,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(serial))
        {
            throw new ArgumentException("Serial number is required", nameof(serial));
        }

        // The JSON is only checked for being non-blank. Its content is not parsed here and goes
        // into the request as-is.
        if (string.IsNullOrWhiteSpace(settingsJson))
        {
            throw new ArgumentException("Settings JSON is required", nameof(settingsJson));
        }

        var deadline = GetDeadline(timeout);

        try
        {
            return await InvokeWithRetryAsync(async attempt =>
            {
                var request = new SetSettingsRequest { Serial = serial, SettingsJson = settingsJson };
                Logger.LogDebug("SetSettingsAsync attempt {Attempt} for serial={Serial}", attempt, serial);
                return await Client.SetSettingsAsync(
                    request: request,
                    headers: null,
                    deadline: deadline,
                    cancellationToken: ct).ResponseAsync.ConfigureAwait(false);
            }, "SetSettings", ct).ConfigureAwait(false);
        }
        catch (RpcException rpcEx)
        {
            HandleRpcException(rpcEx, "SetSettings");
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Unexpected failure in SetSettingsAsync for {Serial}.", serial);
            throw;
        }
    }

    /// <summary>
    /// Executes a command on the device.
    /// </summary>
    public async Task<ExecuteCommandResponse> ExecuteCommandAsync(
        string serial,
        DeviceCommand command,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        // Only the serial is validated; the command value is passed through unchecked.
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(serial))
        {
            throw new ArgumentException("Serial number is required", nameof(serial));
        }

        var deadline = GetDeadline(timeout);

        try
        {
            return await InvokeWithRetryAsync(async attempt =>
            {
                // Each attempt made by the retry helper sends a new request, so the command
                // reaches the server once per attempt that is made.
                var request = new ExecuteCommandRequest { Serial = serial, Command = command };
                Logger.LogDebug("ExecuteCommandAsync attempt {Attempt} for serial={Serial}, command={Command}", attempt, serial, command);
                return await Client.ExecuteCommandAsync(
                    request: request,
                    headers: null,
                    deadline: deadline,
                    cancellationToken: ct).ResponseAsync.ConfigureAwait(false);
            }, "ExecuteCommand", ct).ConfigureAwait(false);
        }
        catch (RpcException rpcEx)
        {
            HandleRpcException(rpcEx, "ExecuteCommand");
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Unexpected failure in ExecuteCommandAsync for {Serial}, command={Command}.", serial, command);
            throw;
        }
    }

    /// <summary>
    /// Updates device firmware with streaming progress.
    /// </summary>
    public async IAsyncEnumerable<FirmwareUpdateProgress> UpdateFirmwareAsync(
        string serial,
        string archivePath,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(serial))
        {
            throw new ArgumentException("Serial number is required", nameof(serial));
        }

        if (string.IsNullOrWhiteSpace(archivePath))
        {
            throw new ArgumentException("Archive path is required", nameof(archivePath));
        }

        // Only the path string goes into the request; this method neither opens the archive nor
        // checks that it exists.
        var request = new UpdateFirmwareRequest { Serial = serial, ArchivePath = archivePath };

        AsyncServerStreamingCall<FirmwareUpdateProgress>? call = null;

        try
        {
            // No deadline is passed, so the progress stream is bounded only by the token and by
            // the server ending it.
            call = Client.UpdateFirmware(
                request: request,
                cancellationToken: ct);

            Logger.LogInformation("UpdateFirmware stream started for serial={Serial}, archive={Archive}", serial, archivePath);

            while (!ct.IsCancellationRequested)
            {
                FirmwareUpdateProgress? progress = null;

                try
                {
                    if (!await call.ResponseStream.MoveNext(ct).ConfigureAwait(false))
                        break;

                    progress = call.ResponseStream.Current;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    Logger.LogInformation("UpdateFirmware stream cancelled for serial={Serial}.", serial);
                    break;
                }
                catch (RpcException ex)
                {
                    HandleRpcException(ex, "UpdateFirmware");
                    // An RPC error ends the progress sequence without throwing, so the last
                    // progress message received is all the caller has to judge how far the update
                    // got.
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Unexpected error in UpdateFirmware stream for serial={Serial}.", serial);
                    break;
                }

                if (progress != null)
                    yield return progress;
            }
        }
        finally
        {
            call?.Dispose();
        }
    }

    /// <summary>
    /// Lightweight probe to verify the gRPC server is reachable and responsive.
    /// Returns <c>true</c> if a probe RPC completes successfully within <paramref name="probeTimeout"/>.
    /// </summary>
    public async Task<bool> EnsureServerAvailableAsync(TimeSpan? probeTimeout = null, CancellationToken ct = default)
    {
        ThrowIfDisposed();

        // The caller's timeout wins; otherwise the options value applies. For example,
        // ProbeTimeoutSeconds of 5 gives a deadline five seconds from now.
        var timeout = probeTimeout ?? TimeSpan.FromSeconds(Options.ProbeTimeoutSeconds);
        // The deadline is an absolute UTC time built here directly rather than through
        // GetDeadline.
        var deadline = DateTime.UtcNow.Add(timeout);

        try
        {
            Logger.LogDebug("Probing gRPC server availability (deadline={Deadline}).", deadline);

            var request = new ListDevicesRequest();

            // The response is discarded because only completion matters. There is no retry, so a
            // single failed attempt yields false.
            await Client.ListDevicesAsync(
                request: request,
                headers: null,
                deadline: deadline,
                cancellationToken: ct).ResponseAsync.ConfigureAwait(false);

            Logger.LogInformation("gRPC server probe succeeded.");
            return true;
        }
        catch (RpcException rpcEx) when (rpcEx.StatusCode == StatusCode.Unavailable || rpcEx.StatusCode == StatusCode.DeadlineExceeded)
        {
            Logger.LogWarning(rpcEx, "gRPC server probe failed (StatusCode={Code}).", rpcEx.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            // Every other exception also returns false instead of throwing, including other RPC
            // statuses and cancellation through the caller's token.
            Logger.LogWarning(ex, "gRPC server probe encountered unexpected exception.");
            return false;
        }
    }
}
