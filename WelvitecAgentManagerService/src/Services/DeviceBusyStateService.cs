using Welvitec.AgentManager.Service.Contracts;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// One busy state for the whole computer, shared by every container: a reason per busy serial
/// number, and whether that device is a peripheral.
/// </summary>
public class DeviceBusyStateService : IDeviceBusyStateService
{
    private readonly Dictionary<string, (DeviceBusyReason Reason, bool IsPeripheral)> _busy = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public event Action<string>? BusyStateCleared;

    public bool TrySetBusy(string serialNumber, DeviceBusyReason reason, bool isPeripheral)
    {
        lock (_sync)
        {
            return _busy.TryAdd(serialNumber, (reason, isPeripheral));
        }
    }

    public void ClearBusy(string serialNumber)
    {
        string[] cleared;
        lock (_sync)
        {
            if (!_busy.TryGetValue(serialNumber, out var state))
                return;

            cleared = state.IsPeripheral
                ? _busy.Where(b => b.Value.IsPeripheral).Select(b => b.Key).ToArray()
                : new[] { serialNumber };
            foreach (var serial in cleared)
                _busy.Remove(serial);
        }

        // Raised outside the lock, so a handler may set a new busy state at once.
        foreach (var serial in cleared)
            BusyStateCleared?.Invoke(serial);
    }

    public bool IsBusy(string serialNumber, out DeviceBusyReason reason)
    {
        lock (_sync)
        {
            reason = _busy.TryGetValue(serialNumber, out var state) ? state.Reason : DeviceBusyReason.None;
        }
        return reason != DeviceBusyReason.None;
    }

    public bool IsComputeBusy(DeviceBusyReason reason)
    {
        lock (_sync)
        {
            return _busy.Values.Any(s => !s.IsPeripheral && s.Reason == reason);
        }
    }

    public bool IsAnyPeripheralBusy(DeviceBusyReason reason)
    {
        lock (_sync)
        {
            return _busy.Values.Any(s => s.IsPeripheral && s.Reason == reason);
        }
    }
}
