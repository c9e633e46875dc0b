/*
 * Checks that the relay configuration helper writes its JSON from the given options into a
 * temporary folder, rewrites the file only when the content changes, and throws when the target
 * folder is missing.
 */
using System.Text.Json;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;

namespace AgentManager.Tests;

public class RelayConfigurationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("relaycfg").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void WritesTheRelayConfigurationAndLeavesAnUnchangedFileAlone()
    {
        // The model name has two format placeholders, and the test expects both to come out empty,
        // giving UCC-.
        var options = new RelayServerConfigOptions
        {
            ModelName = "UCC-{0}{1}",
            SerialNumber = "SN42",
            ConfigDirectory = Path.Combine(_dir, "workplace-config.json"),
            DataDirectory = Path.Combine(_dir, "Data"),
            RelayServerLogFile = Path.Combine(_dir, "Logs", "WPContextDaemon.txt"),
            DaltaBexExePath = Path.Combine(_dir, "DaltaBex.exe")
        };

        ConfigurationHelper.SetupRelayServerConfiguration(options);

        var written = JsonSerializer.Deserialize<RelayServerConfiguration>(File.ReadAllText(options.ConfigDirectory))!;
        Assert.Equal("UCC-", written.DeviceInfo.ModelName);
        Assert.Equal("SN42", written.DeviceInfo.SerialNumber);
        Assert.Equal(RelayServerDefaults.FirmwareVersion, written.DeviceInfo.FirmwareVersion);
        Assert.Equal(options.DataDirectory, written.WorkDir);
        Assert.Equal(options.RelayServerLogFile, written.LogFile);
        // LogDir is derived from the log file's folder, here <temp>/Logs.
        Assert.Equal(Path.Combine(_dir, "Logs"), written.LogDir);
        Assert.True(written.Capabilities.OffersWelvitecWorkplaceSupport);
        // GetFiles lists files only, so this proves the config is the only file written at the
        // temp folder's top level.
        Assert.Single(Directory.GetFiles(_dir));

        // Back-dating the file and running again with the same options must leave the date alone,
        // so unchanged content is not rewritten.
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(options.ConfigDirectory, old);
        ConfigurationHelper.SetupRelayServerConfiguration(options);
        Assert.Equal(old, File.GetLastWriteTimeUtc(options.ConfigDirectory));

        // A changed serial must reach the file.
        options.SerialNumber = "SN43";
        ConfigurationHelper.SetupRelayServerConfiguration(options);
        Assert.Contains("\"SN43\"", File.ReadAllText(options.ConfigDirectory));
    }

    [Fact]
    public void RefusesAFolderItCannotWrite()
    {
        // The folder in the config path does not exist, and the helper is expected to report this
        // as an UnauthorizedAccessException.
        var options = new RelayServerConfigOptions { ConfigDirectory = Path.Combine(_dir, "missing", "workplace-config.json") };

        Assert.Throws<UnauthorizedAccessException>(() => ConfigurationHelper.SetupRelayServerConfiguration(options));
    }
}
