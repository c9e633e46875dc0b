namespace Welvitec.AgentManager.Service.Messaging;

/// <summary>
/// Generates NATS subject paths for device communication.
/// </summary>
public class TopicBuilder
{
    /// <summary>
    /// Builds an unregister topic, optionally including org-scope wildcards.
    /// </summary>
    /// <param name="orgId">The organization ID (only used when includeOrg is true).</param>
    /// <param name="idType">The device ID type ("device_serial" or "device_id").</param>
    /// <param name="deviceId">The device ID value.</param>
    /// <param name="includeOrg">
    /// True (default): bwp.deviceapi.command.{orgId}.{idType}.{deviceId}.common.unregister
    /// False: bwp.deviceapi.command.{idType}.{deviceId}.common.unregister
    /// </param>
    public static string BuildUnregisterTopic(string orgId, string idType, string deviceId, bool includeOrg = true)
    {
        // The org form has one extra segment before idType, so subscribers matching by segment
        // position must know which form was used.
        if (includeOrg)
        {
            return $"bwp.deviceapi.command.{orgId}.{idType}.{deviceId}.common.unregister";
        }
        else
        {
            return $"bwp.deviceapi.command.{idType}.{deviceId}.common.unregister";
        }
    }

    /// <summary>
    /// Builds an unregister command topic for a device.
    /// </summary>
    public static string Unregister(string deviceId) => 
        $"bwp.deviceapi.command.device_id.{deviceId}.common.unregister";

    /// <summary>
    /// Builds a firmware update command topic.
    /// </summary>
    public static string FirmwareUpdate(string deviceId) => 
        $"bwp.deviceapi.command.device_id.{deviceId}.common.update_fw";

    /// <summary>
    /// Builds a reboot command topic.
    /// </summary>
    public static string Reboot(string deviceId) => 
        $"bwp.deviceapi.command.device_id.{deviceId}.common.reboot";

    /// <summary>
    /// Builds an upload eng logs command topic.
    /// </summary>
    public static string UploadEngLogs(string deviceId) => 
        $"bwp.deviceapi.command.device_id.{deviceId}.englogs.upload_eng_logs";

    /// <summary>
    /// Builds an eng logs upload complete status topic.
    /// </summary>
    public static string EngLogsUploadComplete(string deviceId) => 
        $"bwp.deviceapi.status.device_id.{deviceId}.englogs.eng_logs_upload_complete";

    /// <summary>
    /// Builds a device info notification topic.
    /// </summary>
    public static string DeviceInfo(string deviceId) => 
        $"bwp.deviceapi.status.device_id.{deviceId}.common.info";

    /// <summary>
    /// Builds a device metrics notification topic.
    /// </summary>
    public static string Metrics(string deviceId) => 
        $"bwp.deviceapi.status.device_id.{deviceId}.common.metrics";

    /// <summary>
    /// Builds a device hierarchy notification topic.
    /// </summary>
    public static string DeviceHierarchy(string deviceId) => 
        $"bwp.deviceapi.status.device_id.{deviceId}.common.device_hierarchy";

    /// <summary>
    /// Builds a provisioned notification topic.
    /// </summary>
    public static string Provisioned(string deviceId) => 
        $"bwp.deviceapi.status.device_id.{deviceId}.common.provisioned";

    /// <summary>
    /// Builds the discovery topic.
    /// </summary>
    public static string Discovery() => "bwp.discover";

    /// <summary>
    /// Builds a public key registration topic.
    /// </summary>
    /// <param name="useIdInSubject">If true, includes the ephemeral ID in the subject (e.g., register.eid-xxx.publicKey).</param>
    /// <param name="ephemeralId">The ephemeral ID to include in subject when useIdInSubject is true.</param>
    public static string RegisterPublicKey(bool useIdInSubject = false, string? ephemeralId = null)
    {
        // Without an ephemeral ID the shared subject is used, even when useIdInSubject is true.
        if (useIdInSubject && !string.IsNullOrEmpty(ephemeralId))
        {
            return $"register.{ephemeralId}.publicKey";
        }
        return $"register.publicKey";
    }

    /// <summary>
    /// Builds a jwt registration topic.
    /// </summary>
    /// <param name="useIdInSubject">If true, includes the ephemeral ID in the subject (e.g., register.eid-xxx.jwt).</param>
    /// <param name="ephemeralId">The ephemeral ID to include in subject when useIdInSubject is true.</param>
    public static string RegisterJwt(bool useIdInSubject = false, string? ephemeralId = null)
    {
        // Same fallback as RegisterPublicKey: a null or empty ID yields the shared subject.
        if (useIdInSubject && !string.IsNullOrEmpty(ephemeralId))
        {
            return $"register.{ephemeralId}.jwt";
        }
        return $"register.jwt";
    }

    /// <summary>
    /// Builds a test topic.
    /// </summary>
    /// <param name="useIdInSubject">If true, includes the ephemeral ID in the subject (e.g., register.eid-xxx.test).</param>
    /// <param name="ephemeralId">The ephemeral ID to include in subject when useIdInSubject is true.</param>
    public static string RegisterTest(bool useIdInSubject = false, string? ephemeralId = null)
    {
        // Same fallback as RegisterPublicKey: a null or empty ID yields the shared subject.
        if (useIdInSubject && !string.IsNullOrEmpty(ephemeralId))
        {
            return $"register.{ephemeralId}.test";
        }
        return $"register.test";
    }

    /// <summary>
    /// Builds a command subscription topic.
    /// </summary>
    public static string Command(string deviceId, string category, string action) => 
        $"bwp.deviceapi.command.*.*.{deviceId}.{category}.{action}";

    /// <summary>
    /// Builds a data notification topic.
    /// </summary>
    public static string Data(string deviceId, string category, string dataType) => 
        $"bwp.deviceapi.data.{deviceId}.{category}.{dataType}";
}
