/*
 * End-to-end maintenance tests that run against one shared service process. MaintenanceRig starts
 * the service with three devices already registered by their files, puts the scripts from stubs/os
 * first on PATH, runs a Python blob store, and keeps every status the relay delivers along with
 * its arrival time. Each test sends a command through CommandAsync and then polls until the
 * expected entry appears, either in a log file read back through Lines or in the recorded statuses
 * filtered through Published. The rig is a class fixture, so state left by earlier tests remains.
 * Each test therefore counts log lines from its own start time, or message occurrences above a
 * baseline, instead of absolute totals.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Biampworkplace.Device.Common.V1;
using Biampworkplace.Device.Core.V1;
using Biampworkplace.Device.Englogs.V1;
using Google.Protobuf;
using NATS.Client.Core;
using Welvitec.AgentManager.Service.Models;

namespace AgentManager.Tests;

/// <summary>The service takes fixed ports, so the maintenance tests run alone, after the others.</summary>
[CollectionDefinition(nameof(MaintenanceRig), DisableParallelization = true)]
public class MaintenanceCollection;

/// <summary>
/// The service (AgentManagerRun) with the compute device and both peripherals registered by their
/// files before it starts, statuses every second, a 2 s reboot delay and a 4 KB peripheral
/// download limit; the OS command stand-ins first on PATH, recording into a file of their own; the
/// blob store stand-in serving firmware and taking uploads; a cloud-side client on the relay server
/// keeping every status.
/// </summary>
public sealed class MaintenanceRig : IAsyncLifetime
{
    /// <summary>
    /// Walks five directories up from the test output folder to reach the repository root, where
    /// stubs/os and stubs/blobstore.py are looked up.
    /// </summary>
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// A fresh temporary folder for the rig that holds the blobs folder and the OS command log;
    /// DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("maintenance").FullName;
    private Process _blobStore = null!;
    /// <summary>
    /// DisposeAsync cancels this first, so the status subscription and its reading loop end before
    /// the relay connection is disposed.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    public AgentManagerRun Run { get; private set; } = null!;
    public NatsConnection Relay { get; private set; } = null!;
    /// <summary>
    /// Filled by a background loop, which is why it is a concurrent queue; each entry keeps the UTC
    /// arrival time that Published filters on.
    /// </summary>
    public ConcurrentQueue<(string Subject, DateTime At, byte[] Data)> Statuses { get; } = new();
    /// <summary>
    /// Every read creates the folder if it is missing, so tests can drop firmware files into it
    /// directly; the same folder is handed to the blob store at start.
    /// </summary>
    public string Blobs => Directory.CreateDirectory(Path.Combine(_dir, "blobs")).FullName;
    /// <summary>
    /// Empty until InitializeAsync reads the blob store's port.
    /// </summary>
    public string BlobUrl { get; private set; } = "";
    /// <summary>
    /// The scripts in stubs/os append their lines here; they learn the path from the
    /// OS_COMMANDS_LOG environment variable.
    /// </summary>
    public string OsCommandsLog => Path.Combine(_dir, "os-commands.log");
    /// <summary>
    /// Log under the run's root where peripheral commands show up, e.g. "CAM-1 Reboot"; it reads
    /// Run.Root, so it is only usable after InitializeAsync has set Run.
    /// </summary>
    public string CommandsLog => Path.Combine(Run.Root, "commands.log");

    /// <summary>
    /// The steps are ordered: environment first, then the blob store and its URL, then the service,
    /// then the relay subscription. A process started later with the default environment therefore
    /// sees the changed PATH and log variable.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Prepends the stub folder with a ':' separator (the Unix PATH form), so systemctl and
        // shutdown resolve to the stubs that log rather than to the real commands.
        Environment.SetEnvironmentVariable("PATH", $"{Repo}/stubs/os:{Environment.GetEnvironmentVariable("PATH")}");
        Environment.SetEnvironmentVariable("OS_COMMANDS_LOG", OsCommandsLog);
        // The script gets the blobs folder as its argument; standard output is redirected only so
        // its first line, the port, can be read.
        _blobStore = Process.Start(new ProcessStartInfo("python3", [Path.Combine(Repo, "stubs/blobstore.py"), Blobs]) { RedirectStandardOutput = true })!;
        BlobUrl = $"http://127.0.0.1:{await _blobStore.StandardOutput.ReadLineAsync()}";

        // The callback writes the registration files into the data folder before the service is
        // started. The root folder stands for the compute and Peripherals/CAM-1 and
        // Peripherals/MIC-1 stand for the two peripherals, so all three count as registered from
        // the first scan.
        Run = new AgentManagerRun(data =>
        {
            foreach (var (folder, deviceId) in new[] { ("", "cloud-pc"), ("Peripherals/CAM-1", "cloud-cam"), ("Peripherals/MIC-1", "cloud-mic") })
            {
                var dir = Directory.CreateDirectory(Path.Combine(data, folder)).FullName;
                // One value per line: device id, org id, location id. The org-9 written here is
                // what the status headers are later expected to carry.
                File.WriteAllText(Path.Combine(dir, "bwpids.txt"), $"{deviceId}\norg-9\nloc-9\n");
                File.WriteAllText(Path.Combine(dir, "credentials.creds"), $"-----BEGIN NATS USER JWT-----\njwt-{deviceId}\n------END NATS USER JWT------\n");
                // Points every device at the relay server on port 4224, the same server the Relay
                // connection below subscribes to.
                File.WriteAllText(Path.Combine(dir, "nats.conf"), "server: nats://127.0.0.1:4224\n");
                File.WriteAllText(Path.Combine(dir, "keypair.txt"), "UPUBLICKEY\nSUSEED\n");
            }
        }, "--NatsConfiguration:MetricsPublishIntervalSec=1", "--NatsConfiguration:DeviceInfoPublishIntervalSec=1",
            "--NatsConfiguration:DeviceHierarchyPublishIntervalSec=1", "--RebootOptions:DelaySeconds=2", "--PeripheralFirmwareUpdate:MaxDownloadSizeBytes=4096");

        // Split yields one more piece than there are occurrences, so a length of 4 means the line
        // has appeared three times, matching the three registered devices; up to 90 s is allowed.
        await AgentManagerRun.Until(() => Run.Output.Split("All subscriptions established for MaintenanceAndMonitoringAgent").Length == 4, 90);
        Relay = new NatsConnection(new NatsOpts { Url = "nats://127.0.0.1:4224" });
        // The '>' wildcard matches every subject below bwp.deviceapi.status, for all devices and
        // all status kinds.
        var statuses = await Relay.SubscribeCoreAsync<byte[]>("bwp.deviceapi.status.>", cancellationToken: _stop.Token);
        // A background reader that is not awaited; it stops when _stop is cancelled in
        // DisposeAsync.
        _ = Task.Run(async () =>
        {
            // A null payload is stored as an empty array, so the protobuf parsers in the tests
            // always receive bytes.
            await foreach (var msg in statuses.Msgs.ReadAllAsync(_stop.Token))
                Statuses.Enqueue((msg.Subject, DateTime.UtcNow, msg.Data ?? []));
        });
    }

    /// <summary>
    /// Teardown runs in reverse dependency order: stop reading, close the relay client, stop the
    /// service, stop the blob store, and only then delete the folder its files live in.
    /// </summary>
    public async Task DisposeAsync()
    {
        _stop.Cancel();
        await Relay.DisposeAsync();
        await Run.DisposeAsync();
        // The rig waits for the exit after Kill, so the blob store has let go of the blobs folder
        // before Directory.Delete runs.
        _blobStore.Kill();
        await _blobStore.WaitForExitAsync();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A command as the cloud sends it; the reply's payload ("BUSY: " and why for a busy refusal). It follows
    /// the previous command's end by a moment, as a device's busy state clears when its handler returns.
    /// </summary>
    public async Task<byte[]> CommandAsync(string deviceId, string command, IMessage? request)
    {
        // The pause applies to every call, so each command costs at least 300 ms, even the first
        // one in a test.
        await Task.Delay(300);
        // Subject form bwp.deviceapi.command.device_id.<id>.<command>, e.g. cloud-cam and
        // common.reboot. A null request is sent as an empty payload, the reply is awaited for at
        // most 10 s, and a reply without data becomes an empty array.
        return (await Relay.RequestAsync<byte[], byte[]>($"bwp.deviceapi.command.device_id.{deviceId}.{command}", request?.ToByteArray() ?? [],
            replyOpts: new NatsSubOpts { Timeout = TimeSpan.FromSeconds(10) })).Data ?? [];
    }

    /// <summary>
    /// Needs an exact subject match, e.g. cloud-pc and common.metrics gives
    /// bwp.deviceapi.status.device_id.cloud-pc.common.metrics. It keeps only arrivals at or after
    /// since, in queue order, which is arrival order.
    /// </summary>
    public List<(DateTime At, byte[] Data)> Published(string deviceId, string status, DateTime since) =>
        Statuses.Where(s => s.Subject == $"bwp.deviceapi.status.device_id.{deviceId}.{status}" && s.At >= since).Select(s => (s.At, s.Data)).ToList();

    /// <summary>The lines "time entry" of a stand-in's log written since the given time.</summary>
    public static List<(DateTime At, string Entry)> Lines(string log, DateTime since) => !File.Exists(log) ? [] : File.ReadAllLines(log)
        .Select(l => l.Split(' ', 2)).Select(p => (DateTime.Parse(p[0], null, DateTimeStyles.RoundtripKind), p[1])).Where(l => l.Item1 >= since).ToList();
}

/// <summary>
/// Shares the non-parallel collection with the rig. The order of tests within the class is not
/// fixed, so each test measures from its own start and avoids depending on devices another test may
/// have changed.
/// </summary>
[Collection(nameof(MaintenanceRig))]
public class MaintenanceTests : IClassFixture<MaintenanceRig>
{
    private readonly MaintenanceRig _rig;

    public MaintenanceTests(MaintenanceRig rig) => _rig = rig;

    [Fact]
    public async Task UnregisterDeletesThePeripheralsRegistrationRepliesWithTheHeaderAndReturnsItToDiscovery()
    {
        // An empty UnregisterRequest is enough to unregister the device; the reply must be a
        // protobuf response whose header reports Success.
        var reply = UnregisterResponse.Parser.ParseFrom(await _rig.CommandAsync("cloud-mic", "common.unregister", new UnregisterRequest()));

        // IsType also fails when the reply has no header at all.
        Assert.Equal(ResponseHeader.Types.StatusCode.Success, Assert.IsType<ResponseHeader>(reply.Header).Status);
        // On disk, unregistration shows as the peripheral's bwpids.txt being gone.
        Assert.False(File.Exists(Path.Combine(_rig.Run.Data, "Peripherals/MIC-1/bwpids.txt")));
        // Back to discovery: it answers without its workplace information.
        await using var info = new NatsConnection(new NatsOpts { Url = "nats://127.0.0.1:4222" });
        // Repeats discovery on the info server at 4222 until MIC-1 answers with a null
        // WorkplaceInformation. It fails only once 20 s have passed; the loop has no delay of its
        // own, so each DiscoverAsync round sets the pace.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !(await AgentManagerRun.DiscoverAsync(info)).Any(r => (string?)r["Serial"] == "MIC-1" && r["WorkplaceInformation"] == null); )
            Assert.True(DateTime.UtcNow < deadline, "MIC-1 not back in discovery in time");
    }

    /// <summary>
    /// Checks only the compute and the camera, because the unregister test may already have removed
    /// the microphone's registration.
    /// </summary>
    [Fact]
    public async Task DevicesRegisteredBeforeTheStartAnswerDiscoveryWithTheirWorkplaceInformation()
    {
        await using var info = new NatsConnection(new NatsOpts { Url = "nats://127.0.0.1:4222" });

        var replies = (await AgentManagerRun.DiscoverAsync(info)).ToDictionary(r => (string)r["Serial"]!);

        // The compute answers under serial 00000000 and carries the device id taken from its root
        // bwpids.txt.
        Assert.Equal("cloud-pc", (string)replies["00000000"]["WorkplaceInformation"]!["DeviceId"]!);
        Assert.Equal("cloud-cam", (string)replies["CAM-1"]["WorkplaceInformation"]!["DeviceId"]!);
    }

    [Fact]
    public async Task APeripheralRebootRepliesFirstThenReachesTheDeviceAfterTheDelay()
    {
        var since = DateTime.UtcNow;
        // A null request makes the reboot command go out with an empty payload.
        var reply = RebootResponse.Parser.ParseFrom(await _rig.CommandAsync("cloud-cam", "common.reboot", null));
        var replied = DateTime.UtcNow;

        // The header echoes the device id and the command name without its "common." prefix.
        Assert.Equal(("cloud-cam", "reboot", ResponseHeader.Types.StatusCode.Success), (reply.Header.Id, reply.Header.Command, reply.Header.Status));
        // Lines splits each log line at its first space into a round-trip timestamp and the entry,
        // keeping lines at or after since; a missing log counts as no lines.
        await AgentManagerRun.Until(() => MaintenanceRig.Lines(_rig.CommandsLog, since).Count > 0);
        var reboot = Assert.Single(MaintenanceRig.Lines(_rig.CommandsLog, since));
        Assert.Equal("CAM-1 Reboot", reboot.Entry);
        // The device sees the reboot at least 1.9 s after the reply arrived, which matches the 2 s
        // RebootOptions delay less 0.1 s of slack for timing across processes.
        Assert.True(reboot.At - replied >= TimeSpan.FromSeconds(1.9));
    }

    [Fact]
    public async Task AComputeRebootRebootsThePeripheralsThenAfterTheDelayStopsTheServicesAndRebootsTheOs()
    {
        var since = DateTime.UtcNow;
        var reply = RebootResponse.Parser.ParseFrom(await _rig.CommandAsync("cloud-pc", "common.reboot", null));

        Assert.Equal(ResponseHeader.Types.StatusCode.Success, reply.Header.Status);
        // Waits until exactly three new OS command lines exist.
        await AgentManagerRun.Until(() => MaintenanceRig.Lines(_rig.OsCommandsLog, since).Count == 3);
        var os = MaintenanceRig.Lines(_rig.OsCommandsLog, since);
        // Compared in logged order: both services are stopped before the OS reboot is issued.
        Assert.Equal(["systemctl stop bwpcontroller.service", "systemctl stop bwpone.service", "shutdown -r now"], os.Select(l => l.Entry));
        var peripherals = MaintenanceRig.Lines(_rig.CommandsLog, since);
        // Sorted before comparing, since the two peripherals may be rebooted in either order.
        Assert.Equal(["CAM-1 Reboot", "MIC-1 Reboot"], peripherals.Select(l => l.Entry).Order());
        // The first OS command comes at least 2 s after the later of the two peripheral reboots,
        // so the delay is measured from when the peripherals are done.
        Assert.True(os[0].At - peripherals.Max(l => l.At) >= TimeSpan.FromSeconds(2));
    }

    [Fact]
    public async Task UnregisterAndFirmwareUpdateOfADeviceBusyRebootingAreRefusedByTheGate()
    {
        var since = DateTime.UtcNow;
        // The firmware file exists, so the update can only be refused by the busy gate and not by
        // a failed download.
        File.WriteAllBytes(Path.Combine(_rig.Blobs, "busy-fw.pfa"), RandomBytes(100));
        // The reboot is accepted, and its 2 s delay keeps the camera busy while the next two
        // commands arrive about 300 ms apart.
        Assert.NotEmpty(await _rig.CommandAsync("cloud-cam", "common.reboot", null));

        // A busy refusal comes back as plain UTF-8 text rather than as a protobuf response.
        Assert.StartsWith("BUSY: ", System.Text.Encoding.UTF8.GetString(await _rig.CommandAsync("cloud-cam", "common.unregister", new UnregisterRequest())));
        Assert.StartsWith("BUSY: ", System.Text.Encoding.UTF8.GetString(await _rig.CommandAsync("cloud-cam", "common.update_fw", new UpdateFwRequest { FileLocation = _rig.BlobUrl + "/busy-fw.pfa" })));
        // The registration files are still in place, so the refused unregister changed nothing.
        Assert.True(File.Exists(Path.Combine(_rig.Run.Data, "Peripherals/CAM-1/bwpids.txt")));
        await AgentManagerRun.Until(() => MaintenanceRig.Lines(_rig.CommandsLog, since).Count > 0);
        // One extra second gives a late firmware entry or a second reboot time to appear before
        // Single checks that only the reboot arrived.
        await Task.Delay(1000);
        Assert.Equal("CAM-1 Reboot", Assert.Single(MaintenanceRig.Lines(_rig.CommandsLog, since)).Entry);
    }

    [Fact]
    public async Task AfterTheRelayRestartsTheServiceReconnectsAndAnswersDiscoveryAgain()
    {
        const string established = "All subscriptions established for MaintenanceAndMonitoringAgent";
        // Baseline count of the line, so that occurrences from the rig's start do not satisfy the
        // wait below.
        var before = _rig.Run.Output.Split(established).Length;

        // The relay stand-in ends with its relay server; the service starts it again.
        static bool StartedBy(int pid, int ancestor) => pid == ancestor || pid > 1 && StartedBy(int.Parse(File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1].Split(' ')[1]), ancestor);
        // Kills the single nats-server whose command line mentions 4224 and that descends from the
        // service process, so no other nats-server on the host is hit; Single throws if none or
        // several match.
        Process.GetProcessesByName("nats-server").Single(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("4224") && StartedBy(p.Id, _rig.Run.Process.Id)).Kill();

        // Waits for at least two further occurrences beyond the baseline, up to 60 s, since
        // subscriptions are set up again after the reconnect.
        await AgentManagerRun.Until(() => _rig.Run.Output.Split(established).Length >= before + 2, 60);
        Assert.Contains("Operations NATS server reconnected (4224).", _rig.Run.Output);
        await using var info = new NatsConnection(new NatsOpts { Url = "nats://127.0.0.1:4222" });
        // The same discovery polling as in the unregister test, this time for the compute's
        // serial.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !(await AgentManagerRun.DiscoverAsync(info)).Any(r => (string?)r["Serial"] == "00000000"); )
            Assert.True(DateTime.UtcNow < deadline, "the compute not back in discovery in time");
    }

    [Fact]
    public async Task APeripheralFirmwareUpdateDownloadsTheArchiveStagesItForTheSerialAndRunsToCompletion()
    {
        var since = DateTime.UtcNow;
        // 3000 bytes stays under the rig's 4096-byte peripheral download limit.
        File.WriteAllBytes(Path.Combine(_rig.Blobs, "cam-fw.pfa"), RandomBytes(3000));

        // The ?sig=x query is not part of the staged name; the file is expected as cam-fw.pfa,
        // taken from the URL path alone.
        await _rig.CommandAsync("cloud-cam", "common.update_fw", new UpdateFwRequest { FileLocation = _rig.BlobUrl + "/cam-fw.pfa?sig=x" });

        await AgentManagerRun.Until(() => MaintenanceRig.Lines(_rig.CommandsLog, since).Count > 0);
        // Single proves that exactly one UpdateFirmware entry reached the camera and that it ended
        // as Completed.
        Assert.Equal("CAM-1 UpdateFirmware /usr/share/Welvitec/PeripheralFirmwareStaging/CAM-1/cam-fw.pfa Completed", Assert.Single(MaintenanceRig.Lines(_rig.CommandsLog, since)).Entry);
        // The staged copy under the run root must match the blob byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_rig.Blobs, "cam-fw.pfa")), File.ReadAllBytes(Path.Combine(_rig.Run.Root, "PeripheralFirmwareStaging/CAM-1/cam-fw.pfa")));
    }

    /// <summary>
    /// One row is 5000 bytes, over the 4096 limit; the other is small but is not a .pfa archive.
    /// </summary>
    [Theory]
    [InlineData("too-big.pfa", 5000)]
    [InlineData("readme.txt", 100)]
    public async Task ADownloadOverTheSizeLimitOrOfAnotherTypeIsRefusedAndNothingIsStaged(string name, int size)
    {
        const string refused = "Peripheral firmware download failed. USB daemon will NOT be notified.";
        // The baseline count of the refusal message, since earlier refusals stay in the output.
        var before = _rig.Run.Output.Split(refused).Length;
        File.WriteAllBytes(Path.Combine(_rig.Blobs, name), RandomBytes(size));

        await _rig.CommandAsync("cloud-cam", "common.update_fw", new UpdateFwRequest { FileLocation = $"{_rig.BlobUrl}/{name}" });

        // Waits for one more refusal than before, so only this download's refusal can satisfy the
        // wait.
        await AgentManagerRun.Until(() => _rig.Run.Output.Split(refused).Length > before);
        Assert.False(File.Exists(Path.Combine(_rig.Run.Root, "PeripheralFirmwareStaging/CAM-1", name)));
        // The temporary download folder holds no files afterwards, so a refused download leaves no
        // partial file behind.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_rig.Run.Root, "FirmwareUpdateTemp"), "*", SearchOption.AllDirectories));
        // The commands log may not exist yet if no peripheral command has run, and in that case it
        // is read as empty.
        Assert.DoesNotContain(name, File.Exists(_rig.CommandsLog) ? File.ReadAllText(_rig.CommandsLog) : "");
    }

    [Fact]
    public async Task AnArchiveThatCannotBeStagedFailsTheDownloadAndNeverReachesTheDevice()
    {
        const string refused = "Peripheral firmware download failed. USB daemon will NOT be notified.";
        var before = _rig.Run.Output.Split(refused).Length;
        File.WriteAllBytes(Path.Combine(_rig.Blobs, "held.pfa"), RandomBytes(100));
        // A directory sits at the staging file's path, so the archive cannot be written there.
        Directory.CreateDirectory(Path.Combine(_rig.Run.Root, "PeripheralFirmwareStaging/CAM-1/held.pfa"));

        await _rig.CommandAsync("cloud-cam", "common.update_fw", new UpdateFwRequest { FileLocation = $"{_rig.BlobUrl}/held.pfa" });

        // Staging fails after the download itself succeeded, and the same refusal message is
        // logged as for a bad download.
        await AgentManagerRun.Until(() => _rig.Run.Output.Split(refused).Length > before);
        Assert.DoesNotContain("held.pfa", File.Exists(_rig.CommandsLog) ? File.ReadAllText(_rig.CommandsLog) : "");
    }

    [Fact]
    public async Task AComputeFirmwareUpdateDropsTheInstallerIntoTheServiceManagersUpdatesFolder()
    {
        // The content is random; the test only checks that it arrives unchanged.
        File.WriteAllBytes(Path.Combine(_rig.Blobs, "WorkplaceSetup.exe"), RandomBytes(2000));

        await _rig.CommandAsync("cloud-pc", "common.update_fw", new UpdateFwRequest { FileLocation = _rig.BlobUrl + "/WorkplaceSetup.exe" });

        // The installer keeps its name from the URL and lands under DaltaBex/Updates in the run
        // root.
        var dropped = Path.Combine(_rig.Run.Root, "DaltaBex/Updates/WorkplaceSetup.exe");
        await AgentManagerRun.Until(() => File.Exists(dropped));
        Assert.Equal(File.ReadAllBytes(Path.Combine(_rig.Blobs, "WorkplaceSetup.exe")), File.ReadAllBytes(dropped));
    }

    [Fact]
    public async Task AnEngineeringLogsUploadPutsTheBundleAsABlockBlobAndPublishesItsCompletion()
    {
        var since = DateTime.UtcNow;
        // The header gives the org id echoed in the completion. The blob store keeps the upload as
        // bundle.zip, so the ?sig=x query does not end up in the stored name.
        await _rig.CommandAsync("cloud-pc", "englogs.upload_eng_logs", new UploadEngLogsRequest
        {
            Header = new RequestHeader { OrgId = "org-9", IdType = "device_id" }, UploadUrl = _rig.BlobUrl + "/bundle.zip?sig=x"
        });

        // Allows up to 60 s, since collecting and uploading the bundle takes longer than a command
        // reply.
        await AgentManagerRun.Until(() => _rig.Published("cloud-pc", "englogs.eng_logs_upload_complete", since).Count > 0, 60);
        var complete = EngLogsUploadComplete.Parser.ParseFrom(_rig.Published("cloud-pc", "englogs.eng_logs_upload_complete", since)[0].Data);
        Assert.Equal((true, "cloud-pc", "org-9"), (complete.UploadComplete, complete.Header.Id, complete.Header.OrgId));
        // The uploaded body must be a zip archive that contains the service's own log file.
        using var bundle = ZipFile.OpenRead(Path.Combine(_rig.Blobs, "bundle.zip"));
        Assert.Contains(bundle.Entries, e => e.FullName.EndsWith("AgentManager.log"));
        // The blob store saves the request headers beside the blob; x-ms-blob-type is the Azure
        // Blob Storage header that marks a block blob upload.
        var headers = File.ReadAllText(Path.Combine(_rig.Blobs, "bundle.zip.headers"));
        Assert.Contains("x-ms-blob-type: BlockBlob", headers);
        Assert.Contains("Content-Type: application/zip", headers);
    }

    [Fact]
    public async Task MetricsInfoAndHierarchyArePublishedEverySecondWithTheDevicesHeaderAndMeasuredValues()
    {
        var since = DateTime.UtcNow;
        // The microphone is left out, since another test may have unregistered it.
        var statuses = new[] { ("cloud-pc", "common.metrics"), ("cloud-cam", "common.metrics"), ("cloud-pc", "common.info"), ("cloud-cam", "common.info"), ("cloud-cam", "common.device_hierarchy") };

        // At least five of each are needed, which gives at least four gaps.
        await AgentManagerRun.Until(() => statuses.All(s => _rig.Published(s.Item1, s.Item2, since).Count >= 5));

        foreach (var (deviceId, status) in statuses)
        {
            var published = _rig.Published(deviceId, status, since);
            // The median gap, as a busy test host may take in two publications at once.
            Assert.InRange(published.Zip(published.Skip(1), (a, b) => (b.At - a.At).TotalSeconds).Order().ElementAt(2), 0.8, 1.5);
        }
        // [^1] takes the latest compute metrics.
        var metrics = Metrics.Parser.ParseFrom(_rig.Published("cloud-pc", "common.metrics", since)[^1].Data);
        Assert.Equal(("cloud-pc", "org-9", "common"), (metrics.Header.Header.Id, metrics.Header.Header.OrgId, metrics.Header.MetricType));
        // CPU utilization is a fraction from 0 to 1, not a percentage.
        Assert.InRange(metrics.Common.CpuUtilization, 0f, 1f);
        // A temperature is present exactly when the host exposes the Linux thermal zone file.
        Assert.Equal(File.Exists("/sys/class/thermal/thermal_zone0/temp"), metrics.Common.HasTemperatureDegC);
        // The lower bound of 0.1 rejects a reading of zero.
        Assert.InRange(metrics.MetricList.Single(m => m.Name == "memory_usage_percent").Value, 0.1f, 100f);
        Assert.True(metrics.MetricList.Single(m => m.Name == "network_throughput_mbps").Value >= 0);
        var hierarchy = DeviceHierarchy.Parser.ParseFrom(_rig.Published("cloud-cam", "common.device_hierarchy", since)[0].Data);
        // A peripheral's hierarchy names the compute's cloud id as its parent.
        Assert.Equal(("cloud-cam", "cloud-pc"), (hierarchy.Header.Id, hierarchy.ParentDeviceId));
    }

    [Fact]
    public async Task TheComputesInfoComesFromItsConfigurationAndAPeripheralsFromTheUsbManager()
    {
        var since = DateTime.UtcNow;
        await AgentManagerRun.Until(() => _rig.Published("cloud-pc", "common.info", since).Count > 0 && _rig.Published("cloud-cam", "common.info", since).Count > 0);
        var compute = DeviceInfo.Parser.ParseFrom(_rig.Published("cloud-pc", "common.info", since)[0].Data);
        var camera = DeviceInfo.Parser.ParseFrom(_rig.Published("cloud-cam", "common.info", since)[0].Data);
        // The compute's expected values come from workplace-config.json in the service's data
        // folder.
        var config = JsonSerializer.Deserialize<RelayServerConfiguration>(File.ReadAllText(Path.Combine(_rig.Run.Data, "workplace-config.json")))!.DeviceInfo;

        Assert.Equal(("cloud-pc", "device_id", "org-9", "deviceInfo"), (compute.Header.Header.Id, compute.Header.Header.IdType, compute.Header.Header.OrgId, compute.Header.StatusType));
        Assert.Equal((config.ProductFamily, config.ModelName, config.FirmwareVersion, "00000000"), (compute.ProductFamily, compute.ProductModel, compute.FirmwareVersion, compute.SerialNumber));
        // Maps the .NET architecture to the names the service reports; any architecture other than
        // Arm64 is expected as x86_64.
        Assert.Equal(RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x86_64", compute.DeviceArchitecture);
        // The order of the list matters, since Equal compares the sequences element by element.
        Assert.Equal(["common.reboot", "common.update_fw", "common.unregister", "englogs.upload_eng_logs"], compute.SupportedCommands);
        Assert.Equal(("cloud-cam", "org-9"), (camera.Header.Header.Id, camera.Header.Header.OrgId));
        Assert.Equal(("VIDI_250", "Vidi 250", "1.4.2", "CAM-1", "vidi250"), (camera.ProductFamily, camera.ProductModel, camera.FirmwareVersion, camera.SerialNumber, camera.DeviceArchitecture));
        Assert.Equal(["common.update_fw", "common.unregister"], camera.SupportedCommands);
    }

    private static byte[] RandomBytes(int size) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(size);
}
