// Stand-in for the two device daemons that the agent manager (005) and ObdaRel (003) call over gRPC:
// the USB-manager service (usb_manager.UsbManagerService, default localhost:50052) and the camera
// service (duvc.CameraService, default localhost:50051). Devices, their settings and camera controls
// live in a JSON data file (devices.json beside the program, or --DataFile / env DataFile); settings
// sent are merged into it, commands and firmware updates are appended to commands.log beside it, and
// a firmware archive is copied to firmware/<serial>/ beside it. Ports: --UsbManagerPort, --CameraPort.
using System.Text.Json.Nodes;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;

// Serves both gRPC services from one Kestrel host, each mapped to the host port it listens on, and
// backs them with one shared DeviceStore that parses the JSON file again on every call instead of
// keeping it in memory. Changes go through Update, which holds the store's lock while it alters
// one device in a freshly parsed tree, writes the whole tree to a .tmp file and moves that over
// the data file. The watch streams poll the file every 500 ms and send only when the serialized
// snapshot differs from the last one sent, skipping any tick where the file cannot be read or
// parsed.
var builder = WebApplication.CreateBuilder(args);
var usbPort = builder.Configuration.GetValue("UsbManagerPort", 50052);
var cameraPort = builder.Configuration.GetValue("CameraPort", 50051);
builder.Services.AddSingleton(new DeviceStore(Path.GetFullPath(
    builder.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "devices.json"))));
builder.Services.AddGrpc();
builder.WebHost.ConfigureKestrel(k =>
{
    k.ListenLocalhost(usbPort, o => o.Protocols = HttpProtocols.Http2);
    k.ListenLocalhost(cameraPort, o => o.Protocols = HttpProtocols.Http2);
});

var app = builder.Build();
app.MapGrpcService<UsbManagerStub>().RequireHost($"*:{usbPort}");
app.MapGrpcService<CameraStub>().RequireHost($"*:{cameraPort}");
app.Run();

/// <summary>The data file: {"devices":[{serial, device_type, firmware_version, name?, path?, settings:{...}, camera?:{zoom|pan|tilt:{min,max,step,value}}}]}.</summary>
public sealed class DeviceStore(string path)
{
    private readonly object _gate = new();
    public string LogPath => Path.Combine(Path.GetDirectoryName(path)!, "commands.log");
    public string FirmwareDirectory => Path.Combine(Path.GetDirectoryName(path)!, "firmware");

    public JsonArray Devices()
    {
        lock (_gate) return (JsonArray)JsonNode.Parse(File.ReadAllText(path))!["devices"]!;
    }

    public JsonObject Device(string serial) =>
        Devices().OfType<JsonObject>().FirstOrDefault(d => (string?)d["serial"] == serial)
        ?? throw new RpcException(new Status(StatusCode.NotFound, $"Device {serial} not found"));

    /// <summary>Reads the file, lets <paramref name="change"/> alter the device, writes the file back.</summary>
    public void Update(string serial, Action<JsonObject> change)
    {
        lock (_gate)
        {
            var root = JsonNode.Parse(File.ReadAllText(path))!;
            var device = root["devices"]!.AsArray().OfType<JsonObject>().FirstOrDefault(d => (string?)d["serial"] == serial)
                ?? throw new RpcException(new Status(StatusCode.NotFound, $"Device {serial} not found"));
            change(device);
            File.WriteAllText(path + ".tmp", root.ToJsonString(new() { WriteIndented = true }));
            File.Move(path + ".tmp", path, true);
        }
    }

    public void Log(string serial, string entry)
    {
        lock (_gate) File.AppendAllText(LogPath, $"{DateTime.UtcNow:O} {serial} {entry}{Environment.NewLine}");
    }

    /// <summary>Sends the snapshot each time it differs from the last one (the file is polled, so edits from outside count).</summary>
    public async Task WatchAsync(Func<string?> snapshot, Func<string, Task> send, CancellationToken ct)
    {
        var last = snapshot();
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        while (await timer.WaitForNextTickAsync(ct))
        {
            string? current;
            try { current = snapshot(); }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { continue; }
            if (current != null && current != last)
                await send(last = current);
        }
    }

    public static void Merge(JsonObject target, JsonObject source)
    {
        foreach (var (key, value) in source.ToList())
        {
            if (value is JsonObject inner && target[key] is JsonObject existing)
                Merge(existing, inner);
            else
                target[key] = value?.DeepClone();
        }
    }
}

