namespace Welvitec.AgentManager.Service.Contracts;

/// <summary>
/// Tracks per-device busy state so that reboots and firmware updates do not overlap, including
/// across containers on one computer.
/// </summary>
public interface IDeviceBusyStateService
{
    /// <summary>
    /// Atomically sets the busy state for a device to the specified reason.
    /// Returns true if successful, false if device is already busy.
    /// </summary>
    bool TrySetBusy(string serialNumber, DeviceBusyReason reason, bool isPeripheral);

    /// <summary>
    /// Clears the busy state for the device.
    /// Call this after operation completes (reboot triggered, firmware installer launched, etc.).
    /// For peripheral devices, this clears all peripherals belonging to the same computer.
    /// </summary>
    void ClearBusy(string serialNumber);

    /// <summary>
    /// Event raised when a device's busy state is cleared.
    /// Provides the serial number of the device that became available.
    /// </summary>
    public event Action<string>? BusyStateCleared;

    /// <summary>
    /// Checks if a device is currently busy with any operation.
    /// Returns the busy reason if busy, or DeviceBusyReason.None if not busy.
    /// </summary>
    bool IsBusy(string serialNumber, out DeviceBusyReason reason);

    /// <summary>
    /// Checks if the compute device is busy with the specified reason.
    /// </summary>
    bool IsComputeBusy(DeviceBusyReason reason);

    /// <summary>
    /// Checks if any peripheral on the same physical computer is busy with the specified reason.
    /// This enables cross-container peripheral state coordination (e.g., block updates if any peripheral is updating).
    /// </summary>
    bool IsAnyPeripheralBusy(DeviceBusyReason reason);
}
