/*
 * Tests the DaqDeviceManager registry, the retransmit path between a DaqRecord and its DaqDevice,
 * and the single DaqController. The registry test works on the process-wide Instance and clears it
 * in finally, so its devices do not carry over into other tests that use the same instance.
 */
using Daq.Library.Controllers;
using Daq.Library.Core;
using Daq.Library.Services;
using Xunit;

namespace Daq.Library.Tests;

public class ControllerTests
{
    [Fact]
    public void RegistryCreatesFindsSortsMovesAndRemovesDevices()
    {
        var manager = DaqDeviceManager.Instance;
        try
        {
            // createIfMissing adds device 30. A later lookup of 30 returns the same object, while
            // a lookup of 40 without the flag gives null.
            var first = manager.GetDeviceByNumber(30, createIfMissing: true)!;
            first.Config = new DaqDeviceConfig { Line = 2, Station = { 5 } };
            var second = manager.GetDeviceByNumber(10, createIfMissing: true)!;
            second.Config = new DaqDeviceConfig { Line = 1, Station = { 9 } };
            second.IpAddress = "10.1.1.10";
            var third = manager.GetDeviceByNumber(20, createIfMissing: true)!;
            third.Config = new DaqDeviceConfig { Line = 1, Station = { 4 } };

            Assert.Same(first, manager.GetDeviceByNumber(30, createIfMissing: true));
            Assert.Null(manager.GetDeviceByNumber(40));
            Assert.Same(second, manager.GetDeviceByIp("10.1.1.10"));

            manager.SortByLineStation();
            Assert.Equal(new uint[] { 20, 10, 30 }, manager.GetAllDevices().ConvertAll(d => d.DeviceNumber));

            manager.SortByDeviceNumber();
            // Sorting by number gives 10, 20, 30, and moving index 2 to 0 yields 30, 10, 20. The
            // move from index 0 to 3 fails because index 3 is past the end.
            Assert.True(manager.MoveDevice(2, 0));
            Assert.False(manager.MoveDevice(0, 3));
            Assert.Equal(new uint[] { 30, 10, 20 }, manager.GetAllDevices().ConvertAll(d => d.DeviceNumber));

            Assert.True(manager.RemoveDevice(10));
            Assert.False(manager.RemoveDevice(10));
            Assert.Equal(2, manager.GetCount());
        }
        finally
        {
            manager.Clear();
        }
    }

    [Fact]
    public void MissingPacketQueuesOneRetransmitUntilTheRecordIsComplete()
    {
        var device = new DaqDevice(7);
        // Sequences 1 to 3 need three packets; packet 2 is held back here.
        var record = new DaqRecord(recordNumber: 12, firstSequence: 1, lastSequence: 3);
        device.AddRecord(record);
        device.AttachRecordRetransmitHandler(record);

        record.AddPacket(1, new byte[] { 1 });
        record.AddPacket(3, new byte[] { 3 });
        Assert.True(device.IsReceiving);
        // EndOfData runs twice with packet 2 still missing, yet the device queues record 12 only
        // once, so the second GetNextRetransmit gives null.
        record.EndOfData();
        record.EndOfData();

        Assert.Equal(RecordState.AwaitingRetransmit, record.State);
        Assert.Equal(12u, device.GetNextRetransmit());
        Assert.Null(device.GetNextRetransmit());
        Assert.False(device.HasReadyRecord());

        // The late packet completes the record and makes it DataReady. Consuming it sets Consumed,
        // and a second consume returns nothing.
        record.AddPacket(2, new byte[] { 2 });
        Assert.True(device.HasReadyRecord());
        Assert.Same(record, Assert.Single(device.ConsumeReadyRecords()));
        Assert.Equal(RecordState.Consumed, record.State);
        Assert.Empty(device.ConsumeReadyRecords());
    }

    [Fact]
    public void RecordWithEveryPacketRaisesNoRetransmit()
    {
        // Here (long)11 − 10 + 1 = 2 packets are needed, so once both are held EndOfData returns
        // before raising the event.
        var record = new DaqRecord(5, 10, 11);
        var raised = false;
        record.RetransmitNeeded += (_, _) => raised = true;

        record.AddPacket(10, new byte[] { 1 });
        record.AddPacket(11, new byte[] { 2 });
        record.EndOfData();

        Assert.False(raised);
        Assert.True(record.IsReadyForConsumption);
    }

    [Fact]
    public void ControllerIsOneInstanceWhoseSettingsServiceLaterCallsReplace()
    {
        // GetInstance with a service replaces the settings service of the one instance.
        // GetInstance without one keeps it, because UpdateRuntimeDependencies ignores null.
        var controller = DaqController.Instance;
        var settings = new DaqSettingsService();

        Assert.Same(controller, DaqController.GetInstance(settings));
        Assert.Same(settings, controller.SettingsService);
        Assert.Same(controller, DaqController.GetInstance());
        Assert.Same(settings, controller.SettingsService);
        Assert.Same(DaqDeviceManager.Instance, controller.DeviceManager);
    }
}