public sealed class UsbManagerStub(DeviceStore store) : UsbManager.UsbManagerService.UsbManagerServiceBase
{
    private static readonly string[] AcceptedArchives = [".pfa", ".zip", ".pkg", ".tar", ".gz", ".bin"];

    private static UsbManager.DeviceInfo Info(JsonNode d) => new()
    {
        Serial = (string?)d["serial"] ?? "",
        DeviceType = (string?)d["device_type"] ?? "",
        FirmwareVersion = (string?)d["firmware_version"] ?? "",
        Status = UsbManager.DeviceStatus.Ready
    };

    private UsbManager.ListDevicesResponse List() => new() { Devices = { store.Devices().Select(d => Info(d!)) } };

    public override Task<UsbManager.ListDevicesResponse> ListDevices(UsbManager.ListDevicesRequest request, ServerCallContext context)
        => Task.FromResult(List());

    public override Task<UsbManager.DeviceInfo> GetDeviceInfo(UsbManager.GetDeviceInfoRequest request, ServerCallContext context)
        => Task.FromResult(Info(store.Device(request.Serial)));

    public override Task WatchDevices(UsbManager.WatchDevicesRequest request, IServerStreamWriter<UsbManager.DevicesChangedEvent> responseStream, ServerCallContext context)
        => Ignore<OperationCanceledException>(store.WatchAsync(() => List().ToString(),
            json => responseStream.WriteAsync(UsbManager.DevicesChangedEvent.Parser.ParseJson(json)), context.CancellationToken));

    public override Task WatchSettings(UsbManager.WatchSettingsRequest request, IServerStreamWriter<UsbManager.SettingsEvent> responseStream, ServerCallContext context)
        => Ignore<OperationCanceledException>(store.WatchAsync(() => store.Device(request.Serial)["settings"]?.ToJsonString(),
            json => responseStream.WriteAsync(new UsbManager.SettingsEvent { SettingsJson = json }), context.CancellationToken));

    public override Task<UsbManager.GetAllSettingsResponse> GetAllSettings(UsbManager.GetAllSettingsRequest request, ServerCallContext context)
        => Task.FromResult(new UsbManager.GetAllSettingsResponse { SettingsJson = store.Device(request.Serial)["settings"]?.ToJsonString() ?? "{}" });

    public override Task<UsbManager.GetSettingResponse> GetSetting(UsbManager.GetSettingRequest request, ServerCallContext context)
    {
        JsonNode? node = store.Device(request.Serial)["settings"];
        foreach (var segment in request.Key.Split('.'))
            node = node is JsonObject o ? o[segment] : null;
        return Task.FromResult(node == null
            ? new UsbManager.GetSettingResponse { Error = $"Setting '{request.Key}' not found" }
            : new UsbManager.GetSettingResponse { SettingsJson = node.ToJsonString() });
    }

    public override Task<UsbManager.SetSettingsResponse> SetSettings(UsbManager.SetSettingsRequest request, ServerCallContext context)
    {
        if (ParseObject(request.SettingsJson) is not { } incoming)
            return Task.FromResult(new UsbManager.SetSettingsResponse { Error = "settings_json is not a JSON object" });
        store.Update(request.Serial, d => DeviceStore.Merge((JsonObject)(d["settings"] ??= new JsonObject()), incoming));
        return Task.FromResult(new UsbManager.SetSettingsResponse { Success = true });
    }

    public override Task<UsbManager.ExecuteCommandResponse> ExecuteCommand(UsbManager.ExecuteCommandRequest request, ServerCallContext context)
    {
        store.Device(request.Serial);
        store.Log(request.Serial, request.Command.ToString());
        return Task.FromResult(new UsbManager.ExecuteCommandResponse());
    }

