/*
 * Tests for the supervising and self-updating service, built either as a full host through
 * Program.CreateHostBuilder with in-memory overrides or as a bare UpdateManager. Installers and
 * supervised programs are shell scripts given .exe names, so the tests need a Unix-like system;
 * each one leaves a marker file in a scratch folder when it runs. Installers sit in the shared
 * Updates folder beside a .sha256 file, either loose or inside update.zip. Dispose removes the
 * data folder and its parent once that is empty, any updater copies in the temp folder, the
 * scratch folder, and the scripts written next to the test binaries.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

// Every test uses the one Updates folder under CommonApplicationData.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaltaBex.Tests;

public class DaltaBexTests : IDisposable
{
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Welvitec", "DaltaBex");
    private static readonly string UpdateFolder = Path.Combine(DataFolder, "Updates");
    private static readonly string Manifest = Path.Combine(UpdateFolder, "update-manifest.json");
    private readonly string _scratch = Directory.CreateTempSubdirectory("daltabex-tests").FullName;
    private readonly List<string> _appFiles = new();

    public void Dispose()
    {
        if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
        var welvitec = Path.GetDirectoryName(DataFolder)!;
        if (Directory.Exists(welvitec) && !Directory.EnumerateFileSystemEntries(welvitec).Any()) Directory.Delete(welvitec);
        foreach (var updaterCopy in Directory.GetDirectories(Path.GetTempPath(), "WelvitecUpdater*")) Directory.Delete(updaterCopy, true);
        Directory.Delete(_scratch, true);
        _appFiles.ForEach(File.Delete);
    }

    // An executable script with an .exe name that leaves "<name>.ran" in the scratch folder when run,
    // or that runs the given body.
    private string WriteScript(string folder, string name, string? body = null)
    {
        var path = Path.Combine(folder, name);
        // Without a body the script only creates its marker file; a given body replaces that
        // entirely.
        File.WriteAllText(path, $"#!/bin/sh\n{body ?? $"touch \"{Ran(name)}\""}\n");
        // Owner read, write and execute only, enough for the script to be run directly.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private string Ran(string name) => Path.Combine(_scratch, name + ".ran");

    private string WriteInstaller(string folder, string name, string? hash = null)
    {
        var path = WriteScript(folder, name);
        // The hash file holds the lowercase hex SHA-256 of the script unless a hash is passed in,
        // which lets a test supply a mismatching one.
        File.WriteAllText(path + ".sha256", hash ?? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))));
        return path;
    }

    /// <summary>
    /// The zip gets a fresh creation time, which the not-ready test relies on; other tests backdate
    /// it.
    /// </summary>
    private string DropZip(string installerName)
    {
        var package = Directory.CreateDirectory(Path.Combine(_scratch, "package")).FullName;
        WriteInstaller(package, installerName);
        var zip = Path.Combine(Directory.CreateDirectory(UpdateFolder).FullName, "update.zip");
        ZipFile.CreateFromDirectory(package, zip);
        return zip;
    }

    /// <summary>
    /// The in-memory settings are added after Program's own configuration and so override it.
    /// </summary>
    private static IHost BuildHost(Dictionary<string, string?> settings) =>
        Program.CreateHostBuilder([]).ConfigureAppConfiguration(c => c.AddInMemoryCollection(settings)).Build();

    private static UpdateManager NewUpdateManager(bool enforceCodeSigning) =>
        new(NullLogger<UpdateManager>.Instance, new CodeSignatureVerifier(
            NullLogger<CodeSignatureVerifier>.Instance, new SecurityConfig { EnforceCodeSigning = enforceCodeSigning }));

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 seconds, then asserts the condition once more.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task Start_ReadsShippedSettingsAndRunsMonitor()
    {
        using var host = Program.CreateHostBuilder([]).Build();
        await host.StartAsync();

        var security = host.Services.GetRequiredService<SecurityConfig>();
        Assert.True(security.EnforceCodeSigning);
        Assert.Contains("DalviVel", security.AllowedProcesses.Keys);
        Assert.Single(host.Services.GetServices<IHostedService>().OfType<ProcessMonitorService>());
        Assert.True(Directory.Exists(UpdateFolder));
        await host.StopAsync();
    }

    [Fact]
    public async Task Supervision_StartsOnlyProcessesThatPassTheirChecks()
    {
        // Only the worker is expected to be started: the unsigned entry leaves signing at its
        // configured requirement and the old entry has a lower version number.
        foreach (var name in new[] { "worker_1.2.0.exe", "unsigned_1.2.0.exe", "old_0.9.0.exe" })
            _appFiles.Add(WriteScript(AppContext.BaseDirectory, name));
        // Started by hand before the service; each start adds a line.
        var running = WriteScript(AppContext.BaseDirectory, "running_1.2.0.exe", $"echo started >> \"{Ran("running_1.2.0.exe")}\"\nsleep 60");
        _appFiles.Add(running);
        // Launched by hand before the host starts; each launch appends a line to its marker, so a
        // single line at the end proves the service did not start a second copy.
        using var byHand = System.Diagnostics.Process.Start(running);
        await WaitFor(() => File.Exists(Ran("running_1.2.0.exe")));
        using var host = BuildHost(new()
        {
            ["Security:AllowedProcesses:Running:RelativePath"] = "running_1.2.0.exe",
            ["Security:AllowedProcesses:Running:RequireSignature"] = "false",
            ["Security:AllowedProcesses:Worker:RelativePath"] = "worker_1.2.0.exe",
            ["Security:AllowedProcesses:Worker:RequireSignature"] = "false",
            ["Security:AllowedProcesses:Unsigned:RelativePath"] = "unsigned_1.2.0.exe",
            ["Security:AllowedProcesses:Old:RelativePath"] = "old_0.9.0.exe",
            ["Security:AllowedProcesses:Old:RequireSignature"] = "false",
        });

        await host.StartAsync();
        await WaitFor(() => File.Exists(Ran("worker_1.2.0.exe")));
        await host.StopAsync();
        await Task.Delay(1000); // a second copy started in the same pass writes its line
        byHand.Kill(entireProcessTree: true);

        Assert.Single(File.ReadAllLines(Ran("running_1.2.0.exe")));
        Assert.False(File.Exists(Ran("unsigned_1.2.0.exe")));
        Assert.False(File.Exists(Ran("old_0.9.0.exe")));
    }

    [Fact]
    public async Task SelfUpdate_HandsNewerInstallerFromZipToUpdaterAndStops()
    {
        // A creation time a minute old makes the zip count as ready.
        var zip = DropZip("DaltaBex_1.0.1.exe");
        File.SetCreationTime(zip, DateTime.Now.AddMinutes(-1));
        using var host = BuildHost(new() { ["Security:EnforceCodeSigning"] = "false" });

        // RunAsync finishing within 30 seconds shows the host stops itself after handing the
        // installer to the updater.
        await host.RunAsync().WaitAsync(TimeSpan.FromSeconds(30));

        await WaitFor(() => !File.Exists(Manifest));
        Assert.True(File.Exists(Ran("DaltaBex_1.0.1.exe")));
        Assert.Empty(Directory.GetFiles(UpdateFolder));
    }

    [Fact]
    public async Task SelfUpdate_RunsUpdaterCopyFromAFolderOnlyTheServiceCanWrite()
    {
        WriteInstaller(Directory.CreateDirectory(UpdateFolder).FullName, "DaltaBex_1.0.1.exe");

        Assert.True(await NewUpdateManager(enforceCodeSigning: false).CheckAndApplyUpdate());

        // Exactly one updater copy folder may exist, and it must be accessible to its owner only.
        var copyFolder = Assert.Single(Directory.GetDirectories(Path.GetTempPath(), "WelvitecUpdater*"));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(copyFolder));
    }

    [Theory]
    [InlineData("DaltaBex_1.0.0.exe", null, false)]                // not newer than the running 1.0.0
    [InlineData("DaltaBex_1.0.1.exe", "0000000000000000", false)]  // hash mismatch
    [InlineData("DaltaBex_1.0.1.exe", null, true)]                 // unsigned while signing is enforced
    public async Task RefusedInstaller_IsDeletedAndNotRun(string name, string? hash, bool enforceCodeSigning)
    {
        // Each refused case must leave no installer, hash file or manifest behind and never run
        // the installer.
        var installer = WriteInstaller(Directory.CreateDirectory(UpdateFolder).FullName, name, hash);

        Assert.False(await NewUpdateManager(enforceCodeSigning).CheckAndApplyUpdate());

        Assert.False(File.Exists(installer));
        Assert.False(File.Exists(installer + ".sha256"));
        Assert.False(File.Exists(Manifest));
        Assert.False(File.Exists(Ran(name)));
    }

    [Theory]
    [InlineData(false)]  // younger than 5 seconds
    [InlineData(true)]   // old enough but still held open by its writer
    public async Task ZipNotReady_IsKeptForLater(bool locked)
    {
        var zip = DropZip("DaltaBex_1.0.1.exe");
        // Only the locked case is backdated; the other keeps its new creation time, and both must
        // keep the zip and extract no installer.
        if (locked) File.SetCreationTime(zip, DateTime.Now.AddMinutes(-1));
        using var writer = locked ? File.Open(zip, FileMode.Open, FileAccess.Read, FileShare.Read) : null;

        Assert.False(await NewUpdateManager(enforceCodeSigning: false).CheckAndApplyUpdate());

        Assert.True(File.Exists(zip));
        Assert.Empty(Directory.GetFiles(UpdateFolder, "*.exe"));
    }

    [Fact]
    public async Task InstallerWhoseHashFileHasNotArrived_IsKeptForLater()
    {
        // No .sha256 file is written, so the installer must be left in place for a later pass.
        var installer = WriteScript(Directory.CreateDirectory(UpdateFolder).FullName, "DaltaBex_1.0.1.exe");

        Assert.False(await NewUpdateManager(enforceCodeSigning: false).CheckAndApplyUpdate());

        Assert.True(File.Exists(installer));
    }
}
