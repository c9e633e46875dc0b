/*
 * Checks each subject string TopicBuilder returns against a full literal. Device command and
 * status subjects are a shared prefix plus service and command. Registration subjects insert the
 * ephemeral id depending on two inputs. The unregister subject optionally carries an organization
 * segment.
 */
using Welvitec.AgentManager.Service.Messaging;

namespace AgentManager.Tests;

public class TopicBuilderTests
{
    [Fact]
    public void DeviceSubjectsCarryTheDeviceIdServiceAndCommand()
    {
        // The two prefixes differ only in the command/status segment, and each expected subject is
        // prefix plus "service.command". For example, c + "common.reboot" gives
        // bwp.deviceapi.command.device_id.D1.common.reboot.
        const string c = "bwp.deviceapi.command.device_id.D1.", s = "bwp.deviceapi.status.device_id.D1.";
        Assert.Equal(c + "common.unregister", TopicBuilder.Unregister("D1"));
        Assert.Equal(c + "common.reboot", TopicBuilder.Reboot("D1"));
        Assert.Equal(c + "common.update_fw", TopicBuilder.FirmwareUpdate("D1"));
        Assert.Equal(c + "englogs.upload_eng_logs", TopicBuilder.UploadEngLogs("D1"));
        Assert.Equal(s + "englogs.eng_logs_upload_complete", TopicBuilder.EngLogsUploadComplete("D1"));
        Assert.Equal(s + "common.info", TopicBuilder.DeviceInfo("D1"));
        Assert.Equal(s + "common.metrics", TopicBuilder.Metrics("D1"));
        Assert.Equal(s + "common.device_hierarchy", TopicBuilder.DeviceHierarchy("D1"));
        Assert.Equal(s + "common.provisioned", TopicBuilder.Provisioned("D1"));
        Assert.Equal("bwp.discover", TopicBuilder.Discovery());
    }

    /// <summary>
    /// The rows cover a known id with the flag set, an empty id with the flag set, and a known id
    /// with the flag clear. Only the first puts "eid-1." after "register.".
    /// </summary>
    [Theory]
    [InlineData(true, "eid-1", "register.eid-1.")]
    [InlineData(true, "", "register.")]
    [InlineData(false, "eid-1", "register.")]
    public void RegistrationSubjectsHoldTheEphemeralIdOnlyWhenAskedAndKnown(bool useId, string ephemeralId, string prefix)
    {
        Assert.Equal(prefix + "publicKey", TopicBuilder.RegisterPublicKey(useId, ephemeralId));
        Assert.Equal(prefix + "jwt", TopicBuilder.RegisterJwt(useId, ephemeralId));
        Assert.Equal(prefix + "test", TopicBuilder.RegisterTest(useId, ephemeralId));
    }

    /// <summary>
    /// When included, the org segment sits between "command." and the id-type segment.
    /// </summary>
    [Theory]
    [InlineData(true, "bwp.deviceapi.command.org1.device_id.D1.common.unregister")]
    [InlineData(false, "bwp.deviceapi.command.device_id.D1.common.unregister")]
    public void UnregisterTopicHasTheOrgSegmentOnlyWhenIncluded(bool includeOrg, string expected)
        => Assert.Equal(expected, TopicBuilder.BuildUnregisterTopic("org1", "device_id", "D1", includeOrg));
}
