/*
 * Exercises HidComm against a simulated device list assigned to HidComm.Devices. The list records
 * the last PWM, flags, delay, power events and flashed firmware, and it can be unplugged and
 * replugged. Parallel runs are turned off for the whole assembly because HidComm keeps static
 * state (device source, feature values, stuck-reader count) and the tests share data files. Each
 * test gets its own temp folder for images, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using F50Device;
using PwmTempMonitor_USB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class HidCommTests : IDisposable
{
    private const ushort Vid = 0x4348, Pid = 0xF500;
    /// <summary>
    /// Created with version bytes 1, 2, 3 and 4, which the status test expects back as boot and app
    /// versions, making AppMajorVersion 3.
    /// </summary>
    private readonly F50DeviceList _device = new F50DeviceList(1, 2, 3, 4);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "f50-" + Guid.NewGuid().ToString("N"));

    public HidCommTests()
    {
        HidComm.Devices = _device;
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        HidComm.Devices = null;
        Directory.Delete(_dir, true);
    }

    private sealed class ProgressLog : IProgress<int>
    {
        public readonly List<int> Values = new List<int>();
        public void Report(int value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public void StateFrame_CarriesSavedFeatures_AndStatusComesBack()
    {
        // Backed up because Save writes the real features.ini. Saving is expected to update
        // HidComm's static flags and delay, so the next frame carries 0x03 (both bits) and 30
        // seconds.
        using var backup = new DataFileBackup(AppPaths.DataFile("features.ini"));
        var hid = new HidComm(Vid, Pid);
        var rpm = new ManualResetEventSlim();
        int gotRpm = -1;
        byte[]? versions = null;
        // Only a nonzero RPM completes the wait, so a status report sent before the PWM frame does
        // not count.
        hid.RpmReceived += r => { if (r > 0) { gotRpm = r; rpm.Set(); } };
        hid.VersionReceived += (a, b, c, d) => versions = new[] { a, b, c, d };
        Assert.True(hid.Connect());
        try
        {
            new FeatureSettings { SmartPower = true, DelayOff = true, DelayOffSec = 30 }.Save();
            Assert.True(hid.SendPwm(600));

            Assert.Equal(600, _device.LastPwm);
            Assert.Equal(0x03, _device.LastFlags);
            Assert.Equal(30, _device.LastDelaySec);
            Assert.True(rpm.Wait(3000));
            Assert.Equal(F50DeviceList.RpmFor(600), gotRpm);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, versions);
            Assert.Equal(3, hid.AppMajorVersion);
        }
        finally { hid.Disconnect(); }
        // After Disconnect the stream is null, so sending returns false instead of throwing.
        Assert.False(hid.SendPwm(500));
    }

    [Fact]
    public void Connect_FailsWithoutDevice_AndWhenDeviceIsHeldByAnother()
    {
        // With no device, Connect fails and LastError stays null; the second half shows an
        // exclusive holder makes the other instance fail with a message.
        _device.Unplug();
        var hid = new HidComm(Vid, Pid);
        Assert.False(hid.Connect());
        Assert.Null(hid.LastError);

        _device.Plug();
        var first = new HidComm(Vid, Pid);
        Assert.True(first.Connect());
        var second = new HidComm(Vid, Pid);
        Assert.False(second.Connect());
        Assert.NotNull(second.LastError);
        first.Disconnect();
    }

    [Fact]
    public void PowerEvent_ReachesDevice_AndUnplugRaisesConnectionLostOnce()
    {
        var hid = new HidComm(Vid, Pid);
        int lost = 0;
        hid.ConnectionLost += () => Interlocked.Increment(ref lost);
        Assert.True(hid.Connect());

        Assert.True(hid.SendPowerEvent(0x02));
        Assert.Equal(new byte[] { 0x02 }, _device.PowerEvents);

        _device.Unplug();
        // Unplugging makes the reader's read fail, which raises ConnectionLost on the reader
        // thread; the wait is capped at 3 s.
        SpinWait.SpinUntil(() => Volatile.Read(ref lost) > 0, 3000);
        Assert.False(hid.SendPowerEvent(0x03));
        hid.Disconnect();
        Thread.Sleep(200);
        // Disconnect after the loss sets _stopping, so no second event is raised and the count
        // stays at 1.
        Assert.Equal(1, lost);

        _device.Plug();
        var again = new HidComm(Vid, Pid);
        var reading = new ManualResetEventSlim();
        again.VersionReceived += (a, b, c, d) => reading.Set();
        again.ConnectionLost += () => Interlocked.Increment(ref lost);
        Assert.True(again.Connect());
        Assert.True(reading.Wait(3000));
        Thread.Sleep(100);   // the reader is waiting for the next report when Disconnect closes the stream
        again.Disconnect();
        // Leaves time for the reader to end, showing that closing it neither raised ConnectionLost
        // nor left anything counted as stuck.
        Thread.Sleep(700);
        Assert.Equal(1, lost);
        Assert.Equal(0, HidComm.StuckReaderCount);

        // on a later connection, a reader that does not exit after Disconnect is counted until it ends
        var gate = new ManualResetEventSlim();
        // The earlier handler sets reading first, then this one blocks the reader inside
        // VersionReceived. Disconnect's 1 s join therefore times out and the count becomes 1 until
        // gate is released.
        again.VersionReceived += (a, b, c, d) => gate.Wait();
        reading.Reset();
        Assert.True(again.Connect());
        Assert.True(reading.Wait(3000));
        again.Disconnect();
        Assert.Equal(1, HidComm.StuckReaderCount);
        gate.Set();
        // Once released, the reader finds _stopping set and leaves, and its finally brings the
        // count back to 0.
        Assert.True(SpinWait.SpinUntil(() => HidComm.StuckReaderCount == 0, 3000));
    }

    [Fact]
    public void UpgradeFirmware_FromAppMode_DeliversExactImage()
    {
        string bin = Path.Combine(_dir, "fw.bin");
        var image = new byte[1000];
        // A fixed seed keeps the random image the same on every run.
        new Random(7).NextBytes(image);
        File.WriteAllBytes(bin, image);
        var hid = new HidComm(Vid, Pid);
        Assert.True(hid.Connect());
        var messages = new List<string>();
        var progress = new ProgressLog();

        Assert.True(hid.UpgradeFirmware(bin, messages.Add, progress));

        Assert.Equal(image, _device.Firmware);
        // 1000 bytes need 18 chunks of at most 56 bytes, and the last progress value reported is
        // 100.
        Assert.Equal(100, progress.Values[progress.Values.Count - 1]);
        Assert.False(_device.InBootloader);
        Assert.Contains("重启", messages[messages.Count - 1]);
    }

    [Fact]
    public void Upgrade_RefusedOrMissingImage_Fails_ThenBootloaderUpgradeCompletes()
    {
        string empty = Path.Combine(_dir, "empty.bin");
        File.WriteAllBytes(empty, new byte[0]);
        var hid = new HidComm(Vid, Pid);
        Assert.True(hid.Connect());
        var messages = new List<string>();

        // An empty image still moves the device into its bootloader, and the device then rejects
        // BEGIN. The device is therefore left waiting there for the calls that follow.
        Assert.False(hid.UpgradeFirmware(empty, messages.Add, new ProgressLog()));
        Assert.Contains("拒绝", messages[messages.Count - 1]);
        Assert.True(HidComm.IsBootloaderPresent());   // interrupted upgrade: the device waits in the bootloader

        messages.Clear();
        // A missing file fails before the bootloader device is opened, so the later upgrade still
        // finds it.
        Assert.False(HidComm.UpgradeFromBootloader(Path.Combine(_dir, "missing.bin"), messages.Add, new ProgressLog()));
        Assert.Contains("不存在", messages[messages.Count - 1]);

        string bin = Path.Combine(_dir, "fw.bin");
        var image = new byte[130];
        new Random(3).NextBytes(image);
        File.WriteAllBytes(bin, image);
        var progress = new ProgressLog();
        Assert.True(HidComm.UpgradeFromBootloader(bin, messages.Add, progress));
        Assert.Equal(image, _device.Firmware);
        // 130 bytes are sent as 56, 56 and 18. Progress starts at 0, then 112*100/130 rounds down
        // to 86 and 56*100/130 to 43, ending at 100.
        Assert.Equal(new[] { 0, 43, 86, 100 }, progress.Values);
        Assert.False(HidComm.IsBootloaderPresent());
    }
}
