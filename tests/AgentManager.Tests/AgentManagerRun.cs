using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json.Nodes;
using NATS.Client.Core;

namespace AgentManager.Tests;

/// <summary>
/// The built service started as the README starts it (WelvitecAgentManagerService/run-linux.sh, which
/// stays in the tests' lo-only namespace), in a mount and PID namespace of its own where a fresh
/// folder stands for /usr/share/Welvitec (the service's data root on Linux), with two peripherals
/// in the device stand-in's data file.
/// </summary>
public sealed class AgentManagerRun : IAsyncDisposable
{
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    private readonly StringBuilder _output = new();
    public string Root { get; } = Directory.CreateTempSubdirectory("agentmgr").FullName;
    public string Data => Path.Combine(Root, "Workplace", "Data");
    public Process Process { get; }
    public string Output { get { lock (_output) return _output.ToString(); } }
    /// <summary>The service's NLog file log, with the file its start-up archived.</summary>
    public string Log => string.Concat(Directory.GetFiles(Path.Combine(Root, "Workplace/Logs"), "AgentManager*.log").Select(File.ReadAllText));

    public AgentManagerRun(params string[] args) : this(_ => { }, args) { }

    /// <summary>prepareData gets the service's data folder before the service starts.</summary>
    public AgentManagerRun(Action<string> prepareData, params string[] args)
    {
        if (!NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback))
            throw new InvalidOperationException("The service runs only in a network namespace that holds just lo (tests/run.sh)");
        Directory.CreateDirectory("/usr/share/Welvitec");
        File.WriteAllText(Path.Combine(Root, "devices.json"), """
            {"devices":[{"serial":"CAM-1","device_type":"VIDI_250","firmware_version":"1.4.2"},
                        {"serial":"MIC-1","device_type":"PARLE","firmware_version":"2.0.7"}]}
            """);
        prepareData(Data);
        var start = new ProcessStartInfo("unshare", ["--mount", "--pid", "--fork", "--mount-proc", "bash", "-c",
            "mount --bind \"$0\" /usr/share/Welvitec && exec bash \"$@\"", Root,
            Path.Combine(Repo, "WelvitecAgentManagerService/run-linux.sh"), .. args])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["DataFile"] = Path.Combine(Root, "devices.json") }
        };
        Process = Process.Start(start)!;
        Process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public async ValueTask DisposeAsync()
    {
        Process.Kill(entireProcessTree: true);
        await Process.WaitForExitAsync();
        Directory.Delete(Root, true);
    }

    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(200);
        }
    }

    /// <summary>The replies to a discovery request on the info server, as the set-up app collects them.</summary>
    public static async Task<List<JsonNode>> DiscoverAsync(NatsConnection info)
    {
        var inbox = info.NewInbox();
        await using var sub = await info.SubscribeCoreAsync<string>(inbox);
        await info.PublishAsync("bwp.discover", "", replyTo: inbox);
        var replies = new List<JsonNode>();
        using var window = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        try
        {
            // Before any agent subscribes the server answers with an empty "no responders" status.
            await foreach (var msg in sub.Msgs.ReadAllAsync(window.Token))
                if (msg.Data != null)
                    replies.Add(JsonNode.Parse(msg.Data)!);
        }
        catch (OperationCanceledException) { }
        return replies;
    }
}

/// <summary>
/// One running service for the job tests, publishing metrics every second; a cloud-side client on
/// the info server (4222) and one on the relay server (4224) recording every status it publishes.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public AgentManagerRun Run { get; } = new("--NatsConfiguration:MetricsPublishIntervalSec=1");
    public NatsConnection Info { get; private set; } = null!;
    public NatsConnection Relay { get; private set; } = null!;
    public ConcurrentQueue<(string Subject, DateTime At, byte[] Data)> Statuses { get; } = new();
    private readonly CancellationTokenSource _stop = new();

    public async Task InitializeAsync()
    {
        Info = await ConnectAsync(4222);
        Relay = await ConnectAsync(4224);
        var statuses = await Relay.SubscribeCoreAsync<byte[]>("bwp.deviceapi.status.>", cancellationToken: _stop.Token);
        _ = Task.Run(async () =>
        {
            await foreach (var msg in statuses.Msgs.ReadAllAsync(_stop.Token))
                Statuses.Enqueue((msg.Subject, DateTime.UtcNow, msg.Data ?? []));
        });
        // Ready once the compute device and both peripherals answer discovery.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while ((await DiscoverAsync()).Count < 3)
            Assert.True(DateTime.UtcNow < deadline, "devices not discovered in time:\n" + Run.Output);
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        await Info.DisposeAsync();
        await Relay.DisposeAsync();
        await Run.DisposeAsync();
    }

    public Task<List<JsonNode>> DiscoverAsync() => AgentManagerRun.DiscoverAsync(Info);

    public bool Published(string subject, DateTime since) => Statuses.Any(s => s.Subject == subject && s.At >= since);

    private async Task<NatsConnection> ConnectAsync(int port)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            var nats = new NatsConnection(new NatsOpts { Url = $"nats://127.0.0.1:{port}" });
            try
            {
                await nats.ConnectAsync();
                return nats;
            }
            catch (NatsException) when (DateTime.UtcNow < deadline)
            {
                await nats.DisposeAsync();
                await Task.Delay(500);
            }
        }
    }
}
