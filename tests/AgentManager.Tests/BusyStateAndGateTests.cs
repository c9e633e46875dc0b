/*
 * Exercises DeviceBusyStateService and CommandGateService directly, in process, with no running
 * service. Each test marks serials busy with a reason and a peripheral flag, then checks what the
 * busy state reports and which serials it raises BusyStateCleared for. The theory builds a
 * CommandGateService over that same busy state and counts a non-null result from a Check method as
 * a refusal.
 */
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Services;

namespace AgentManager.Tests;

public class BusyStateAndGateTests
{
    private readonly DeviceBusyStateService _busy = new();
    private readonly List<string> _cleared = new();

    /// <summary>
    /// Records every serial that BusyStateCleared reports, in the order the event raises them.
    /// </summary>
    public BusyStateAndGateTests() => _busy.BusyStateCleared += _cleared.Add;

    [Fact]
    public void ADeviceIsBusyOnceUntilClearedAndClearingTheComputeLeavesPeripherals()
    {
        Assert.True(_busy.TrySetBusy("PC", DeviceBusyReason.Reboot, false));
        Assert.True(_busy.TrySetBusy("CAM", DeviceBusyReason.FirmwareUpdate, true));
        // A second TrySetBusy on a serial that is already busy returns false and keeps the first
        // reason, as the next two asserts confirm.
        Assert.False(_busy.TrySetBusy("PC", DeviceBusyReason.FirmwareUpdate, false));
        Assert.True(_busy.IsBusy("PC", out var reason));
        Assert.Equal(DeviceBusyReason.Reboot, reason);
        Assert.True(_busy.IsComputeBusy(DeviceBusyReason.Reboot));
        Assert.False(_busy.IsComputeBusy(DeviceBusyReason.FirmwareUpdate));
        // CAM is busy, but for FirmwareUpdate, so a check for Reboot finds no busy peripheral.
        Assert.False(_busy.IsAnyPeripheralBusy(DeviceBusyReason.Reboot));

        // Clearing the compute serial reports only "PC". CAM stays busy, and PC can then be marked
        // busy again with another reason.
        _busy.ClearBusy("PC");

        Assert.False(_busy.IsBusy("PC", out reason));
        Assert.Equal(DeviceBusyReason.None, reason);
        Assert.Equal(new[] { "PC" }, _cleared);
        Assert.True(_busy.IsAnyPeripheralBusy(DeviceBusyReason.FirmwareUpdate));
        Assert.True(_busy.TrySetBusy("PC", DeviceBusyReason.FirmwareUpdate, false));
    }

    [Fact]
    public void ClearingAPeripheralClearsEveryPeripheral()
    {
        _busy.TrySetBusy("PC", DeviceBusyReason.Reboot, false);
        _busy.TrySetBusy("CAM", DeviceBusyReason.FirmwareUpdate, true);
        _busy.TrySetBusy("BAR", DeviceBusyReason.Reboot, true);

        // Clearing one peripheral clears both CAM and BAR and raises the event for each, while PC
        // stays busy. The order of the events is not fixed, so the test sorts them.
        _busy.ClearBusy("BAR");

        Assert.Equal(new[] { "BAR", "CAM" }, _cleared.Order());
        Assert.False(_busy.IsBusy("CAM", out _));
        Assert.True(_busy.IsBusy("PC", out _));
    }

    /// <summary>
    /// Each row gives an optional device that is already busy, a command, its target, and whether
    /// that command is refused. For example, a CAM firmware update refuses a PC reboot and a BAR
    /// firmware update, but not a BAR reboot or a PC unregister. A PC reboot refuses a CAM firmware
    /// update but not a CAM reboot.
    /// </summary>
    [Theory]
    [InlineData(null, false, DeviceBusyReason.None, "fw", "CAM", true, false)]
    [InlineData("PC", false, DeviceBusyReason.Reboot, "unregister", "PC", false, true)]
    [InlineData("CAM", true, DeviceBusyReason.FirmwareUpdate, "reboot", "PC", false, true)]
    [InlineData("CAM", true, DeviceBusyReason.FirmwareUpdate, "reboot", "BAR", true, false)]
    [InlineData("CAM", true, DeviceBusyReason.FirmwareUpdate, "fw", "BAR", true, true)]
    [InlineData("CAM", true, DeviceBusyReason.FirmwareUpdate, "unregister", "PC", false, false)]
    [InlineData("PC", false, DeviceBusyReason.Reboot, "fw", "CAM", true, true)]
    [InlineData("PC", false, DeviceBusyReason.FirmwareUpdate, "fw", "CAM", true, true)]
    [InlineData("PC", false, DeviceBusyReason.Reboot, "reboot", "CAM", true, false)]
    public void GateRefusesCommandsThatWouldOverlap(string? busySerial, bool busyIsPeripheral, DeviceBusyReason busyReason,
        string command, string serial, bool isPeripheral, bool refused)
    {
        if (busySerial != null)
            _busy.TrySetBusy(busySerial, busyReason, busyIsPeripheral);
        var gate = new CommandGateService(_busy);

        // Any command other than "fw" or "reboot" falls to the unregister check.
        var reason = command switch
        {
            "fw" => gate.CheckFirmwareUpdateAllowed(serial, isPeripheral),
            "reboot" => gate.CheckRebootAllowed(serial, isPeripheral),
            _ => gate.CheckUnregisterAllowed(serial, isPeripheral)
        };

        Assert.Equal(refused, reason != null);
    }
}
