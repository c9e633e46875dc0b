/*
 * Integration tests that drive the settings-and-control agent end to end. SettingsRig starts a
 * NATS server and the device services process on free loopback ports, builds a service provider
 * from appsettings.json with overrides pointing at those ports, and keeps its own NATS connection
 * to play the cloud side. Each test creates agents through IAgentFactory, then reads the engine's
 * entity report and writes components over NATS request subjects. It checks the effect in the JSON
 * devices file that the device services read and write. One rig is shared by the whole test class,
 * while each test instance resets the devices file and disposes the agents it started.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BwpDeviceEngine;
using BwpEngineApi;
using Google.Protobuf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NATS.Client.Core;
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Engine.Configuration;
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Welvitec.AgentManager.Service.Engine.Services;
using Welvitec.AgentManager.Service.Factories;
using Welvitec.AgentManager.Service.Handlers;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Providers;
using Welvitec.AgentManager.Service.Services;

namespace AgentManager.Tests;

/// <summary>
/// nats-server (the relay server the engine connects to) and the device services stand-in on free
/// loopback ports over a copy of its devices file; the services AgentFactory takes the settings
/// agent's arguments from, registered as Program registers them from the shipped appsettings.json
/// (BYOMService as on Windows, over the BIOS stand-in scripts; pwsh must be on PATH).
/// </summary>
public sealed class SettingsRig : IAsyncLifetime
{
    /// <summary>
    /// Climbs five directories from the test output folder to the repository root, where the stubs
    /// folder lives; every stub path below is built from it, so a different output depth breaks
    /// them all.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// Each rig gets its own temp directory holding the devices file, the BIOS state file and
    /// registration data; DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("settings").FullName;
    /// <summary>
    /// Every process launched by Start, killed with its whole process tree on dispose.
    /// </summary>
    private readonly List<Process> _processes = new();
    public string DataFile => Path.Combine(_dir, "devices.json");
    public string BiosFile => Path.Combine(_dir, "bios-state.json");
    public ServiceProvider Services { get; private set; } = null!;
    public NatsConnection Nats { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // All three ports are chosen up front because each goes both into a child process command
        // line and into the configuration overrides below.
        int natsPort = FreePort(), usbPort = FreePort(), cameraPort = FreePort();
        // The devices file must exist before the device services start, since its path is passed
        // to them as --DataFile.
        ResetDevices();
        // Set before any child process starts, so processes launched from here on, including the
        // scripts BYOMService runs, inherit the path of this rig's BIOS state file.
        Environment.SetEnvironmentVariable("BIOS_STATE_FILE", BiosFile);
        Start("nats-server", "-a", "127.0.0.1", "-p", $"{natsPort}");
        // Takes the first DeviceServices.dll found anywhere under the stubs bin folder, so that
        // project must already be built; indexing an empty result throws.
        Start("dotnet", Directory.GetFiles(Path.Combine(Root, "stubs/DeviceServices/bin"), "DeviceServices.dll", SearchOption.AllDirectories)[0],
            "--DataFile", DataFile, "--UsbManagerPort", $"{usbPort}", "--CameraPort", $"{cameraPort}");
        // Waits up to 30 seconds per port until a TCP connect succeeds; Until fails the fixture
        // through an assertion otherwise.
        foreach (var port in new[] { natsPort, usbPort, cameraPort })
            await Until(() => Task.FromResult(Listening(port)), 30);

        // The in-memory values are added after the JSON file, so they override only the service
        // addresses and script directory while everything else stays as shipped.
        var config = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["NatsConfiguration:NatsRelayServerUrl"] = $"127.0.0.1:{natsPort}",
                ["GrpcConfiguration:GrpcUrl"] = $"localhost:{usbPort}",
                ["UvcGrpcConfiguration:GrpcUrl"] = $"localhost:{cameraPort}",
                ["BYOMOptions:ScriptDirectory"] = Path.Combine(Root, "stubs/bios")
            }).Build();
        // Every registration is a singleton, so a test that resolves IDeviceBusyStateService or
        // IGrpcClient gets the same instance the agents use.
        var services = new ServiceCollection().AddLogging();
        services.Configure<NatsOptions>(config.GetSection("NatsConfiguration"));
        services.Configure<RegistrationOptions>(o => o.DataDirectory = Path.Combine(_dir, "Data"));
        services.AddSingleton<RegistrationWatcher>();
        services.AddSingleton<PeripheralJwtProvider>();
        services.AddSingleton<NatsConnectionManager>();
        services.Configure<GrpcOptions>(config.GetSection("GrpcConfiguration"));
        // Named options: the UVC client reads GrpcOptions under UvcGrpcClient.OptionsName and so
        // gets the camera port, while the unnamed options carry the USB manager port for
        // GrpcClient.
        services.Configure<GrpcOptions>(UvcGrpcClient.OptionsName, config.GetSection("UvcGrpcConfiguration"));
        services.AddSingleton<IGrpcClient, GrpcClient>();
        services.AddSingleton<IUvcGrpcClient, UvcGrpcClient>();
        services.Configure<DeviceCompositionOptions>(config.GetSection("DeviceComposition"));
        services.AddSingleton<IDeviceCompositionProvider, DeviceCompositionProvider>();
        services.Configure<BwpDeviceDefinitionsOptions>(config.GetSection("BwpDeviceDefinitions"));
        services.AddSingleton<IDeviceDefinitionService, DeviceDefinitionService>();
        services.AddSingleton<ISettingsMatchingService, SettingsMatchingService>();
        services.AddSingleton<IComponentFactory, ComponentFactory>();
        services.AddSingleton<IEngineIdentifierService, EngineIdentifierService>();
        services.AddSingleton<ISettingConverterService, SettingConverterService>();
        services.AddSingleton<IDeviceBusyStateService, DeviceBusyStateService>();
        services.AddSingleton<IHandlerFactory, HandlerFactory>();
        services.Configure<BYOMOptions>(config.GetSection("BYOMOptions"));
        services.AddSingleton<IBYOMService, BYOMService>();
        services.AddSingleton<IAgentFactory, AgentFactory>();
        Services = services.BuildServiceProvider();
        // A separate client connection the tests use to send cloud-side requests to the engine.
        Nats = new NatsConnection(new NatsOpts { Url = $"nats://127.0.0.1:{natsPort}" });
        await Nats.ConnectAsync();
    }

    public async Task DisposeAsync()
    {
        // The NATS connection and the container, with its singletons, are disposed before the
        // external processes are killed.
        await Nats.DisposeAsync();
        await Services.DisposeAsync();
        foreach (var process in _processes)
        {
            // Kill(true) ends the whole process tree; waiting up to 5 seconds gives the processes
            // time to release files before the directory is deleted.
            process.Kill(true);
            process.WaitForExit(5000);
        }
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Overwrites the working devices file with the shipped copy, discarding anything earlier tests
    /// or the device services wrote.
    /// </summary>
    public void ResetDevices() => File.Copy(Path.Combine(Root, "stubs/DeviceServices/devices.json"), DataFile, true);

    /// <summary>
    /// Parses the file afresh on each call, so it sees whatever the device services last wrote;
    /// First throws if no device has that serial.
    /// </summary>
    public JsonNode Device(string serial) =>
        JsonNode.Parse(File.ReadAllText(DataFile))!["devices"]!.AsArray().First(d => (string?)d!["serial"] == serial)!;

    /// <summary>
    /// Read-modify-write of the whole file; the device services pick up the change from the file,
    /// which is how a test simulates a setting changed on the device.
    /// </summary>
    public void EditDevice(string serial, Action<JsonNode> change)
    {
        var root = JsonNode.Parse(File.ReadAllText(DataFile))!;
        change(root["devices"]!.AsArray().First(d => (string?)d!["serial"] == serial)!);
        File.WriteAllText(DataFile, root.ToJsonString());
    }

    /// <summary>The engine's entity report, as its cloud read returns it.</summary>
    public async Task<PersistedEntityReport> ReportAsync(string deviceId) => PersistedEntityReport.Parser.ParseFrom(
        (await Nats.RequestAsync<byte[], byte[]>($"bwp.deviceapi.command.device_id.{deviceId}.settings.get", [],
            replyOpts: new NatsSubOpts { Timeout = TimeSpan.FromSeconds(5) })).Data);

    /// <summary>A cloud write of one component; the engine's reply.</summary>
    public async Task<string?> WriteAsync(string deviceId, string key, Payload value) =>
        (await Nats.RequestAsync<byte[], string>($"bwp.deviceapi.command.device_id.{deviceId}.settings.set.{key}", value.ToByteArray(),
            replyOpts: new NatsSubOpts { Timeout = TimeSpan.FromSeconds(5) })).Data;

    /// <summary>
    /// Keys by application key, so duplicate keys would make ToDictionary throw; any value case not
    /// listed is read as a string. A Uint32 brightness of 128 boxes as 128u, which does not equal
    /// an int 128 in the tests' dictionary comparisons.
    /// </summary>
    public static Dictionary<string, object> Values(PersistedEntity entity) => entity.Components.ToDictionary(c => c.ApplicationKey, c =>
        c.CurrentValue.ValueCase switch
        {
            Payload.ValueOneofCase.BoolType => (object)c.CurrentValue.BoolType.Value,
            Payload.ValueOneofCase.Int32Type => c.CurrentValue.Int32Type.Value,
            Payload.ValueOneofCase.Uint32Type => c.CurrentValue.Uint32Type.Value,
            _ => c.CurrentValue.StringType.Value
        });

    /// <summary>
    /// The condition runs at least once; after each false result the deadline is asserted and the
    /// loop sleeps 200 ms, so a timeout surfaces as a test failure rather than a hang.
    /// </summary>
    public static async Task Until(Func<Task<bool>> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(200);
        }
    }

    private void Start(string file, params string[] args)
    {
        // Both output streams are redirected and drained asynchronously below with no handler
        // attached, so the child never blocks on a full pipe and its output is discarded.
        var start = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port; the listener is disposed on return,
    /// leaving the port for a child process.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// A port counts as ready once a TCP connect to it succeeds.
    /// </summary>
    private static bool Listening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }
}

/// <summary>
/// xUnit creates a new instance per test, so the constructor resets the shared devices file before
/// every test and DisposeAsync disposes only the agents that test started.
/// </summary>
public sealed class SettingsAgentTests : IClassFixture<SettingsRig>, IAsyncLifetime
{
    private const string Camera = "VD250-0001", Bar = "PB-0001";
    private readonly SettingsRig _rig;
    private readonly List<ISettingsAndControlAgent> _agents = new();

    public SettingsAgentTests(SettingsRig rig)
    {
        _rig = rig;
        rig.ResetDevices();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var agent in _agents)
            await agent.DisposeAsync();
    }

    /// <summary>
    /// The device id is "dev-" plus the serial, matching the ids the tests pass to ReportAsync and
    /// WriteAsync; the agent is recorded before StartAsync so it is disposed even if starting
    /// throws.
    /// </summary>
    private async Task<ISettingsAndControlAgent> StartAsync(string serial, string model, bool isPeripheral = true)
    {
        var agent = await _rig.Services.GetRequiredService<IAgentFactory>().CreateSettingsAndControlAgentAsync(
            DeviceContext.ForRegisteredDevice(serial, "dev-" + serial, model, model, model, isPeripheral, "jwt"));
        _agents.Add(agent);
        await agent.StartAsync(CancellationToken.None);
        return agent;
    }

    /// <summary>
    /// Fails unless the report holds exactly one entity.
    /// </summary>
    private async Task<Dictionary<string, object>> ValuesAsync(string serial) =>
        SettingsRig.Values(Assert.Single((await _rig.ReportAsync("dev-" + serial)).Entities));

    private static Payload Uint(uint v) => new() { Uint32Type = new PayloadTypeUInt32 { Value = v } };
    private static Payload Bool(bool v) => new() { BoolType = new PayloadTypeBool { Value = v } };

    [Fact]
    public async Task StartRegistersTheMatchedSettingsOfBothServicesAsComponentsAndReportsThem()
    {
        await StartAsync(Camera, "VIDI_250");

        var entity = Assert.Single((await _rig.ReportAsync("dev-" + Camera)).Entities);
        Assert.Equal(("VIDI_250", "Vidi 250", "camera.1"), (entity.ApplicationKey, entity.Entity.FriendlyName, Assert.Single(entity.Conformances)));
        Assert.Equal(new Dictionary<string, object>
        {
            ["VIDI_250.camera.eptz_mode"] = "Off", ["VIDI_250.camera.brightness"] = 128u,
            ["VIDI_250.zoom.value"] = 100u, ["VIDI_250.pan.value"] = 0, ["VIDI_250.tilt.value"] = 0
        }, SettingsRig.Values(entity));
        // The route id is read from the engine identifiers file the agent persisted; every
        // component must carry exactly that route, no groups, and one conformance equal to the
        // last dot-separated part of its key, e.g. brightness.
        var routeId = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(
            OptionsHelper.GetPeripheralPersistenceDirectory(Camera), "engine_identifiers.json")))!["RouteId"]!;
        Assert.All(entity.Components, c => Assert.Equal((routeId, 0, c.ApplicationKey.Split('.')[^1]),
            (Assert.Single(c.Routes), c.Groups.Count, Assert.Single(c.Conformances))));
        var zoom = entity.Components.Single(c => c.ApplicationKey == "VIDI_250.zoom.value").ValueComponent;
        Assert.Equal(("Zoom", 100u, 500u), (zoom.FriendlyName, zoom.PayloadMeta.MetaUint32Type.Min, zoom.PayloadMeta.MetaUint32Type.Max));
    }

    [Fact]
    public async Task ASettingChangedOnTheDeviceBecomesTheComponentsCurrentValue()
    {
        await StartAsync(Camera, "VIDI_250");
        await Task.Delay(1000); // the settings watch stream opens

        // Changes brightness on the device side through the file; the agent must pick it up
        // through the settings watch stream.
        _rig.EditDevice(Camera, d => d["settings"]!["camera"]!["brightness"] = 200);

        // The pattern 200u matches only a boxed uint, so the value must come back with its Uint32
        // payload type.
        await SettingsRig.Until(async () => (await ValuesAsync(Camera))["VIDI_250.camera.brightness"] is 200u);
    }

    [Fact]
    public async Task CloudWritesReachTheServiceOfTheirSourceAsNestedJsonWithTheirMirrors()
    {
        await StartAsync(Camera, "VIDI_250");
        await StartAsync(Bar, "PARLE");

        // Each accepted write must be answered "0"; the device file is then polled for the values
        // as the device stores them, so the string mode is checked as an integer.
        Assert.Equal("0", await _rig.WriteAsync("dev-" + Camera, "VIDI_250.camera.eptz_mode", new Payload { StringType = new PayloadTypeString { Value = "Tiling" } }));
        Assert.Equal("0", await _rig.WriteAsync("dev-" + Camera, "VIDI_250.zoom.value", Uint(300)));
        Assert.Equal("0", await _rig.WriteAsync("dev-" + Bar, "PARLE.audio.mic_mute", Bool(true)));

        await SettingsRig.Until(() =>
        {
            JsonNode camera = _rig.Device(Camera), bar = _rig.Device(Bar)["settings"]!;
            // Zoom lands under the top-level camera section rather than settings, and muting the
            // microphone must also set the LED mute indicator in the same file.
            return Task.FromResult((int)camera["settings"]!["camera"]!["eptz_mode"]! == 8 && (int)camera["camera"]!["zoom"]!["value"]! == 300
                && (bool)bar["audio"]!["mic_mute"]! && (bool)bar["led"]!["mute_indicator"]!);
        });
    }

    [Fact]
    public async Task CloudWritesOutsideTheRangeOrWhileTheDeviceIsBusyNeverReachIt()
    {
        await StartAsync(Camera, "VIDI_250");
        var busy = _rig.Services.GetRequiredService<IDeviceBusyStateService>();

        // The engine replies "0" even to this write, so a rejection is only visible as an
        // unchanged value in the device file after the 1.5-second wait.
        Assert.Equal("0", await _rig.WriteAsync("dev-" + Camera, "VIDI_250.camera.brightness", Uint(256)));
        await Task.Delay(1500);
        Assert.NotEqual(256, (int)_rig.Device(Camera)["settings"]!["camera"]!["brightness"]!);
        Assert.Equal("0", await _rig.WriteAsync("dev-" + Camera, "VIDI_250.camera.brightness", Uint(255)));
        await SettingsRig.Until(() => Task.FromResult((int)_rig.Device(Camera)["settings"]!["camera"]!["brightness"]! == 255));
        // While the device is flagged busy for a firmware update, a write of 10 is acknowledged
        // but must not be applied; the flag is cleared before the final check so later tests are
        // unaffected.
        Assert.True(busy.TrySetBusy(Camera, DeviceBusyReason.FirmwareUpdate, true));
        Assert.Equal("0", await _rig.WriteAsync("dev-" + Camera, "VIDI_250.camera.brightness", Uint(10)));
        await Task.Delay(1500);
        busy.ClearBusy(Camera);

        Assert.Equal(255, (int)_rig.Device(Camera)["settings"]!["camera"]!["brightness"]!);
    }

    /// <summary>
    /// A token cancelled before the call must end the device list with OperationCanceledException
    /// or a subclass.
    /// </summary>
    [Fact]
    public async Task ACancelledDeviceListEndsAsCancelled() =>
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _rig.Services.GetRequiredService<IGrpcClient>().ListDevicesAsync(new CancellationToken(true)));

    [Fact]
    public async Task TheComputeEngineIsSeededWithTheBiosByomStateAndACloudWriteTogglesIt()
    {
        // Written before the agent starts, so the initial byom value must come from the BIOS state
        // file.
        File.WriteAllText(_rig.BiosFile, """{ "BYOM": true, "SupervisorPassword": "" }""");

        await StartAsync("PC-0001", "UCC-MTR", isPeripheral: false);

        Assert.Equal(true, (await ValuesAsync("PC-0001"))["UCC-MTR.byom"]);
        Assert.Equal("0", await _rig.WriteAsync("dev-PC-0001", "UCC-MTR.byom", Bool(false)));
        // Up to 30 seconds, since the write reaches the file only through the BIOS script run by
        // BYOMService.
        await SettingsRig.Until(() => Task.FromResult(!(bool)JsonNode.Parse(File.ReadAllText(_rig.BiosFile))!["BYOM"]!), 30);
    }

    [Fact]
    public async Task TheSavedReportAndEngineIdentifiersAreReadBackOnTheNextStart()
    {
        // Clearing the persistence folder makes the first start create fresh identifiers and a
        // fresh saved report.
        var dir = OptionsHelper.GetPeripheralPersistenceDirectory(Bar);
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
        var first = await StartAsync(Bar, "PARLE");
        var reported = await _rig.ReportAsync("dev-" + Bar);
        await first.DisposeAsync();
        var identifiers = File.ReadAllText(Path.Combine(dir, "engine_identifiers.json"));

        // The binary and JSON copies on disk must both equal the report served over NATS, and its
        // EngineId must match the identifiers file.
        var saved = PersistedEntityReport.Parser.ParseFrom(File.ReadAllBytes(Path.Combine(dir, "entity_report.pb")));
        Assert.Equal(reported, saved);
        Assert.Equal(saved, JsonParser.Default.Parse<PersistedEntityReport>(File.ReadAllText(Path.Combine(dir, "entity_report.json"))));
        Assert.Equal((string)JsonNode.Parse(identifiers)!["EngineId"]!, saved.EngineId);

        // The second start must serve the identical report and leave the identifiers file
        // unchanged, byte for byte.
        await StartAsync(Bar, "PARLE");

        Assert.Equal(reported, await _rig.ReportAsync("dev-" + Bar));
        Assert.Equal(identifiers, File.ReadAllText(Path.Combine(dir, "engine_identifiers.json")));
    }
}
