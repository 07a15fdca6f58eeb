// Stand-in for the GARTETRO F50 Pro hardware (not here): a HidSharp DeviceList holding one simulated
// F50 Pro that plays the firmware side of ../shared/hid-protocol.md, for HidComm's tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace F50Device
{
    /// <summary>
    /// Simulates one HID device on a HidSharp device list. Each write to an opened F50Stream is
    /// padded to 65 bytes and passed to Handle under the shared lock. Handle updates recorded state
    /// and queues reply reports, which Read then returns. One application command, and the last
    /// bootloader command, re-plug the device under the other product ID, so every open stream
    /// fails and callers must reopen. In bootloader mode, one command sizes a buffer and chunk
    /// commands fill it. A check command keeps the buffer as Firmware only if every byte arrived
    /// and their sum matches the expected value.
    /// </summary>
    public sealed class F50DeviceList : DeviceList
    {
        public const int Vid = 0x4348, AppPid = 0xF500, BootPid = 0xF501;
        public const int MaxRpm = 2400;   // 风扇在 PWM 1000 时的转速
        private const int MaxImageSize = 65536, MaxChunk = 56;

        private readonly object _sync = new object();
        private readonly List<byte> _powerEvents = new List<byte>();
        private readonly byte[] _versions;
        private F50HidDevice? _attached;
        private bool _bootloader;
        private byte[]? _incoming;
        private bool[]? _received;
        private uint _expectedSum;

        public F50DeviceList(byte bootMajor, byte bootMinor, byte appMajor, byte appMinor)
        {
            _versions = new[] { bootMajor, bootMinor, appMajor, appMinor };
            Plug();
        }

        public int LastPwm { get; private set; }
        public byte LastFlags { get; private set; }
        public int LastDelaySec { get; private set; }
        public byte[]? Firmware { get; private set; }   // 烧录模式校验通过后保存的镜像
        public bool InBootloader { get { lock (_sync) return _bootloader; } }
        public byte[] PowerEvents { get { lock (_sync) return _powerEvents.ToArray(); } }

        public static int RpmFor(int pwm) => pwm * MaxRpm / 1000;

        /// <summary>拔出：已打开的流随即读写失败（IOException）。</summary>
        public void Unplug()
        {
            lock (_sync) Detach();
        }

        /// <summary>插入：以当前模式（APP 或烧录）重新出现在总线上。</summary>
        public void Plug()
        {
            lock (_sync)
            {
                Detach();
                _attached = new F50HidDevice(this, _bootloader ? BootPid : AppPid);
            }
        }

        /// <summary>
        /// Lists only the simulated device, or nothing while it is unplugged, whereas HidSharp's
        /// own lists enumerate the system's connected devices.
        /// </summary>
        public override IEnumerable<Device> GetAllDevices()
        {
            lock (_sync) return _attached == null ? new Device[0] : new Device[] { _attached };
        }

        /// <summary>
        /// Fixed at false here, whereas HidSharp's lists ask the operating system.
        /// </summary>
        public override bool AreDriversBeingInstalled => false;

        internal object Sync => _sync;

        private void Detach()
        {
            _attached?.Remove();
            _attached = null;
        }

        private void Reattach(bool bootloader)
        {
            _bootloader = bootloader;
            _incoming = null;
            _received = null;
            Plug();
        }

        internal void Handle(F50Stream from, byte[] report)
        {
            lock (_sync)
            {
                if (_bootloader) HandleBoot(from, report);
                else HandleApp(from, report);
            }
        }

        private void HandleApp(F50Stream from, byte[] r)
        {
            switch (r[1])
            {
                case 0x01:
                    LastPwm = r[2] | (r[3] << 8);
                    LastFlags = r[4];
                    LastDelaySec = r[5];
                    from.Enqueue(Status());
                    break;
                case 0x02:
                    _powerEvents.Add(r[2]);
                    from.Enqueue(Ack(0x02, 0));
                    break;
                case 0x03:
                    from.Enqueue(Status());
                    break;
                case 0x10:
                    Reattach(bootloader: true);
                    break;
            }
        }

        private void HandleBoot(F50Stream from, byte[] r)
        {
            byte status = 1;
            switch (r[1])
            {
                case 0x20:
                    uint size = U32(r, 2);
                    _incoming = null;
                    if (size > 0 && size <= MaxImageSize)
                    {
                        _incoming = new byte[size];
                        _received = new bool[size];
                        _expectedSum = U32(r, 6);
                        status = 0;
                    }
                    break;
                case 0x21:
                    long offset = U32(r, 2);
                    int n = r[6];
                    if (_incoming != null && n >= 1 && n <= MaxChunk && offset + n <= _incoming.Length)
                    {
                        Buffer.BlockCopy(r, 7, _incoming, (int)offset, n);
                        for (int i = 0; i < n; i++) _received![offset + i] = true;
                        status = 0;
                    }
                    break;
                case 0x22:
                    if (_incoming != null && _received!.All(b => b)
                        && _incoming.Aggregate(0u, (sum, b) => sum + b) == _expectedSum)
                    {
                        Firmware = _incoming;
                        status = 0;
                    }
                    break;
                case 0x23:
                    from.Enqueue(Ack(0x23, 0));
                    Reattach(bootloader: false);
                    return;
            }
            from.Enqueue(Ack(r[1], status));
        }

        private byte[] Status()
        {
            int rpm = RpmFor(LastPwm);
            var s = new byte[65];
            s[1] = 0x81;
            s[2] = (byte)rpm;
            s[3] = (byte)(rpm >> 8);
            Buffer.BlockCopy(_versions, 0, s, 4, 4);
            return s;
        }

        private static byte[] Ack(byte command, byte status)
        {
            var a = new byte[65];
            a[1] = 0xA0;
            a[2] = command;
            a[3] = status;
            return a;
        }

        private static uint U32(byte[] b, int i) => (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24));
    }

    internal sealed class F50HidDevice : HidDevice
    {
        private readonly F50DeviceList _list;
        private readonly int _pid;
        private readonly List<F50Stream> _streams = new List<F50Stream>();
        private bool _exclusive;

        public F50HidDevice(F50DeviceList list, int pid)
        {
            _list = list;
            _pid = pid;
        }

        internal F50DeviceList List => _list;
        internal bool Gone { get; private set; }

        public override int VendorID => F50DeviceList.Vid;
        public override int ProductID => _pid;
        public override int ReleaseNumberBcd => 0x0100;
        public override string DevicePath => $"f50://{F50DeviceList.Vid:X4}:{_pid:X4}";
        public override string GetFileSystemName() => DevicePath;
        public override string GetFriendlyName() => "GARTETRO F50 Pro";
        public override int GetMaxInputReportLength() => 65;
        public override int GetMaxOutputReportLength() => 65;
        public override int GetMaxFeatureReportLength() => 0;

        // 独占由本设备自己判定，不走 HidSharp 的系统级锁
        protected override DeviceStream OpenDeviceAndRestrictAccess(OpenConfiguration openConfig) => OpenDeviceDirectly(openConfig);

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            lock (_list.Sync)
            {
                if (Gone) throw new IOException("The device is no longer connected.");
                bool exclusive = openConfig.GetOption(OpenOption.Exclusive) is true;
                if (_streams.Count > 0 && (exclusive || _exclusive))
                    throw new IOException("The device is opened exclusively by another stream.");
                _exclusive = exclusive;
                var stream = new F50Stream(this);
                _streams.Add(stream);
                return stream;
            }
        }

        internal void Close(F50Stream stream)
        {
            lock (_list.Sync) _streams.Remove(stream);
        }

        internal void Remove()
        {
            Gone = true;
            foreach (var s in _streams) s.Wake();
            _streams.Clear();
        }
    }

    internal sealed class F50Stream : HidStream
    {
        private readonly F50HidDevice _device;
        private readonly Queue<byte[]> _pending = new Queue<byte[]>();
        private bool _closed;

        public F50Stream(F50HidDevice device) : base(device)
        {
            _device = device;
        }

        public override int ReadTimeout { get; set; } = 3000;
        public override int WriteTimeout { get; set; } = 3000;

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_pending)
            {
                DateTime deadline = ReadTimeout < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(ReadTimeout);
                while (_pending.Count == 0)
                {
                    ThrowIfUnusable();
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException("No report within the read timeout.");
                    Monitor.Wait(_pending, ReadTimeout < 0 ? Timeout.Infinite : (int)Math.Ceiling(left.TotalMilliseconds));
                }
                byte[] report = _pending.Dequeue();
                int n = Math.Min(count, report.Length);
                Buffer.BlockCopy(report, 0, buffer, offset, n);
                return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (_pending) ThrowIfUnusable();
            var report = new byte[65];
            Buffer.BlockCopy(buffer, offset, report, 0, Math.Min(count, report.Length));
            _device.List.Handle(this, report);
        }

        /// <summary>
        /// Feature reports always throw in this stub, whereas HidSharp's HidStream passes them to
        /// the device.
        /// </summary>
        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        internal void Enqueue(byte[] report)
        {
            lock (_pending)
            {
                _pending.Enqueue(report);
                Monitor.PulseAll(_pending);
            }
        }

        internal void Wake()
        {
            lock (_pending) Monitor.PulseAll(_pending);
        }

        protected override void Dispose(bool disposing)
        {
            lock (_pending)
            {
                _closed = true;
                Monitor.PulseAll(_pending);
            }
            _device.Close(this);
            base.Dispose(disposing);
        }

        private void ThrowIfUnusable()
        {
            if (_closed) throw new ObjectDisposedException(nameof(F50Stream));
            if (_device.Gone) throw new IOException("The device was disconnected.");
        }
    }
}
