/*
 * Checks whether firmware update, reboot or unregister may proceed for a serial number, with each
 * check returning a nullable string.
 */
namespace Welvitec.AgentManager.Service.Contracts;

public interface ICommandGateService
{
    public string? CheckFirmwareUpdateAllowed(string serialNumber, bool isPeripheral);

    public string? CheckRebootAllowed(string serialNumber, bool isPeripheral);

    public string? CheckUnregisterAllowed(string serialNumber, bool isPeripheral);
}