    /// <summary>The device takes a non-empty firmware package (the extensions 005 downloads, less its compute installer) and stores it.</summary>
    public override async Task UpdateFirmware(UsbManager.UpdateFirmwareRequest request, IServerStreamWriter<UsbManager.FirmwareUpdateProgress> responseStream, ServerCallContext context)
    {
        store.Device(request.Serial);
        var archive = new FileInfo(request.ArchivePath);
        var progress = new UsbManager.FirmwareUpdateProgress { Component = archive.Name };
        if (!archive.Exists || archive.Length == 0 || !AcceptedArchives.Contains(archive.Extension.ToLowerInvariant()))
        {
            progress.Stage = UsbManager.FirmwareUpdateProgress.Types.UpdateStage.Failed;
            progress.Message = $"Archive {request.ArchivePath} is missing, empty or not a firmware package";
        }
        else
        {
            var target = Path.Combine(store.FirmwareDirectory, request.Serial, archive.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var source = archive.OpenRead())
            await using (var destination = File.Create(target))
            {
                var buffer = new byte[Math.Max(4096, archive.Length / 4 + 1)];
                int read;
                while ((read = await source.ReadAsync(buffer, context.CancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), context.CancellationToken);
                    await responseStream.WriteAsync(new UsbManager.FirmwareUpdateProgress(progress)
                    {
                        Stage = UsbManager.FirmwareUpdateProgress.Types.UpdateStage.InProgress,
                        ProgressPercent = 100f * source.Position / archive.Length
                    });
                }
            }
            progress.Stage = UsbManager.FirmwareUpdateProgress.Types.UpdateStage.Completed;
            progress.ProgressPercent = 100;
            progress.Message = $"Installed to {target}";
        }
        store.Log(request.Serial, $"UpdateFirmware {request.ArchivePath} {progress.Stage}");
        await responseStream.WriteAsync(progress);
    }

    internal static JsonObject? ParseObject(string json)
    {
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static async Task Ignore<T>(Task task) where T : Exception
    {
        try { await task; }
        catch (T) { }
    }
}

public sealed class CameraStub(DeviceStore store) : Duvc.CameraService.CameraServiceBase
{
    private static readonly JsonParser Parser = new(JsonParser.Settings.Default.WithIgnoreUnknownFields(true));
    private static readonly string[] Controls = ["zoom", "pan", "tilt"];

    private JsonObject? Camera(string serial) =>
        store.Devices().OfType<JsonObject>().FirstOrDefault(d => (string?)d["serial"] == serial)?["camera"] as JsonObject;

    public override Task<Duvc.ListDevicesResponse> ListDevices(Duvc.ListDevicesRequest request, ServerCallContext context)
        => Task.FromResult(new Duvc.ListDevicesResponse
        {
            Devices =
            {
                store.Devices().OfType<JsonObject>().Where(d => d["camera"] is JsonObject).Select(d => new Duvc.DeviceInfo
                {
                    Name = (string?)d["name"] ?? (string?)d["device_type"] ?? "",
                    Serial = (string?)d["serial"] ?? "",
                    Path = (string?)d["path"] ?? ""
                })
            }
        });

    public override Task<Duvc.GetAllSettingsResponse> GetAllSettings(Duvc.GetAllSettingsRequest request, ServerCallContext context)
        => Task.FromResult(Camera(request.Serial) is { } camera
            ? new Duvc.GetAllSettingsResponse { Settings = Parser.Parse<Duvc.CameraSettings>(camera.ToJsonString()) }
            : new Duvc.GetAllSettingsResponse { Error = $"Camera {request.Serial} not found" });

    /// <summary>Takes {"zoom":N} or {"zoom":{"value":N}} (likewise pan, tilt); every value must lie in its control's range.</summary>
    public override Task<Duvc.SetSettingsResponse> SetSettings(Duvc.SetSettingsRequest request, ServerCallContext context)
    {
        var camera = Camera(request.Serial);
        if (camera == null)
            return Failed($"Camera {request.Serial} not found");
        if (UsbManagerStub.ParseObject(request.SettingsJson) is not { } incoming)
            return Failed("settings_json is not a JSON object");

        var values = new Dictionary<string, int>();
        foreach (var (key, node) in incoming)
        {
            if (!Controls.Contains(key) || camera[key] is not JsonObject range)
                return Failed($"Unsupported control '{key}'");
            var value = (node is JsonObject o ? o["value"] : node) is JsonValue v && v.TryGetValue<int>(out var n) ? n : (int?)null;
            if (value is not { } val || val < (int)range["min"]! || val > (int)range["max"]!)
                return Failed($"{key} value {node?.ToJsonString()} outside [{range["min"]}, {range["max"]}]");
            values[key] = val;
        }

        store.Update(request.Serial, d =>
        {
            foreach (var (key, value) in values)
                d["camera"]![key]!["value"] = value;
        });
        return Task.FromResult(new Duvc.SetSettingsResponse { Success = true });
    }

    private static Task<Duvc.SetSettingsResponse> Failed(string error) => Task.FromResult(new Duvc.SetSettingsResponse { Error = error });
}
