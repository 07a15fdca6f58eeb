/*
 * Drives the fan controller over USB HID through HidSharp. It opens the device exclusively and
 * exchanges 65-byte reports, with byte 0 as the report ID, byte 1 as the command or response code,
 * and the payload from byte 2. Connect starts a background reader that turns status reports into
 * RPM and version events and then asks for the version. Disconnect sets _stopping, disposes the
 * stream and joins the reader, adding it to a static stuck count if the join times out. Firmware
 * upgrade either sends the running device into its bootloader or uses one already present, then
 * sends BEGIN, DATA chunks, END and RUN, each gated on a matching ACK.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace PwmTempMonitor_USB
{
    /// <summary>
    /// F50 Pro 的 USB HID 通信（协议见 hid-protocol.md）：周期帧 / 上下电事件 / 版本与转速上报 / 固件升级。
    /// 每个报告 64 字节，前置报告 ID 0x00，共 65 字节。
    /// </summary>
    public sealed class HidComm
    {
        private const int ReportLength = 65;
        private const ushort BootVid = 0x4348;
        private const ushort BootPid = 0xF501;
        /// <summary>
        /// Holds the payload of one DATA frame, which starts at byte 7 after the command, a 4-byte
        /// offset and a 1-byte length, so 7+56 stays inside the report.
        /// </summary>
        private const int ChunkSize = 56;
        private const int AckTimeoutMs = 1000;
        private const int ReaderReadTimeoutMs = 500;
        private const int ReaderJoinTimeoutMs = 1000;
        private const int BootloaderWaitMs = 5000;

        private const byte CmdState = 0x01, CmdPower = 0x02, CmdGetVersion = 0x03, CmdEnterBoot = 0x10;
        private const byte CmdBegin = 0x20, CmdData = 0x21, CmdEnd = 0x22, CmdRun = 0x23;
        private const byte RspStatus = 0x81, RspAck = 0xA0;

        /// <summary>
        /// This is a process-wide total shared by all instances, changed only through Interlocked.
        /// </summary>
        private static int _stuckReaderCount;
        private static volatile bool _upgradePending;
        private static readonly object UpgradeLogLock = new object();

        private readonly ushort _vid;
        private readonly ushort _pid;
        private readonly object _writeLock = new object();
        private HidStream? _stream;
        private Thread? _reader;
        private volatile bool _stopping;
        /// <summary>
        /// Disconnect and the ending reader switch this state with Interlocked, so at most one of
        /// them increments the count and the other decrements it.
        /// </summary>
        private int _stuckState;   // 0 = 读线程运行中，1 = 已计入 StuckReaderCount，2 = 已结束

        /// <summary>查找设备用的 HidSharp 设备列表；未设置时用 DeviceList.Local。</summary>
        public static DeviceList? Devices { get; set; }

        /// <summary>周期帧携带的特性开关（bit0 智能启停，bit1 延迟关机），由 FeatureSettings 设置。</summary>
        public static byte FeatureFlags { get; set; }

        /// <summary>周期帧携带的延迟关机秒数，由 FeatureSettings 设置。</summary>
        public static int DelayOffSec { get; set; } = 10;

        /// <summary>Disconnect 后未能及时退出的读线程数；线程结束时自行减一。</summary>
        public static int StuckReaderCount => Volatile.Read(ref _stuckReaderCount);

        /// <summary>固件升级进行中：此时不连接、不下发周期帧。</summary>
        public static bool UpgradePending => _upgradePending;

        public event Action<int>? RpmReceived;
        public event Action<byte, byte, byte, byte>? VersionReceived;
        public event Action? ConnectionLost;

        /// <summary>找到设备却无法打开时的原因；未找到设备时为 null。</summary>
        public string? LastError { get; private set; }

        public byte BootMajorVersion { get; private set; }
        public byte BootMinorVersion { get; private set; }
        public byte AppMajorVersion { get; private set; }
        public byte AppMinorVersion { get; private set; }

        public HidComm(ushort vid, ushort pid)
        {
            _vid = vid;
            _pid = pid;
        }

        private static DeviceList DeviceSource => Devices ?? DeviceList.Local;

        /// <summary>独占打开第一个匹配设备，启动读线程并请求版本。</summary>
        public bool Connect()
        {
            // Cleared so that a missing device reports null and not the error from an earlier
            // attempt.
            LastError = null;
            HidStream? stream = OpenExclusive(_vid, _pid, out string? error);
            if (stream == null)
            {
                LastError = error;
                return false;
            }
            // The timeout lets ReadLoop wake every 500 ms, catch the TimeoutException and recheck
            // _stopping instead of blocking forever.
            stream.ReadTimeout = ReaderReadTimeoutMs;
            _stream = stream;
            _stopping = false;
            Interlocked.CompareExchange(ref _stuckState, 0, 2);   // 上一个读线程已结束：新读线程从“运行中”计起
            // The lambda captures the local stream, so this reader keeps using its own stream even
            // after _stream is cleared or replaced by a later Connect.
            _reader = new Thread(() => ReadLoop(stream)) { IsBackground = true, Name = "HidReader" };
            _reader.Start();
            // Sent only after the reader is running; the answer arrives through ReadLoop as a
            // status report.
            Write(Frame(CmdGetVersion));
            return true;
        }

        public void Disconnect()
        {
            // The flag is set before disposing, so the read failure that disposal causes is taken
            // as expected and does not raise ConnectionLost.
            _stopping = true;
            HidStream? stream = _stream;
            _stream = null;
            try { stream?.Dispose(); } catch { }

            Thread? reader = _reader;
            _reader = null;
            // The events run on the reader thread, so calling Disconnect from a handler would
            // otherwise join the thread to itself and wait for the full timeout.
            if (reader == null || reader == Thread.CurrentThread) return;
            // If the join times out, the state moves from running (0) to counted (1) and the total
            // goes up. If the reader already ended (2), nothing is counted, and ReadLoop's finally
            // removes a count that it finds at 1.
            if (!reader.Join(ReaderJoinTimeoutMs) && Interlocked.CompareExchange(ref _stuckState, 1, 0) == 0)
                Interlocked.Increment(ref _stuckReaderCount);
        }

        /// <summary>下发周期帧：PWM(0~1000) + 特性开关 + 延迟关机秒数。</summary>
        public bool SendPwm(int pwm)
        {
            byte[] frame = Frame(CmdState);
            // PWM is little-endian in bytes 2 and 3, so 600 (0x0258) is sent as 0x58 then 0x02.
            // Only the low byte of DelayOffSec is sent.
            frame[2] = (byte)pwm;
            frame[3] = (byte)(pwm >> 8);
            frame[4] = FeatureFlags;
            frame[5] = (byte)DelayOffSec;
            return Write(frame);
        }

        /// <summary>上下电事件：1 关机/注销，2 睡眠，3 唤醒。</summary>
        public bool SendPowerEvent(byte evt)
        {
            byte[] frame = Frame(CmdPower);
            frame[2] = evt;
            return Write(frame);
        }

        private bool Write(byte[] frame)
        {
            // The field is read once, so a concurrent Disconnect that nulls it cannot cause a null
            // dereference here. A write to a disposed stream fails into the catch and returns
            // false.
            HidStream? stream = _stream;
            if (stream == null) return false;
            try
            {
                // _writeLock stops callers on different threads from interleaving reports on the
                // stream.
                lock (_writeLock) stream.Write(frame);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void ReadLoop(HidStream stream)
        {
            var buffer = new byte[ReportLength];
            try
            {
                while (!_stopping)
                {
                    int n;
                    try { n = stream.Read(buffer); }
                    catch (TimeoutException) { continue; }
                    // Reports shorter than 8 bytes, or with any code other than status, are
                    // ignored. Byte 0 is the report ID, so the code sits in byte 1.
                    if (n >= 8 && buffer[1] == RspStatus) OnStatus(buffer);
                }
            }
            catch
            {
                // 连接期间读失败 = 设备被拔出；Disconnect 之后的失败属预期
                if (!_stopping) ConnectionLost?.Invoke();
            }
            finally
            {
                // Marks this reader as ended. If Disconnect had already counted it as stuck (state
                // 1), the count is taken back here.
                if (Interlocked.Exchange(ref _stuckState, 2) == 1)
                    Interlocked.Decrement(ref _stuckReaderCount);
            }
        }

        private void OnStatus(byte[] report)
        {
            // RPM is little-endian in bytes 2 and 3, and bytes 4 to 7 are boot major, boot minor,
            // app major and app minor. The properties are set before VersionReceived fires, so
            // handlers already see the new values.
            RpmReceived?.Invoke(report[2] | (report[3] << 8));
            BootMajorVersion = report[4];
            BootMinorVersion = report[5];
            AppMajorVersion = report[6];
            AppMinorVersion = report[7];
            VersionReceived?.Invoke(report[4], report[5], report[6], report[7]);
        }

        // ---------------- 固件升级 ----------------

        public static void BeginUpgrade() => _upgradePending = true;

        public static void EndUpgradePending() => _upgradePending = false;

        /// <summary>升级过程写入 upgrade.log（带时间戳）；失败静默忽略。</summary>
        public static void UpgradeFileLog(string message)
        {
            try
            {
                lock (UpgradeLogLock)
                {
                    // The data folder is created on every call so that the very first log line can
                    // be written; every IO error is ignored.
                    Directory.CreateDirectory(AppPaths.DataDir);
                    File.AppendAllText(AppPaths.DataFile("upgrade.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
                }
            }
            catch { }
        }

        /// <summary>烧录模式设备(PID 0xF501)是否在线。</summary>
        public static bool IsBootloaderPresent()
        {
            return DeviceSource.GetHidDevices(BootVid, BootPid).Any();
        }

        /// <summary>APP 模式发起升级：发 ENTER_BOOT，断开本实例，等待烧录模式设备后按烧录流程写入。</summary>
        public bool UpgradeFirmware(string path, Action<string> log, IProgress<int> progress, CancellationToken ct = default)
        {
            // The file is read before any command is sent, so an unreadable image leaves the
            // device in normal mode.
            if (!TryReadImage(path, log, out byte[] image)) return false;

            log("正在让设备进入烧录模式…");
            // Once the device leaves the bus the reader's read fails, and this flag keeps that
            // failure from being reported as ConnectionLost.
            _stopping = true;   // 设备随后离开总线属预期，不算失联
            bool sent = Write(Frame(CmdEnterBoot));
            // Runs even when the write failed, so the exclusive handle is released either way.
            Disconnect();
            if (!sent)
            {
                log("错误：进入烧录模式的指令发送失败。");
                return false;
            }

            log("等待设备以烧录模式重新连接…");
            // Polls every 200 ms and checks cancellation before each sleep. It gives up once
            // waited reaches 5000, after 25 sleeps.
            for (int waited = 0; !IsBootloaderPresent(); waited += 200)
            {
                if (ct.IsCancellationRequested)
                {
                    log("升级已取消。");
                    return false;
                }
                if (waited >= BootloaderWaitMs)
                {
                    log("错误：等待烧录模式设备超时，请重新插拔设备后重试。");
                    return false;
                }
                Thread.Sleep(200);
            }
            return Flash(image, log, progress, ct);
        }

        /// <summary>设备已处于烧录模式时直接升级：BEGIN → DATA… → END → RUN。</summary>
        public static bool UpgradeFromBootloader(string path, Action<string> log, IProgress<int> progress, CancellationToken ct = default)
        {
            return TryReadImage(path, log, out byte[] image) && Flash(image, log, progress, ct);
        }

        private static bool TryReadImage(string path, Action<string> log, out byte[] image)
        {
            image = Array.Empty<byte>();
            try
            {
                image = File.ReadAllBytes(path);
                log($"已读取固件文件（{image.Length} 字节）。");
                return true;
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                log($"错误：固件文件不存在：{path}");
            }
            catch (Exception ex)
            {
                log($"错误：无法读取固件文件：{ex.Message}");
            }
            return false;
        }

        private static bool Flash(byte[] image, Action<string> log, IProgress<int> progress, CancellationToken ct)
        {
            // OpenExclusive leaves error null when no device was found, which is why a fallback
            // message is used.
            HidStream? stream = OpenExclusive(BootVid, BootPid, out string? error);
            if (stream == null)
            {
                log(error ?? "错误：未找到烧录模式设备。");
                return false;
            }
            using (stream)
            {
                stream.ReadTimeout = AckTimeoutMs;
                progress.Report(0);

                // The checksum is the plain byte sum wrapping at 2^32. It goes into BEGIN with the
                // image length, little-endian at bytes 2–5 and 6–9.
                uint sum = 0;
                foreach (byte b in image) sum += b;
                byte[] begin = Frame(CmdBegin);
                PutUInt32(begin, 2, (uint)image.Length);
                PutUInt32(begin, 6, sum);
                log("开始升级：擦除并准备写入…");
                if (!Command(stream, begin, log, ct)) return false;

                // Each chunk is min(56, remaining) bytes at its offset, and progress is bytes sent
                // ×100 / length in integer division. An empty image sends no DATA frames.
                for (int offset = 0; offset < image.Length; offset += ChunkSize)
                {
                    int n = Math.Min(ChunkSize, image.Length - offset);
                    byte[] data = Frame(CmdData);
                    PutUInt32(data, 2, (uint)offset);
                    data[6] = (byte)n;
                    Buffer.BlockCopy(image, offset, data, 7, n);
                    if (!Command(stream, data, log, ct)) return false;
                    // The long cast keeps (offset+n)*100 from overflowing int for images above
                    // about 21 million bytes.
                    progress.Report((int)((long)(offset + n) * 100 / image.Length));
                }
                log("固件写入完成，正在校验…");

                // END and RUN each need their own accepted ACK, and a rejected END stops before
                // RUN is sent.
                if (!Command(stream, Frame(CmdEnd), log, ct)) return false;
                if (!Command(stream, Frame(CmdRun), log, ct)) return false;
                log("升级成功，设备正在重启并回到正常模式…");
                return true;
            }
        }

        /// <summary>发一条烧录指令并等待其 ACK（1 秒）。</summary>
        private static bool Command(HidStream stream, byte[] frame, Action<string> log, CancellationToken ct)
        {
            // An ACK counts only if it repeats this command byte at index 2. Status 0 at index 3
            // means accepted, and any other status is a refusal.
            byte cmd = frame[1];
            if (ct.IsCancellationRequested)
            {
                log("升级已取消。");
                return false;
            }
            var reply = new byte[ReportLength];
            try
            {
                stream.Write(frame);
                // Reports that are not the matching ACK are skipped until the 1 s deadline.
                // Because ReadTimeout is also 1 s, one silent read may end the wait through
                // TimeoutException instead.
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(AckTimeoutMs);
                do
                {
                    if (stream.Read(reply) >= 4 && reply[1] == RspAck && reply[2] == cmd)
                    {
                        if (reply[3] == 0) return true;
                        log($"错误：设备拒绝了指令 0x{cmd:X2}（状态 {reply[3]}）。");
                        return false;
                    }
                } while (DateTime.UtcNow < deadline);
                log($"错误：等待指令 0x{cmd:X2} 的应答超时。");
            }
            catch (TimeoutException)
            {
                log($"错误：等待指令 0x{cmd:X2} 的应答超时。");
            }
            catch (Exception ex)
            {
                log($"错误：与烧录模式设备通信失败：{ex.Message}");
            }
            return false;
        }

        private static HidStream? OpenExclusive(ushort vid, ushort pid, out string? error)
        {
            error = null;
            // Only the first matching device is used. A null result with a null error means not
            // found; a null result with an error set means the device was found but could not be
            // opened.
            HidDevice? device = DeviceSource.GetHidDevices(vid, pid).FirstOrDefault();
            if (device == null) return null;
            try
            {
                var config = new OpenConfiguration();
                // Exclusive open makes a second instance, or another program, fail to open the
                // device while this stream is held.
                config.SetOption(OpenOption.Exclusive, true);
                return device.Open(config);
            }
            catch (Exception ex)
            {
                error = $"错误：已找到设备 (VID=0x{vid:X4} PID=0x{pid:X4})，但无法打开（可能被其他程序占用）：{ex.Message}";
                return null;
            }
        }

        private static byte[] Frame(byte command)
        {
            // Returns a zeroed report: byte 0 stays 0 as the report ID and byte 1 carries the
            // command.
            var frame = new byte[ReportLength];
            frame[1] = command;
            return frame;
        }

        private static void PutUInt32(byte[] buffer, int index, uint value)
        {
            // Stores the value little-endian, lowest byte first.
            buffer[index] = (byte)value;
            buffer[index + 1] = (byte)(value >> 8);
            buffer[index + 2] = (byte)(value >> 16);
            buffer[index + 3] = (byte)(value >> 24);
        }
    }
}
