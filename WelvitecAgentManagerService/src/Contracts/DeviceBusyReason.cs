/*
 * Names the operations that can mark a device busy, plus None.
 */
namespace Welvitec.AgentManager.Service.Contracts;

public enum DeviceBusyReason
{
    None,
    FirmwareUpdate,
    Reboot
}
