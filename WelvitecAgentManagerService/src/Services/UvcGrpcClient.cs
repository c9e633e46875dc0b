/*
 * Calls a camera service over gRPC to read a device's settings as JSON and to apply settings given
 * as JSON, each keyed by serial number. Both methods check disposal and arguments, then run the
 * call through the base class's InvokeWithRetryAsync with an operation name, build the deadline
 * from the optional timeout inside the delegate, and log and rethrow any RpcException that reaches
 * them. Configuration comes from the named GrpcOptions entry "UvcGrpcConfiguration".
 */
using System.Text.Json;

using Welvitec.AgentManager.Service.Constants;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Models;

using Duvc;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Welvitec.AgentManager.Service.Services;

public sealed class UvcGrpcClient : GrpcClientBase<CameraService.CameraServiceClient>, IUvcGrpcClient
{
    public const string OptionsName = "UvcGrpcConfiguration";

    /// <summary>
    /// The named options are read once here, so later changes seen by the monitor do not reach this
    /// client.
    /// </summary>
    public UvcGrpcClient(IOptionsMonitor<GrpcOptions> options, ILogger<UvcGrpcClient> logger)
        : base(options.Get(OptionsName), logger)
    {
    }

    protected override CameraService.CameraServiceClient CreateClient(GrpcChannel channel)
    {
        return new CameraService.CameraServiceClient(channel);
    }

    public async Task<string?> GetAllSettingsJsonAsync(string serial, CancellationToken ct = default, TimeSpan? timeout = null)
    {
        ThrowIfDisposed();
        
        if (string.IsNullOrWhiteSpace(serial))
        {
            throw new ArgumentException("Serial number is required", nameof(serial));
        }

        try
        {
            return await InvokeWithRetryAsync(async _ =>
            {
                // Computed inside the delegate, so each run of it gets a fresh deadline from the
                // timeout.
                var deadline = GetDeadline(timeout);
                var request = new GetAllSettingsRequest { Serial = serial };
                // This header asks the service to include video processing settings in the reply.
                var headers = new Metadata
                {
                    { UvcProcSettingConstant.IncludeVideoProcSettingsHeader, "true" }
                };

                var callOptions = new CallOptions(
                    headers: headers,
                    deadline: deadline,
                    cancellationToken: ct);

                var response = await Client.GetAllSettingsAsync(request, callOptions).ResponseAsync.ConfigureAwait(false);

                // A service-reported error or missing settings gives null instead of an exception,
                // so callers must treat null as failure.
                if (!string.IsNullOrWhiteSpace(response.Error))
                {
                    Logger.LogWarning("UVC GetAllSettings returned an error for {Serial}: {Error}", serial, response.Error);
                    return null;
                }

                if (response.Settings is null)
                {
                    Logger.LogWarning("UVC GetAllSettings returned no settings for {Serial}", serial);
                    return null;
                }

                // Passing true makes the formatter write fields that hold default values; e.g. a
                // field set to 0 still appears in the JSON.
                var formatter = new JsonFormatter(new JsonFormatter.Settings(true));
                return formatter.Format(response.Settings);
            }, "GetAllSettings", ct).ConfigureAwait(false);
        }
        catch (RpcException ex)
        {
            // Only RpcException is logged here before rethrowing; other exceptions pass through
            // unlogged.
            Logger.LogError(ex, "UVC GetAllSettings failed for {Serial}", serial);
            throw;
        }
    }

    public async Task<UvcSetSettingsResult> SetSettingsAsync(string serial, string settingsJson, CancellationToken ct = default, TimeSpan? timeout = null)
    {
        ThrowIfDisposed();
        
        if (string.IsNullOrWhiteSpace(serial))
        {
            throw new ArgumentException("Serial number is required", nameof(serial));
        }
        
        if (string.IsNullOrWhiteSpace(settingsJson))
        {
            throw new ArgumentException("Settings JSON is required", nameof(settingsJson));
        }

        // Built once and reused on every attempt; the JSON is passed on unchecked beyond being
        // non-blank.
        var request = new SetSettingsRequest
        {
            Serial = serial,
            SettingsJson = settingsJson
        };

        try
        {
            return await InvokeWithRetryAsync(async _ =>
            {
                var deadline = GetDeadline(timeout);
                var response = await Client.SetSettingsAsync(request, deadline: deadline, cancellationToken: ct).ResponseAsync.ConfigureAwait(false);
                // Success comes straight from the service, and a blank error string is normalized
                // to null.
                return new UvcSetSettingsResult
                {
                    Success = response.Success,
                    Error = string.IsNullOrWhiteSpace(response.Error) ? null : response.Error
                };
            }, "SetSettings", ct).ConfigureAwait(false);
        }
        catch (RpcException ex)
        {
            Logger.LogError(ex, "UVC SetSettings failed for {Serial}", serial);
            throw;
        }
    }

}
