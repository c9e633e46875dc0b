/*
 * Drives the running service from outside through a shared ServiceFixture. Discovery and
 * registration requests go over the fixture's info server connection, statuses are checked with
 * Published, and registration files are written and deleted directly in the service's data folder.
 * One test starts its own service run with a broken setting, and another starts its own
 * nats-server and NatsClientManager, so neither depends on the fixture.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Biampworkplace.Device.Common.V1;
using Google.Protobuf;
using Makaretu.Dns;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Messaging;
using Welvitec.AgentManager.Service.Models;

namespace AgentManager.Tests;

/// <summary>
/// The service's first jobs driven from outside as the set-up app and the cloud drive them: an mDNS
/// query, requests on the info server, statuses on the relay server, the registration files.
/// </summary>
public class ServiceJobTests : IClassFixture<ServiceFixture>
{
    private readonly ServiceFixture _service;

    public ServiceJobTests(ServiceFixture service) => _service = service;

    [Fact]
    public void StartValidatesWritesTheRelayConfigurationStartsTheRelayAndConnectsToBoth()
    {
        var config = JsonSerializer.Deserialize<RelayServerConfiguration>(File.ReadAllText(Path.Combine(_service.Run.Data, "workplace-config.json")))!;
        Assert.Equal("00000000", config.DeviceInfo.SerialNumber);
        Assert.Equal(NatsConnectionState.Open, _service.Info.ConnectionState);
        Assert.Equal(NatsConnectionState.Open, _service.Relay.ConnectionState);
        Assert.Contains("Configuration validation passed.", _service.Run.Log);
    }

    [Fact]
    public async Task StartWithARequiredSettingMissingLogsWhyAndEnds()
    {
        // Overrides ConfigDirectory with an empty value; WaitForExitAsync throws if the process
        // has not ended within 60 s.
        await using var run = new AgentManagerRun("--ConfigDirectory=");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await run.Process.WaitForExitAsync(timeout.Token);
        Assert.NotEqual(0, run.Process.ExitCode);
        Assert.Contains("ConfigDirectory is not set in configuration.", run.Log);
    }

    [Fact]
    public async Task AnMdnsQueryGetsTheInstanceItsPortAndTxtRecords()
    {
        var records = new List<ResourceRecord>();
        using var mdns = new MulticastService();
        // Answers and additional records are both kept, so PTR, SRV and TXT records are found in
        // either section.
        mdns.AnswerReceived += (_, e) => { lock (records) records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords)); };
        mdns.Start();
        // A short wait so the listener is running before the query goes out.
        await Task.Delay(300);
        mdns.SendQuery("_welvitec-wpdiscovery._tcp.local", type: DnsType.PTR);
        // The expected instance is the host name under the discovery service type.
        var instance = $"{System.Net.Dns.GetHostName()}._welvitec-wpdiscovery._tcp.local";
        await AgentManagerRun.Until(() => { lock (records) return records.OfType<SRVRecord>().Any() && records.OfType<TXTRecord>().Any(); }, 5);
        lock (records)
        {
            Assert.Contains(records.OfType<PTRRecord>(), r => r.DomainName.ToString() == instance);
            // The SRV record advertises 4222, the info server port.
            Assert.Contains(records.OfType<SRVRecord>(), r => r.Name.ToString() == instance && r.Port == 4222);
            Assert.Contains(records.OfType<TXTRecord>(), r => r.Name.ToString() == instance && r.Strings.Contains("txtvers=1"));
        }
    }

    [Fact]
    public async Task EachDeviceAnswersDiscoveryWithItsDescription()
    {
        var replies = (await _service.DiscoverAsync()).ToDictionary(r => (string)r["Serial"]!);

        // All three devices answer, compared after sorting by serial.
        Assert.Equal(["00000000", "CAM-1", "MIC-1"], replies.Keys.Order());
        Assert.Equal("UCC-", (string)replies["00000000"]["ModelName"]!);
        Assert.Equal("VIDI", (string)replies["CAM-1"]["DeviceType"]!);
        Assert.Equal("1.4.2", (string)replies["CAM-1"]["Version"]!);
        Assert.Equal(File.ReadAllText(Path.Combine(_service.Run.Data, "Peripherals/CAM-1/ephemeral_id.txt")), (string)replies["CAM-1"]["EphemeralId"]!);
        // The connector port is nested two levels deep, under HostDevice and then host_device.
        Assert.Equal(4222, (int)replies["CAM-1"]["HostDevice"]!["host_device"]!["nats_connector_port"]!);
    }

    [Fact]
    public async Task RegisteringTheComputeThenAPeripheralProvisionsThemAndStartsTheirAgents()
    {
        var since = DateTime.UtcNow;
        // Maps each serial to its ephemeral id, which forms the middle of the
        // register.<id>.publicKey and register.<id>.jwt subjects.
        var discovered = (await _service.DiscoverAsync()).ToDictionary(r => (string)r["Serial"]!, r => (string)r["EphemeralId"]!);
        // Registers the compute first, with its files in the root data folder, and then the camera
        // in its peripheral folder.
        foreach (var (serial, folder, deviceId) in new[] { ("00000000", "", "cloud-compute"), ("CAM-1", "Peripherals/CAM-1", "cloud-cam") })
        {
            var dir = Path.Combine(_service.Run.Data, folder);
            var key = DevicePublicKey.Parser.ParseFrom(await RequestAsync($"register.{discovered[serial]}.publicKey", new RegisterRequest { DatabaseUrl = "db" }.ToByteArray()));
            // The public key handed out is the first line of that device's keypair.txt.
            Assert.Equal(File.ReadAllLines(Path.Combine(dir, "keypair.txt"))[0], key.Key);

            var reply = DeviceJwt.Parser.ParseFrom(await RequestAsync($"register.{discovered[serial]}.jwt", new DeviceJwt
            {
                DeviceId = deviceId, OrgId = "org-7", LocationID = "loc-7", Jwt = "jwt-" + deviceId, NatsUrl = "nats://127.0.0.1:4224"
            }.ToByteArray()));

            Assert.Equal("0", reply.StatusCode);
            Assert.Equal([deviceId, "org-7", "loc-7"], File.ReadAllLines(Path.Combine(dir, "bwpids.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "credentials.creds")) && File.Exists(Path.Combine(dir, "nats.conf")));
            // The provisioned status shows up on the relay once the files are written.
            await AgentManagerRun.Until(() => _service.Published($"bwp.deviceapi.status.device_id.{deviceId}.common.provisioned", since));
            // The maintenance agent, started on RegistrationReady, publishes the device's metrics.
            await AgentManagerRun.Until(() => _service.Published($"bwp.deviceapi.status.device_id.{deviceId}.common.metrics", since));
        }

        // 0x0A is the tag of field 1 with a length to follow, but no length follows, so parsing
        // the request fails.
        var malformed = DevicePublicKey.Parser.ParseFrom(await RequestAsync($"register.{discovered["MIC-1"]}.publicKey", [0x0A]));
        Assert.Equal(EnumHelper.NatsStatus.UnmarshalError.ToValueString(), malformed.StatusCode);
        // The error reply carries an empty key.
        Assert.Empty(malformed.Key);
    }

    [Fact]
    public async Task DeletingTheRegistrationFilesReturnsTheDeviceToDiscoveryAndRestoringThemRegistersItAgain()
    {
        var dir = Path.Combine(_service.Run.Data, "Peripherals/MIC-1");
        var metrics = "bwp.deviceapi.status.device_id.cloud-mic.common.metrics";
        var files = new Dictionary<string, string>
        {
            ["bwpids.txt"] = "cloud-mic\norg-7\nloc-7\n",
            ["credentials.creds"] = "-----BEGIN NATS USER JWT-----\njwt-mic\n------END NATS USER JWT------\n",
            ["nats.conf"] = "server: nats://127.0.0.1:4224\n",
            ["keypair.txt"] = "UPUBLICKEY\nSUSEED\n"
        };
        // Takes the start time before writing the files and treats a fresh metrics status as proof
        // of registration.
        async Task WriteFilesAndSeeItRegisteredAsync()
        {
            var since = DateTime.UtcNow;
            foreach (var (name, content) in files)
                File.WriteAllText(Path.Combine(dir, name), content);
            await AgentManagerRun.Until(() => _service.Published(metrics, since));
        }

        await WriteFilesAndSeeItRegisteredAsync();
        foreach (var name in files.Keys)
            File.Delete(Path.Combine(dir, name));
        var deleted = DateTime.UtcNow;
        // Back to discovery: the maintenance agent is gone, so its metrics stop.
        await AgentManagerRun.Until(() => DateTime.UtcNow > deleted.AddSeconds(3) && !_service.Published(metrics, DateTime.UtcNow.AddSeconds(-2.5)));
        Assert.Contains(await _service.DiscoverAsync(), r => (string)r["Serial"]! == "MIC-1" && r["WorkplaceInformation"] == null);
        // Writing the files back registers the microphone again, leaving it as it was for later
        // tests.
        await WriteFilesAndSeeItRegisteredAsync();
    }

    [Fact]
    public async Task ANatsClientThatConnectsRunsOneConnectionMonitor()
    {
        // Port 0 makes the OS assign a free port; the listener is stopped again so nats-server can
        // bind that port.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = System.Diagnostics.Process.Start("nats-server", ["-a", "127.0.0.1", "-p", $"{port}"]);
        var log = new LogLines();
        try
        {
            var client = new NatsClientManager(Microsoft.Extensions.Options.Options.Create(new NatsOptions { NatsUrl = $"nats://127.0.0.1:{port}", ConnectionRetryCount = 5 }), log);
            await client.ConnectAsync();
            await client.DisposeAsync();
            // Gives the monitor 2.5 s after the dispose to log that it stopped.
            await Task.Delay(2500);
        }
        finally
        {
            server.Kill();
        }

        // Exactly one stop line means a single connection monitor was running.
        Assert.Single(log.Lines, l => l.StartsWith("Connection monitor stopped"));
    }

    /// <summary>
    /// Keeps every formatted message, at any level, so the test can search them.
    /// </summary>
    private sealed class LogLines : ILogger<NatsClientManager>
    {
        public ConcurrentQueue<string> Lines { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Lines.Enqueue(formatter(state, exception));
    }

    /// <summary>
    /// Waits up to 10 s for the reply and assumes it carries data.
    /// </summary>
    private async Task<byte[]> RequestAsync(string subject, byte[] data) =>
        (await _service.Info.RequestAsync<byte[], byte[]>(subject, data, replyOpts: new NatsSubOpts { Timeout = TimeSpan.FromSeconds(10) })).Data!;
}
