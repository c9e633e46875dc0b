/*
 * Builds the registration pieces in-process over a temporary data folder and checks their file
 * rules: ephemeral ids, peripheral folder names, engine and route ids, the key pair and JWT
 * messages, and the watcher's events. xUnit creates a new instance for each test, so each test
 * gets its own folder, which Dispose deletes. The 1 s poll interval lets the watcher tests wait
 * only a few seconds.
 */
using Biampworkplace.Device.Common.V1;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Welvitec.AgentManager.Service.Engine.Services;
using Welvitec.AgentManager.Service.Handlers;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Providers;
using Welvitec.AgentManager.Service.Services;

namespace AgentManager.Tests;

public class RegistrationRuleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("registration").FullName;
    private readonly IOptions<RegistrationOptions> _options;
    /// <summary>
    /// Built from default GrpcOptions; the tests here only hand it to the handlers.
    /// </summary>
    private readonly GrpcClient _grpc = new(Options.Create(new GrpcOptions()), NullLogger<GrpcClient>.Instance);

    public RegistrationRuleTests() => _options = Options.Create(new RegistrationOptions { DataDirectory = _dir, PollIntervalSeconds = 1 });

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Each call builds a new handler, so repeated GetOrCreateEphemeralId calls show what persists
    /// on disk, not in memory.
    /// </summary>
    private DiscoveryHandler Discovery(string serial) => new(NullLogger<DiscoveryHandler>.Instance,
        new DeviceInfoDataProvider(NullLogger<DeviceInfoDataProvider>.Instance, Path.Combine(_dir, "workplace-config.json")),
        _options, _grpc, Options.Create(new NatsOptions()), serial,
        new DeviceCompositionProvider(NullLogger<DeviceCompositionProvider>.Instance, Options.Create(new DeviceCompositionOptions())));

    [Fact]
    public void EachDeviceKeepsItsEphemeralIdAcrossRestartsAndABlankOneIsReplaced()
    {
        // The camera's folder is created first, so its id can be saved under Peripherals/CAM-1.
        _options.Value.EnsurePeripheralDirectory("CAM-1");
        var compute = Discovery("SN-1").GetOrCreateEphemeralId();
        var camera = Discovery("CAM-1").GetOrCreateEphemeralId();

        Assert.NotEqual(compute, camera);
        // A new handler for the same serial reads back the id saved by the first one.
        Assert.Equal(compute, Discovery("SN-1").GetOrCreateEphemeralId());
        Assert.Equal(camera, File.ReadAllText(Path.Combine(_dir, "Peripherals/CAM-1/ephemeral_id.txt")));

        // Contents of only whitespace count as blank, so a new GUID replaces the saved id.
        File.WriteAllText(Path.Combine(_dir, "ephemeral_id.txt"), " ");
        var replaced = Discovery("SN-1").GetOrCreateEphemeralId();
        Assert.True(Guid.TryParse(replaced, out _) && replaced != compute);
    }

    [Fact]
    public void APeripheralFolderIsCreatedUnderTheNameItsDataIsLookedUpBy()
    {
        // The serial contains a slash; the folder that is created must be the one
        // GetDeviceDataDirectory resolves, whatever name that turns out to be.
        _options.Value.EnsurePeripheralDirectory("CAM/2");

        Assert.True(Directory.Exists(_options.Value.GetDeviceDataDirectory("CAM/2", true)));
    }

    [Fact]
    public void EngineAndRouteIdsStayOnePairWhenTheyCannotBeSaved()
    {
        // OptionsHelper paths are not under the temporary folder, so a unique serial keeps this
        // test clear of other runs.
        var serial = "UNSAVED-" + Guid.NewGuid().ToString("N");
        var blocker = OptionsHelper.GetPeripheralDataDirectory(serial);
        Directory.CreateDirectory(OptionsHelper.PeripheralsDirectoryPath);
        // A file placed where the device's folder should go makes saving the ids fail.
        File.WriteAllText(blocker, "a file where the device's folder goes");
        try
        {
            var ids = new EngineIdentifierService(NullLogger<EngineIdentifierService>.Instance);
            // Two calls on the same service still return the same id, even though nothing could be
            // written.
            Assert.Equal(ids.GetOrCreateEngineId(serial, true), ids.GetOrCreateEngineId(serial, true));
            Assert.Equal(ids.GetOrCreateRouteId(serial, true), ids.GetOrCreateRouteId(serial, true));
        }
        finally
        {
            // The blocker sits outside the temporary folder, so Dispose would not remove it; it is
            // deleted in finally.
            File.Delete(blocker);
        }
    }

    [Fact]
    public async Task TheJwtMessageWritesIdsCredentialsAndServerBesideTheKeyPairItsKeyCameFrom()
    {
        var handler = new RegistrationHandler(NullLogger<RegistrationHandler>.Instance, _options, _grpc, "SN-1");
        var key = DevicePublicKey.Parser.ParseFrom(await handler.HandlePublicKeyRequestAsync(new RegisterRequest().ToByteArray(), default));
        // A second request returns the same key, since the pair is kept in keypair.txt with the
        // public key on the first line and the seed on the second.
        var again = DevicePublicKey.Parser.ParseFrom(await handler.HandlePublicKeyRequestAsync(new RegisterRequest().ToByteArray(), default));
        var keyPair = File.ReadAllLines(Path.Combine(_dir, "keypair.txt"));
        Assert.Equal(key.Key, again.Key);
        Assert.Equal(key.Key, keyPair[0]);

        // A cloud reply with status 500 is refused: the answer carries the unmarshal-error status
        // and no bwpids.txt is written.
        var refused = await handler.HandleJwtResponseAsync(new DeviceJwt { StatusCode = "500", DeviceId = "cloud-1" }.ToByteArray(), default);
        Assert.Equal(EnumHelper.NatsStatus.UnmarshalError.ToValueString(), DeviceJwt.Parser.ParseFrom(refused.Response).StatusCode);
        Assert.False(File.Exists(Path.Combine(_dir, "bwpids.txt")));

        var (response, deviceId, jwt) = await handler.HandleJwtResponseAsync(new DeviceJwt
        {
            DeviceId = "cloud-1", OrgId = "org-1", LocationID = "loc-1", Jwt = "jwt-1", NatsUrl = "nats://relay:4224"
        }.ToByteArray(), default);

        // A status of "0" is success, and the handler hands back the device id and the JWT.
        Assert.Equal(("0", "cloud-1", "jwt-1"), (DeviceJwt.Parser.ParseFrom(response).StatusCode, deviceId, jwt));
        Assert.Equal(["cloud-1", "org-1", "loc-1"], File.ReadAllLines(Path.Combine(_dir, "bwpids.txt")));
        var creds = File.ReadAllText(Path.Combine(_dir, "credentials.creds"));
        // The credentials file uses CRLF line endings and holds the JWT together with the seed
        // from keypair.txt, while nats.conf below uses LF.
        Assert.Contains("-----BEGIN NATS USER JWT-----\r\njwt-1\r\n------END NATS USER JWT------", creds);
        Assert.Contains($"-----BEGIN USER NKEY SEED-----\r\n{keyPair[1]}\r\n------END USER NKEY SEED------", creds);
        Assert.Equal("# NATS Server Configuration\nserver: nats://relay:4224\n", File.ReadAllText(Path.Combine(_dir, "nats.conf")));
    }

    [Fact]
    public async Task TheWatcherCountsADeviceRegisteredOnlyWithEveryFileAndTwoIdsNamingTheComputeByItsCloudId()
    {
        var events = new List<string>();
        var watcher = new RegistrationWatcher(NullLogger<RegistrationWatcher>.Instance, _options);
        // The handlers may run on the watcher's own thread, so the list is locked.
        watcher.Registered += (_, e) => { lock (events) events.Add("+" + e.DeviceId); };
        watcher.Unregistered += (_, e) => { lock (events) events.Add("-" + e.DeviceId); };
        var peripheral = Path.Combine(_dir, "Peripherals/CAM-1");
        Directory.CreateDirectory(peripheral);
        foreach (var dir in new[] { _dir, peripheral })
            foreach (var name in RegistrationFileNames.RequiredFiles)
                File.WriteAllText(Path.Combine(dir, name), name == RegistrationFileNames.BwpIds ? "cloud-c\n" : "x");
        await watcher.StartAsync(default);
        try
        {
            // 1.5 s covers at least one 1 s poll, and no event may arrive while only one id is
            // present.
            await Task.Delay(1500);
            Assert.Empty(events);

            // Adding the org id as a second line completes the registration of both devices.
            File.AppendAllText(Path.Combine(_dir, "bwpids.txt"), "org-1\n");
            File.AppendAllText(Path.Combine(peripheral, "bwpids.txt"), "org-1\n");
            await AgentManagerRun.Until(() => { lock (events) return events.Count == 2; }, 5);
            Assert.True(watcher.IsRegistered("cloud-c") && watcher.IsRegistered("CAM-1"));

            // Removing any one required file unregisters the device.
            File.Delete(Path.Combine(peripheral, "credentials.creds"));
            await AgentManagerRun.Until(() => { lock (events) return events.Contains("-CAM-1"); }, 5);
            // Ordinal order puts '+' (0x2B) before '-' (0x2D) and 'C' before 'c', giving this
            // order. The compute appears under its cloud id, cloud-c, and the camera under its
            // folder name, CAM-1.
            Assert.Equal(["+CAM-1", "+cloud-c", "-CAM-1"], events.Order(StringComparer.Ordinal));
        }
        finally
        {
            await watcher.StopAsync(default);
        }
    }

    [Fact]
    public async Task AConfiguredIdFileNameAlsoNamesTheComputeDevice()
    {
        // Replaces the first default required name with BWPIDS.TXT, which then also holds the ids.
        _options.Value.RequiredFiles = ["BWPIDS.TXT", .. RegistrationFileNames.RequiredFiles.Skip(1)];
        foreach (var name in _options.Value.RequiredFiles)
            File.WriteAllText(Path.Combine(_dir, name), name == "BWPIDS.TXT" ? "cloud-c\norg-1\n" : "x");
        var watcher = new RegistrationWatcher(NullLogger<RegistrationWatcher>.Instance, _options);
        await watcher.StartAsync(default);
        try
        {
            using var provider = new RegistrationDataProvider(NullLogger<RegistrationDataProvider>.Instance, watcher, _options);
            // Both the watcher and the provider must pick the ids up from the configured file
            // name.
            await AgentManagerRun.Until(() => watcher.IsRegistered("cloud-c") && provider.Current?.OrgId == "org-1", 5);
        }
        finally
        {
            await watcher.StopAsync(default);
        }
    }
}
