using Welvitec.AgentManager.Service.Contracts;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// Refuses a command while its device is busy. Firmware updates and the compute device's reboot
/// are also refused while a peripheral's firmware update runs, since they would cut it off, and a
/// peripheral's firmware update while the compute device reboots or updates.
/// </summary>
public class CommandGateService : ICommandGateService
{
    private readonly IDeviceBusyStateService _busyState;

    public CommandGateService(IDeviceBusyStateService busyState)
    {
        _busyState = busyState ?? throw new ArgumentNullException(nameof(busyState));
    }

    public string? CheckFirmwareUpdateAllowed(string serialNumber, bool isPeripheral)
        => CheckDeviceIdle(serialNumber) ?? CheckNoPeripheralUpdate() ?? (isPeripheral ? CheckComputeIdle() : null);

    public string? CheckRebootAllowed(string serialNumber, bool isPeripheral)
        => CheckDeviceIdle(serialNumber) ?? (isPeripheral ? null : CheckNoPeripheralUpdate());

    public string? CheckUnregisterAllowed(string serialNumber, bool isPeripheral)
        => CheckDeviceIdle(serialNumber);

    private string? CheckDeviceIdle(string serialNumber)
        => _busyState.IsBusy(serialNumber, out var reason) ? $"Device {serialNumber} is busy: {reason}." : null;

    private string? CheckComputeIdle()
        => _busyState.IsComputeBusy(DeviceBusyReason.Reboot) || _busyState.IsComputeBusy(DeviceBusyReason.FirmwareUpdate)
            ? "The compute device is busy." : null;

    private string? CheckNoPeripheralUpdate()
        => _busyState.IsAnyPeripheralBusy(DeviceBusyReason.FirmwareUpdate) ? "A peripheral firmware update is in progress." : null;
}
