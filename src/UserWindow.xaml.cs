/*
 * Controls a USB fan from CPU and GPU temperatures while showing the readings in a WPF window, a
 * tray icon and optional live charts. A background thread reads sensors through
 * LibreHardwareMonitor once a second, turns them into a PWM value with ThermalController, and
 * sends it over a HidComm link. It then hands the readings to the UI thread for the text fields
 * and three LiveCharts line charts. The HID link is opened on a worker task by TryConnectHid,
 * guarded by _hidLock and the _connecting flag, and retried from a timer, from device-change
 * window messages and after a lost-connection event. Suspend, resume and session-end events go to
 * the device, or are queued while it is disconnected and replayed on the next connect. Closing can
 * hide the window to the tray instead, and the tray icon is re-registered whenever the shell's
 * tray host appears or changes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using LibreHardwareMonitor.Hardware;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.Measure;
using SkiaSharp;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using CartesianChart = LiveChartsCore.SkiaSharpView.WPF.CartesianChart;

namespace PwmTempMonitor_USB
{
    public partial class UserWindow : Window
    {
        /// <summary>
        /// USB vendor and product IDs handed to every HidComm created by TryConnectHid.
        /// </summary>
        private const ushort Vid = 0x4348;
        private const ushort Pid = 0xF500;
        /// <summary>
        /// Reads the temperatures and computes PWM on top of _computer; RebuildHardwareObjects
        /// replaces both together, so the controller always wraps the current Computer.
        /// </summary>
        private ThermalController _ctrl;
        /// <summary>
        /// Sensor enumeration limited to CPU and GPU. Only the sampling thread opens it, and
        /// OnClosed closes it only after that thread has exited.
        /// </summary>
        private Computer _computer = new()
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMotherboardEnabled = false,
        };
        /// <summary>
        /// One parameter object shared by every ThermalController built here, so a rebuild after a
        /// failed Open keeps the same settings.
        /// </summary>
        private readonly PwmParameters _params = PwmParameters.UserDefaults();

        // HID 通信对象
        private HidComm? _hid;
        /// <summary>
        /// True only while _hid holds a connected instance. It is written under _hidLock but also
        /// read without the lock as a quick check by the timer, WndProc and the sampling loop.
        /// </summary>
        private volatile bool _hidConnected;
        /// <summary>
        /// 0 means idle and 1 means a connect task is in flight. TryConnectHid claims it with
        /// Interlocked.Exchange, and the task's finally block always puts it back to 0.
        /// </summary>
        private int _connecting;   // Interlocked，防止并发连接

        /// <summary>
        /// Sampling period of PollLoop, also reused as the wait after Connect so the version packet
        /// can arrive.
        /// </summary>
        private const int UpdateIntervalMs = 1000;
        private Thread? _pollThread;
        /// <summary>
        /// Set by OnClosed; PollLoop checks it at least every 50 ms during its sleep.
        /// </summary>
        private volatile bool _pollStop;

        // 断连后的自动重连周期（快速/慢速均为 5s）
        private const double ReconnectFastMs = 5000;
        /// <summary>
        /// Both periods are currently 5000 ms, so UpdateReconnectInterval changes which constant is
        /// used but not the resulting interval.
        /// </summary>
        private const double ReconnectSlowMs = 5000;
        /// <summary>
        /// Consecutive failures that still use the fast period; the seventh failure and later
        /// switch to the slow one.
        /// </summary>
        private const int ReconnectFastAttempts = 6;
        /// <summary>
        /// AutoReset timer whose Elapsed handler runs on a thread-pool thread and calls
        /// TryConnectHid only while disconnected.
        /// </summary>
        private readonly System.Timers.Timer _reconnectTimer = new()
        {
            Interval = ReconnectFastMs,
            AutoReset = true,
        };
        /// <summary>
        /// Count of consecutive failed connect attempts; a successful connect resets it to 0.
        /// </summary>
        private int _reconnectFailures;
        /// <summary>
        /// Chooses the timer period from two inputs: any stuck HidComm reader forces the slow
        /// period; otherwise up to ReconnectFastAttempts failures use the fast one. Example: 6
        /// failures stays fast, 7 goes slow.
        /// </summary>
        private void UpdateReconnectInterval()
        {
            // 仍有卡住的读线程时使用慢速重连周期
            if (HidComm.StuckReaderCount > 0)
            {
                _reconnectTimer.Interval = ReconnectSlowMs;
                return;
            }
            _reconnectTimer.Interval = _reconnectFailures <= ReconnectFastAttempts
                ? ReconnectFastMs
                : ReconnectSlowMs;
        }

        /// <summary>
        /// Boot and application version bytes from the latest version report, passed to AboutWindow
        /// for display.
        /// </summary>
        private byte _bootMajorVer;
        private byte _bootMinorVer;
        private byte _appMajorVer;
        private byte _appMinorVer;

        // 最多缓存 120 个点（约 2 分钟）
        private const int MaxDataPoints = 120;
        /// <summary>
        /// Unscaled window sizes. ApplyUiScale picks the curve or compact height pair and hands
        /// these to UiLayout.ApplyWindowSize together with the scale factor.
        /// </summary>
        private const double BaseWindowWidth = 432;
        private const double BaseCurveWindowHeight = 539;
        private const double BaseCompactWindowHeight = 138;
        private const double BaseWindowMinWidth = 324;
        private const double BaseCurveWindowMinHeight = 299;
        private const double BaseCompactWindowMinHeight = 131;
        /// <summary>
        /// Chart data bound directly to the line series. All four collections are changed only on
        /// the UI thread, and always together, so index i refers to the same tick in every chart. A
        /// null entry draws as a gap where a sensor had no value.
        /// </summary>
        private readonly ObservableCollection<double?> _cpuTemps = new();
        private readonly ObservableCollection<double?> _cpuPkgTemps = new();
        private readonly ObservableCollection<double?> _gpuTemps = new();
        private readonly ObservableCollection<double?> _rpmValues = new();
        /// <summary>
        /// Created by ConfigureChart and replaced on each ApplyUiScale; they stay null in compact
        /// mode, which SetYRange tolerates.
        /// </summary>
        private Axis? _cpuYAxis;
        private Axis? _gpuYAxis;
        private Axis? _rpmYAxis;

        /// <summary>
        /// Read once from AppConfig in the constructor, so switching curve mode takes effect only
        /// for a new window.
        /// </summary>
        private readonly bool _showCurve;     // 为 false 时曲线区隐藏，窗口改为紧凑条
        /// <summary>
        /// Written from HidComm's callback thread and read by the UI-side sampling code; before the
        /// first RPM packet it is 0.
        /// </summary>
        private volatile int _lastRpm;        // 风扇转速，供曲线采样读取
        /// <summary>
        /// Weight of each new sample in ApplyEma. With 0.18, a jump from 40 to 50 shows 41.8 after
        /// one tick and about 43.3 after two.
        /// </summary>
        private const double CurveEmaAlpha = 0.18;  // EMA 平滑系数
        // 曲线 EMA 平滑状态
        private double? _emaCpu;
        private double? _emaCpuPkg;
        private double? _emaGpu;
        private double? _emaRpm;

        // 后台静默时缓冲样本（容量上限 MaxDataPoints），恢复显示一次性刷入
        // cpu(主), pkg(CPU Package), gpu, rpm
        private readonly Queue<(double? cpu, double? pkg, double? gpu, double rpm)> _hiddenSamples = new();

        /// <summary>
        /// Last move or resize time; the Y-axis rescale is skipped for 150 ms after it.
        /// </summary>
        private DateTime _lastInteraction = DateTime.MinValue;
        private readonly UiSettings _uiSettings = UiSettings.Load();
        private readonly AutoStartManager _autoStart = new();
        private readonly FeatureSettings _features = FeatureSettings.Load();
        /// <summary>
        /// Power events waiting for a connection. _lastQueuedEvt remembers the last queued code for
        /// de-duplication, with 0xFF meaning nothing is queued.
        /// </summary>
        private readonly ConcurrentQueue<byte> _pendingPowerEvents = new();
        private byte _lastQueuedEvt = 0xFF;
        /// <summary>
        /// Keeps the background autostart load from overwriting a box the user already changed.
        /// </summary>
        private bool _autoStartUserToggled;
        /// <summary>
        /// True while code sets the autostart box, so the Checked/Unchecked handlers do not write
        /// the setting back.
        /// </summary>
        private bool _autoStartInitializing;
        /// <summary>
        /// False while the constructor loads saved feature values into the controls, so the
        /// handlers they trigger print no footer text and RbDelay_Checked does not re-save.
        /// </summary>
        private bool _featureUiReady;
        /// <summary>
        /// Chooses between the first-connect and reconnect footer messages.
        /// </summary>
        private bool _hasConnectedBefore;

        /// <summary>
        /// Set first in OnClosed; PostUi and the background tasks check it so nothing touches the
        /// window after close.
        /// </summary>
        private volatile bool _closed;
        private NotifyIcon? _notifyIcon;
        private ContextMenuStrip? _trayMenu;
        /// <summary>
        /// Limits the balloon hint to once per run, shared by StartTray and HideToTray.
        /// </summary>
        private bool _trayBalloonShown;

        // ---- 基于窗口消息的设备热插拔检测 ----
        private static readonly Guid HidInterfaceGuid = new("4D1E55B2-F16F-11CF-88CB-001111000030");
        /// <summary>
        /// WM_DEVICECHANGE and the wParam event codes WndProc reacts to; DbtDevtypDeviceinterface
        /// marks the filter as a device-interface filter.
        /// </summary>
        private const int WmDevicechange = 0x0219;
        private const int DbtDeviceArrival = 0x8000;
        private const int DbtDevNodesChanged = 0x0007;
        private const int DbtDevtypDeviceinterface = 5;
        /// <summary>
        /// Both are set in OnSourceInitialized and released in OnClosed.
        /// </summary>
        private HwndSource? _hwndSource;
        private IntPtr _devNotifyHandle = IntPtr.Zero;
        private readonly object _hidLock = new();   // 保护 _hid 与 _hidConnected 的成对读写
        /// <summary>
        /// Time of the last accepted device-change message, used for the 500 ms debounce in
        /// WndProc.
        /// </summary>
        private DateTime _lastDevChange = DateTime.MinValue;

        // ---- 托盘自动恢复：Explorer 重启后重新创建托盘图标 ----
        // shell 在托盘宿主（Shell_TrayWnd）创建后广播 "TaskbarCreated"；
        // 一旦收到该消息（或宿主句柄变更），就重建 NotifyIcon，避免用户再误以为程序没运行。
        private static readonly uint WmTaskbarCreated = RegisterWindowMessage("TaskbarCreated");
        private int _trayRebuildCount;     // 累计重建次数
        private IntPtr _lastTrayHost;      // 最近一次确认可用的托盘宿主句柄

        // ---- 托盘关闭行为菜单（每个关闭行为一个可勾选项）----
        private readonly Dictionary<UiSettings.CloseAction, ToolStripMenuItem> _closeItems = new();
        /// <summary>
        /// Assigned in InitializeTray, which the constructor runs before any menu code reads it.
        /// </summary>
        private ToolStripMenuItem _closeMenu = null!;
        private bool _sessionEnding;   // 系统关机/注销时由 SessionEnding 置位，绕过“记住选择”弹窗
        private bool _forceClose;      // 托盘“退出”显式置位，确保主窗口按托盘意图直接关闭不被拦

        // 获取托盘宿主句柄（供日志与变更比较）；宿主缺失时返回 IntPtr.Zero
        private static IntPtr TrayHostHandle()
        {
            // FindWindow returns IntPtr.Zero when no window of that class exists, and the catch
            // maps any failure to the same value.
            try { return FindWindow("Shell_TrayWnd", null); }
            catch { return IntPtr.Zero; }
        }

        // 托盘宿主是否已可用——NotifyIcon 的注册依赖它，只有它存在，图标才真正显示
        private static bool TrayShellReady() => TrayHostHandle() != IntPtr.Zero;

        // 主窗口源初始化后，连到窗口句柄的消息管线并注册设备通知
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            // A presentation source exists only once the HWND is created, hence the
            // SourceInitialized hook. If it is missing, there are no device notifications, and
            // reconnects depend on the timer alone.
            _hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (_hwndSource == null) return;

            _hwndSource.AddHook(WndProc);

            // dbcc_size must equal the marshaled struct size, or the registration call rejects the
            // filter.
            var dbi = new DevBroadcastDeviceinterface
            {
                dbcc_size = Marshal.SizeOf(typeof(DevBroadcastDeviceinterface)),
                dbcc_devicetype = DbtDevtypDeviceinterface,
                dbcc_classguid = HidInterfaceGuid,
            };
            // The filter is copied into unmanaged memory because the API takes a pointer; the
            // finally block frees it whether or not registration succeeds.
            IntPtr buf = Marshal.AllocHGlobal(dbi.dbcc_size);
            try
            {
                Marshal.StructureToPtr(dbi, buf, false);
                // Flags 0 registers a window handle as the recipient. A zero return leaves
                // _devNotifyHandle at zero, which OnClosed checks before unregistering.
                _devNotifyHandle = RegisterDeviceNotification(_hwndSource.Handle, buf, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Sees every message sent to the main window. It never sets handled, so WPF still
        /// processes each message normally.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Explorer 重启后托盘宿主重新出现：重建托盘图标，避免“程序没在运行”的误判
            if (WmTaskbarCreated != 0 && msg == WmTaskbarCreated)
            {
                RebuildTrayIcon("TaskbarCreated");
                return IntPtr.Zero;
            }

            if (msg == WmDevicechange)
            {
                // For WM_DEVICECHANGE, wParam carries the event code; other codes, such as
                // removal, are ignored here.
                int evt = wParam.ToInt32();
                if (evt == DbtDevNodesChanged || evt == DbtDeviceArrival)
                {
                    var now = DateTime.Now;
                    // Debounces bursts of messages. Example: messages at 0 ms, 200 ms and 600 ms;
                    // the first and third are accepted.
                    if ((now - _lastDevChange).TotalMilliseconds >= 500)
                    {
                        _lastDevChange = now;
                        // Only tries to connect when disconnected; TryConnectHid itself drops
                        // overlapping calls.
                        if (!_hidConnected)
                            PostUi(TryConnectHid);
                    }
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The order of steps matters: InitializeComponent must run before any control is touched,
        /// _showCurve before ApplyUiScale, and InitializeTray before SessionEnding or StartTray can
        /// use the icon. The sampling thread starts before the first connect and simply skips PWM
        /// until _hidConnected turns true.
        /// </summary>
        public UserWindow()
        {
            InitializeComponent();
            _ctrl = new ThermalController(_computer, _params);
            _showCurve = AppConfig.ShowCurve;
            SourceInitialized += OnSourceInitialized;

            if (_showCurve)
            {
                curveGrid.Visibility = Visibility.Visible;
                WindowState = WindowState.Normal;   // 无论之前最小化/最大化状态如何，都强制恢复为正常窗口
            }
            else
            {
                curveGrid.Visibility = Visibility.Collapsed;
            }
            // In curve mode this also creates the chart series and Y axes that the sampling code
            // later updates.
            ApplyUiScale();

            // Feeds the 150 ms Y-axis pause in PollLoop.
            LocationChanged += (_, _) => _lastInteraction = DateTime.Now;
            SizeChanged += (_, _) => _lastInteraction = DateTime.Now;

            // ---- 开机自启复选框初始化：放到后台任务读取，避免阻塞 UI 线程 ----
            _ = Task.Run(() =>
            {
                // Runs on a worker thread; the result is marshalled back because only the UI
                // thread may set the checkbox.
                bool enabled = _autoStart.LoadEnabled();
                Dispatcher.BeginInvoke(() =>
                {
                    // 用户已经手动操作过就不再覆盖他的选择
                    if (_autoStartUserToggled) return;
                    _autoStartInitializing = true;
                    try { chkAutoStart.IsChecked = enabled; }
                    finally { _autoStartInitializing = false; }
                });
            });

            // Setting IsChecked fires the Checked handlers, which save the loaded values again but
            // stay silent because _featureUiReady is still false. A saved delay other than 10, 30
            // or 60 leaves no radio button checked.
            chkSmartPower.IsChecked = _features.SmartPower;
            chkDelayOff.IsChecked = _features.DelayOff;
            rbDelay10.IsChecked = _features.DelayOffSec == 10;
            rbDelay30.IsChecked = _features.DelayOffSec == 30;
            rbDelay60.IsChecked = _features.DelayOffSec == 60;
            _featureUiReady = true;

            InitializeTray();
            // On logoff or shutdown, skips the close prompt and tells the device through event
            // code 1, queued if there is no connection.
            Application.Current.SessionEnding += (_, _) =>
            {
                _sessionEnding = true;
                NotifyDevicePowerEvent(1);
            };
            // A static event that would keep this window alive, so OnClosed unsubscribes it.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;

            // 断连后自动重连
            _reconnectTimer.Elapsed += (_, _) => { if (!_hidConnected) TryConnectHid(); };

            // ---- 采样线程（1s 一轮）：读传感器 + 下发 PWM + 写曲线缓冲 ----
            _pollThread = new Thread(PollLoop) { IsBackground = true, Name = "SensorPoll" };
            _pollThread.Start();

            // 首次连接 HID
            TryConnectHid();

            // 启动断连监控
            _reconnectTimer.Start();
        }

        // 启动后隐藏到托盘，不弹出主窗口；用户可从托盘双击/点「显示」打开主界面。
        public void StartHiddenToTray() => StartTray(showWindow: false);

        // 启动并显示主界面。
        public void StartVisible() => StartTray(showWindow: true);

        /// <summary>
        /// Shared start path for both public entry points: create the HWND, show the tray icon,
        /// then either show the window or show the hint balloon.
        /// </summary>
        private void StartTray(bool showWindow)
        {
            // 先确保窗口句柄已创建
            new WindowInteropHelper(this).EnsureHandle();

            // 判定托盘宿主是否已存在：登录自启常早于 explorer 就位，
            // 宿主缺失时稍后补发注册（见 ScheduleTrayRecovery）。
            bool shellReady = TrayShellReady();
            // Stored so VerifyTrayHostAfterResume can detect a host change later.
            _lastTrayHost = TrayHostHandle();

            // 显示托盘图标
            _notifyIcon!.Visible = true;
            App.WriteDiagnostic($"[托盘] 首次注册: ShellReady={shellReady}, " +
                                     $"Shell_TrayWnd=0x{_lastTrayHost.ToInt64():X}, 显示主界面={showWindow}");
            if (!shellReady)
                ScheduleTrayRecovery();

            if (showWindow)
            {
                ShowFromTray();
                return;
            }

            // The balloon is shown only on a hidden start, where the user would otherwise see no
            // window.
            if (!_trayBalloonShown)
            {
                _notifyIcon.ShowBalloonTip(
                    2000,
                    "GARTETRO F50 Pro温控调速软件",
                    "程序已在后台运行并驻留托盘，双击托盘图标可打开主界面。",
                    ToolTipIcon.Info);
                _trayBalloonShown = true;
            }
        }

        /// <summary>
        /// Shutdown order: mark closed so posts and background tasks stop, unhook messages and
        /// power events, stop the sampling thread, then drop HID and close sensors, and finally
        /// remove the tray icon.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _closed = true;

            // 解除设备通知与消息钩子
            try
            {
                if (_devNotifyHandle != IntPtr.Zero)
                {
                    UnregisterDeviceNotification(_devNotifyHandle);
                    _devNotifyHandle = IntPtr.Zero;
                }
                if (_hwndSource != null)
                {
                    _hwndSource.RemoveHook(WndProc);
                    _hwndSource = null;
                }
            }
            catch { }

            try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }

            // 先通知采样线程停下并等它退出，避免 Computer.Close() 与仍在进行的读取并发；
            // 线程未在超时内退出时不调用 Close()。
            _pollStop = true;
            bool collectionThreadExited = true;
            // Join returns false on a 2 s timeout, and a missing thread counts as exited.
            try { collectionThreadExited = _pollThread?.Join(2000) ?? true; } catch { }

            try { _reconnectTimer.Stop(); } catch { }
            // Its status updates are dropped by PostUi because _closed is already set;
            // stopReconnect also stops the timer.
            try { DisconnectHid(stopReconnect: true); } catch { }

            // Closing the Computer while the thread may still be reading is avoided by skipping
            // Close when Join timed out.
            if (collectionThreadExited)
            {
                try { _computer.Close(); } catch { }
            }

            try { _notifyIcon?.Dispose(); } catch { }
            App.WriteDiagnostic($"[托盘] 窗口已关闭，托盘图标已销毁（累计重建 {_trayRebuildCount} 次）");
        }

        // -------- 关闭行为：按 UiSettings.OnClose 处理，未设置时弹出自定义选择框 --------
        private void UserWindow_Closing(object? sender, CancelEventArgs e)
        {
            // 系统关机/注销时 SessionEnding 已置 _sessionEnding：
            // 绕过“记住选择”弹窗，让关闭流程正常执行，否则无人操作会阻塞关机。
            // 托盘“退出”显式置 _forceClose，确保直接关闭，不被 OnClose=Ask 的弹窗拦截。
            if (_sessionEnding || _forceClose) return;

            // 窗口不可见或非交互会话时不弹窗
            if (!IsVisible || !Environment.UserInteractive) return;

            var action = _uiSettings.OnClose;
            if (action == UiSettings.CloseAction.Ask)
            {
                try
                {
                    var dlg = new ClosePromptWindow { Owner = this };
                    // Only an explicit true result continues; cancelling or closing the dialog
                    // keeps the window open.
                    bool? ok = dlg.ShowDialog();
                    if (ok != true)
                    {
                        e.Cancel = true;
                        return;
                    }
                    action = dlg.Choice;
                    if (dlg.Remember)
                    {
                        _uiSettings.OnClose = action;
                        _uiSettings.Save();
                        AppendFooter($"已记住关闭行为：{UiSettings.DisplayName(action)}");
                    }
                }
                catch (Exception ex)
                {
                    App.WriteDiagnostic($"[关闭] 选择框异常，退回最小化: {ex.GetType().Name}: {ex.Message}");
                    action = UiSettings.CloseAction.Minimize;
                }
            }

            // Minimize cancels the close and hides to the tray; Exit falls through and the window
            // really closes.
            if (action == UiSettings.CloseAction.Minimize)
            {
                e.Cancel = true;   // 不关窗口、HID 保持连接、进程继续，仅收进托盘驻留
                HideToTray();
            }
            // 其余情况：不设置 e.Cancel，窗口正常关闭
        }

        // 线程安全的 HID 连接（带防并发保护）
        private void TryConnectHid()
        {
            if (_hidConnected) return;
            // 固件升级进行中不连接
            if (HidComm.UpgradePending) return;
            // Exchange returns the old value, so 1 means another attempt already owns the flag.
            if (Interlocked.Exchange(ref _connecting, 1) == 1) return;

            // Goes through PostUi before the task starts; if even that throws, the flag is
            // released here because the finally below would never run.
            try { SetConnStatus(Brushes.Orange, "设备连接中"); }
            catch { Interlocked.Exchange(ref _connecting, 0); return; }  // UI 线程已不在，释放后返回，避免 _connecting 永久卡死

            Task.Run(() =>
            {
                try
                {
                    // Handlers are attached before Connect so packets arriving during the
                    // handshake are not lost; every failure path detaches them again.
                    var hid = new HidComm(Vid, Pid);
                    hid.RpmReceived += OnRpmReceived;
                    hid.VersionReceived += OnVersionReceived;
                    hid.ConnectionLost += OnHidConnectionLost;
                    bool ok = hid.Connect();
                    // Blocks only this worker thread for one sampling period.
                    Thread.Sleep(UpdateIntervalMs);  // 等版本包到达

                    // 连接建立过程中窗口已关闭（_closed=true），
                    // 新建的 HID 对象会被遗忘而泄漏 → 这里直接丢弃并撤回订阅
                    if (_closed)
                    {
                        hid.RpmReceived -= OnRpmReceived;
                        hid.VersionReceived -= OnVersionReceived;
                        hid.ConnectionLost -= OnHidConnectionLost;
                        try { hid.Disconnect(); } catch { }
                        return;
                    }

                    // The new instance is published under _hidLock, so SendPwm,
                    // NotifyDevicePowerEvent and the About provider see _hid and _hidConnected
                    // change together.
                    if (ok && !_hidConnected)
                    {
                        lock (_hidLock)
                        {
                            if (!_hidConnected)
                            {
                                _hid = hid;
                                _hidConnected = true;
                            }
                        }

                        // Copies the version properties of the new connection into the fields
                        // shown by the About dialog.
                        OnVersionReceived(hid.BootMajorVersion, hid.BootMinorVersion,
                            hid.AppMajorVersion, hid.AppMinorVersion);

                        _reconnectFailures = 0;
                        // With the failure count back at 0, this picks the fast period unless a
                        // reader thread is stuck.
                        UpdateReconnectInterval();

                        SetConnStatus(Brushes.Green, "设备已连接");
                        AppendFooter(_hasConnectedBefore ? "设备已重新连接" : "设备已连接");
                        _hasConnectedBefore = true;
                        PostUi(() => txtRpm.Text = "--");

                        // 连接后补发断连期间积压的上下电事件
                        int pendingCount = _pendingPowerEvents.Count;
                        for (int i = 0; i < pendingCount; i++)
                        {
                            if (!_pendingPowerEvents.TryDequeue(out byte evt)) break;
                            NotifyDevicePowerEvent(evt);
                        }
                        // Once the queue is drained, the de-duplication marker is reset so the
                        // next event of any code is accepted.
                        if (_pendingPowerEvents.IsEmpty) _lastQueuedEvt = 0xFF;
                    }
                    else
                    {
                        // 断开并撤回事件订阅，避免 HidComm 实例在多次重试中泄漏引用
                        hid.RpmReceived -= OnRpmReceived;
                        hid.VersionReceived -= OnVersionReceived;
                        hid.ConnectionLost -= OnHidConnectionLost;
                        try { hid.Disconnect(); } catch { }
                        // Counts a failure only if no other path connected meanwhile.
                        if (!_hidConnected)
                        {
                            _reconnectFailures++;
                            UpdateReconnectInterval();
                            SetConnStatus(Brushes.OrangeRed, "设备未连接");
                        }
                    }
                }
                catch (Exception)
                {
                    if (!_hidConnected)
                    {
                        _reconnectFailures++;
                        UpdateReconnectInterval();
                        SetConnStatus(Brushes.OrangeRed, "设备未连接");
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _connecting, 0);  // 必须在 finally 释放，否则断线后将不再重连
                }
            });
        }

        /// <summary>
        /// Clears the flag and the instance under _hidLock, so senders see a consistent
        /// disconnected state. Detaching the handlers first keeps late callbacks from the old
        /// instance from updating RPM or reporting another loss. Only OnClosed passes stopReconnect
        /// true; other callers leave the timer running so it reconnects.
        /// </summary>
        private void DisconnectHid(bool stopReconnect = false)
        {
            lock (_hidLock)
            {
                _hidConnected = false;
                if (_hid != null)
                {
                    _hid.RpmReceived -= OnRpmReceived;
                    _hid.VersionReceived -= OnVersionReceived;
                    _hid.ConnectionLost -= OnHidConnectionLost;
                    _hid.Disconnect();
                    _hid = null;
                }
            }
            SetConnStatus(Brushes.OrangeRed, "设备未连接");
            // Clears the RPM text so a stale speed is not shown while disconnected.
            PostUi(() => txtRpm.Text = "--");

            if (stopReconnect)
                _reconnectTimer.Stop();
        }

        // 在 UI 线程投递操作；窗口已关闭/销毁时静默丢弃，避免进程退出时 OperationAbortedException
        private void PostUi(Action action)
        {
            if (_closed) return;
            try
            {
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
                Dispatcher.BeginInvoke(action);
            }
            catch { }
        }

        private void SetConnStatus(Brush brush, string text)
        {
            PostUi(() =>
            {
                statusIndicator.Fill = brush;
                txtStatus.Text = text;
            });
        }

        /// <summary>
        /// Runs on HidComm's thread. _lastRpm is volatile so the next UI-side sample reads the new
        /// value.
        /// </summary>
        private void OnRpmReceived(int rpm)
        {
            _lastRpm = rpm;
            PostUi(() => txtRpm.Text = $"{rpm} RPM");
        }

        /// <summary>
        /// Plain field writes from the HID callback thread; they are read on the UI thread when the
        /// About dialog opens.
        /// </summary>
        private void OnVersionReceived(byte bootMajor, byte bootMinor, byte appMajor, byte appMinor)
        {
            _bootMajorVer = bootMajor;
            _bootMinorVer = bootMinor;
            _appMajorVer = appMajor;
            _appMinorVer = appMinor;
        }

        // HidComm 检测到设备失联后的主动断开入口
        private void OnHidConnectionLost()
        {
            PostUi(() =>
            {
                if (!_hidConnected) return;

                AppendFooter("检测到设备失联，已断开，正在重连…");
                DisconnectHid(stopReconnect: false);

                // 设备重插后往往会再来一次枚举变化；这里稍等一下再快速试探回连，
                // 失败则由基于设备通知与重连定时器的现有逻辑接管。
                _ = Task.Run(async () =>
                {
                    // Waits 800 ms before one quick retry; if that fails, the timer and device
                    // messages keep retrying.
                    await Task.Delay(800);
                    if (_closed || _hidConnected) return;
                    TryConnectHid();
                });
            });
        }

        // 线程安全下发 PWM（PollLoop 内调用）
        private bool SendPwm(int pwm)
        {
            HidComm? hid;
            lock (_hidLock)
            {
                if (!_hidConnected || _hid == null) return false;
                hid = _hid;
            }
            try
            {
                // 发送时不持有 HID 锁（上面 lock 块已退出）
                bool ok = hid.SendPwm(pwm);
                // A failed write outside a firmware upgrade tears the link down so the reconnect
                // paths can rebuild it.
                if (!ok)
                {
                    // 固件升级进行中写失败属正常，不断开
                    if (HidComm.UpgradePending) return false;
                    // 写入失败：补一行诊断并主动断开，等待自动重连
                    AppendFooter("设备通信异常，PWM 未下发，已断开等待自动重连");
                    DisconnectHid();
                }
                return ok;
            }
            catch (Exception)
            {
                // An exception is handled like a failed write, but with its own footer text.
                DisconnectHid();
                AppendFooter("设备写入失败，已断开");
                return false;
            }
        }

        // 1s 采样线程：读温度、计算并下发 PWM、更新界面与曲线
        private void PollLoop()
        {
            // ---- 传感器初始化：最多尝试 3 次，失败后间隔 10s 重试，可被退出打断 ----
            bool sensorsOk = false;
            // At most three Open attempts; a stop or close ends the loop early.
            for (int attempt = 1; attempt <= 3 && !_pollStop && !_closed; attempt++)
            {
                try
                {
                    _computer.Open();
                    sensorsOk = true;
                    // Reports recovery only on a retry; a first-time success stays silent.
                    if (attempt > 1 && !_closed) AppendFooter($"传感器已恢复（第 {attempt} 次初始化成功）");
                    break;
                }
                catch (Exception ex)
                {
                    if (_closed) return;                     // 窗口已销毁：静默退出，避免在已销毁窗口上排 UI 更新
                    AppendFooter($"传感器初始化失败（第 {attempt}/3 次）: {ex.Message}");
                    if (attempt == 3 || _pollStop) break;
                    // 等 10s 再试：必须可被退出打断，不能 Thread.Sleep(10s) 硬等
                    for (int w = 0; w < 20 && !_pollStop && !_closed; w++)
                        Thread.Sleep(500);
                    if (_pollStop || _closed) return;        // 退出触发的线程终止，静默返回不当故障上报
                    RebuildHardwareObjects();                // 上一次的 Open 已抛出，当前实例内部状态不可信
                }
            }

            // Reached after three failures or an early stop; only a real failure with the window
            // still open reports anything.
            if (!sensorsOk)
            {
                // 3 次都失败：停止采样线程，不再下发 PWM
                if (!_closed)
                {
                    AppendFooter("传感器不可用：已停止读取温度与下发 PWM，请检查 PawnIO 驱动后重启程序");
                    NotifySensorUnavailable();
                }
                return;
            }

            while (!_pollStop)
            {
                try
                {
                    // Only the CPU, GPU and CPU package readings are used here, and each may be
                    // null when the sensor gave no value.
                    var (cpu, gpu, _, cpuPkg, _, _) = _ctrl.ReadTemps();
                    // PWM depends only on CPU and GPU; the package reading is used only for
                    // display and the chart.
                    int pwm = _ctrl.ComputePwm(cpu, gpu);

                    // Checked here and again under the lock inside SendPwm. During a firmware
                    // upgrade, nothing is sent.
                    if (_hidConnected && !HidComm.UpgradePending) SendPwm(pwm);

                    // Background priority lets input and rendering go first. The lambda captures
                    // this tick's readings, so a delayed run still shows matching values.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
                    {
                        try
                        {
                            // 温度文字
                            txtCpuTemp.Text = cpu.HasValue ? $"{cpu.Value:F1}°C" : "--°C";
                            txtCpuPkgTemp.Text = cpuPkg.HasValue ? $"{cpuPkg.Value:F1}°C" : "--°C";
                            txtGpuTemp.Text = gpu.HasValue ? $"{gpu.Value:F1}°C" : "--°C";

                            // 写曲线缓冲（折线图数据）
                            if (_showCurve)
                            {
                                // A missing reading stores null, so the chart shows a gap, and
                                // resets the average so the next valid reading starts fresh.
                                // Example: 50, null, 70 plots 50, gap, 70 instead of blending
                                // toward 70.
                                double? seriesCpu = cpu.HasValue ? ApplyEma(ref _emaCpu, cpu.Value) : (_emaCpu = null);
                                double? seriesPkg = cpuPkg.HasValue ? ApplyEma(ref _emaCpuPkg, cpuPkg.Value) : (_emaCpuPkg = null);
                                double? seriesGpu = gpu.HasValue ? ApplyEma(ref _emaGpu, gpu.Value) : (_emaGpu = null);
                                // RPM always produces a point: _lastRpm keeps the last received
                                // speed and stays 0 before any packet.
                                double seriesRpm = ApplyEma(ref _emaRpm, _lastRpm);

                                // 窗口可见则刷入缓冲样本并写入曲线；否则缓冲样本，恢复可见时一次性刷入
                                if (IsVisible && WindowState != WindowState.Minimized)
                                {
                                    // Flushing before appending keeps the buffered ticks ahead of
                                    // the current one in time order.
                                    FlushHiddenSamples();

                                    _cpuTemps.Add(seriesCpu);
                                    _cpuPkgTemps.Add(seriesPkg);
                                    _gpuTemps.Add(seriesGpu);
                                    _rpmValues.Add(seriesRpm);
                                    TrimCurveBuffers();

                                    // 窗口移动/缩放后 150ms 内跳过 Y 轴刷新，避免画面闪动
                                    if ((DateTime.Now - _lastInteraction).TotalMilliseconds >= 150)
                                    {
                                        // Both CPU series share one axis, so the range spans both.
                                        // Example: values 45 to 60 give pad max(5, 2.25) = 5, lo =
                                        // floor(40/10)*10 = 40 and hi = ceil(65/10)*10 = 70.
                                        var (cpuMin, cpuMax) = ComputeRange(10, 5, 0, 100, _cpuTemps, _cpuPkgTemps);
                                        var (gpuMin, gpuMax) = ComputeRange(10, 5, 0, 100, _gpuTemps);
                                        // Example: RPM 1200 to 1500 gives pad max(200, 45) = 200,
                                        // lo = floor(1000/500)*500 = 1000 and hi =
                                        // ceil(1700/500)*500 = 2000.
                                        var (rpmMin, rpmMax) = ComputeRange(500, 200, 0, 3000, _rpmValues);
                                        SetYRange(_cpuYAxis, cpuMin, cpuMax);
                                        SetYRange(_gpuYAxis, gpuMin, gpuMax);
                                        SetYRange(_rpmYAxis, rpmMin, rpmMax);
                                    }
                                }
                                else
                                {
                                    BufferHiddenSample(seriesCpu, seriesPkg, seriesGpu, seriesRpm);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // 捕获界面更新异常，写入底部状态栏
                            AppendFooter($"温度读取异常: {ex.GetType().Name}: {ex.Message}");
                        }
                    });
                }
                catch (Exception ex) { AppendFooter($"温度读取异常: {ex.GetType().Name}: {ex.Message}"); }

                // 1s 节拍，但每 50ms 检查一次停止标记，以便快速退出
                for (int i = 0; i < 20; i++)
                {
                    if (_pollStop) break;
                    Thread.Sleep(50);
                }
            }
        }

        // 后台静默时缓存样本，满 MaxDataPoints 丢弃最旧，恢复显示时一次性刷入
        private void BufferHiddenSample(double? cpu, double? pkg, double? gpu, double rpm)
        {
            while (_hiddenSamples.Count >= MaxDataPoints) _hiddenSamples.Dequeue();
            _hiddenSamples.Enqueue((cpu, pkg, gpu, rpm));
        }

        // 恢复显示时把缓存样本刷进四个数据序列
        private void FlushHiddenSamples()
        {
            while (_hiddenSamples.Count > 0)
            {
                var (cpu, pkg, gpu, rpm) = _hiddenSamples.Dequeue();
                _cpuTemps.Add(cpu);
                _cpuPkgTemps.Add(pkg);
                _gpuTemps.Add(gpu);
                _rpmValues.Add(rpm);
            }
            TrimCurveBuffers();
        }

        // 四个数据序列统一裁剪到 MaxDataPoints，确保所有序列长度一致
        private void TrimCurveBuffers()
        {
            while (_cpuTemps.Count > MaxDataPoints)
            {
                _cpuTemps.RemoveAt(0);
                _cpuPkgTemps.RemoveAt(0);
                _gpuTemps.RemoveAt(0);
                _rpmValues.RemoveAt(0);
            }
        }

        // 重建一套全新的 Computer + ThermalController（Open 失败后旧实例状态不可信）；仅由采样线程调用
        private void RebuildHardwareObjects()
        {
            try { _computer.Close(); } catch { }
            _computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = false };
            _ctrl = new ThermalController(_computer, _params);
            App.WriteDiagnostic("[传感器] 已重建 LHM Computer / ThermalController，准备重试 Open");
        }

        // 传感器连续 3 次初始化失败：写诊断并弹出托盘提示
        private void NotifySensorUnavailable()
        {
            App.WriteDiagnostic("[传感器] 3 次初始化均失败，已停止控温（PWM 不再下发）");
            try
            {
                _notifyIcon?.ShowBalloonTip(
                    4000,
                    "GARTETRO F50 Pro温控调速软件",
                    "无法读取温度传感器，已停止控温。请检查 PawnIO 驱动后重启程序。",
                    ToolTipIcon.Warning);
            }
            catch { }
        }

        // 开机自启：用户勾选/取消后在后台写入设置，避免 UI 卡顿。
        private void ChkAutoStart_Checked(object sender, RoutedEventArgs e)
        {
            if (_autoStartInitializing) return;
            _autoStartUserToggled = true;
            _ = Task.Run(() => _autoStart.SetEnabled(true));
        }

        private void ChkAutoStart_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_autoStartInitializing) return;
            _autoStartUserToggled = true;
            _ = Task.Run(() => _autoStart.SetEnabled(false));
        }

        /// <summary>
        /// Both handlers save at once; the footer message appears only after startup.
        /// </summary>
        private void ChkSmartPower_Checked(object sender, RoutedEventArgs e) => ApplySmartPower(true);
        private void ChkSmartPower_Unchecked(object sender, RoutedEventArgs e) => ApplySmartPower(false);

        private void ChkDelayOff_Checked(object sender, RoutedEventArgs e) => ApplyDelayOff(true);
        private void ChkDelayOff_Unchecked(object sender, RoutedEventArgs e) => ApplyDelayOff(false);

        /// <summary>
        /// The sender picks the value: rbDelay10 gives 10, rbDelay30 gives 30, and any other sender
        /// gives 60. It does nothing during startup or when the value is unchanged.
        /// </summary>
        private void RbDelay_Checked(object sender, RoutedEventArgs e)
        {
            if (!_featureUiReady) return;
            int sec = sender == rbDelay10 ? 10 : sender == rbDelay30 ? 30 : 60;
            if (_features.DelayOffSec == sec) return;
            _features.DelayOffSec = sec;
            _features.Save();
            AppendFooter($"延迟关机时长：{sec} 秒");
        }

        /// <summary>
        /// Scaling is re-applied only when the settings dialog returns true.
        /// </summary>
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SettingsWindow { Owner = this };
            if (dlg.ShowDialog() != true) return;
            ApplyUiScale();
            AppendFooter("界面缩放：" + AppConfig.UiScaleDisplayName(AppConfig.UiScalePercent)
                + $"（{AppConfig.UiScalePercent}%）");
        }

        /// <summary>
        /// Scales the fixed panels and window size, and in curve mode rebuilds chart series and
        /// axes around the same collections, so plotted data survives. The new axes have no limits
        /// until the next tick sets them.
        /// </summary>
        private void ApplyUiScale()
        {
            double scale = AppConfig.UiScale;
            UiLayout.ApplyPanelScale(scale, topPanel, settingsPanel, footerPanel,
                cpuChartHeader, gpuChartHeader, rpmChartHeader);

            double windowHeight = _showCurve ? BaseCurveWindowHeight : BaseCompactWindowHeight;
            double windowMinHeight = _showCurve ? BaseCurveWindowMinHeight : BaseCompactWindowMinHeight;
            UiLayout.ApplyWindowSize(this,
                BaseWindowWidth, windowHeight, BaseWindowMinWidth, windowMinHeight);

            if (!_showCurve) return;

            // The CPU chart overlays the main temperature (filled) and the package temperature
            // (line only) on one axis; temperature charts use a step of at least 20 and RPM at
            // least 1000.
            ConfigureChart(cpuChart, 20, scale, out _cpuYAxis,
                (_cpuTemps, new SKColor(0xFF, 0x8C, 0x00), true),
                (_cpuPkgTemps, new SKColor(0xB3, 0x88, 0xFF), false));
            ConfigureChart(gpuChart, _gpuTemps, new SKColor(0x00, 0xBF, 0xFF), 20, scale, out _gpuYAxis);
            ConfigureChart(rpmChart, _rpmValues, new SKColor(0x7C, 0xFC, 0x00), 1000, scale, out _rpmYAxis);

            curveGrid.Margin = new Thickness(6 * scale, 5 * scale, 6 * scale, 3 * scale);
            curveGrid.RowDefinitions[1].Height = new GridLength(6 * scale);
            curveGrid.RowDefinitions[3].Height = new GridLength(6 * scale);
            var chartPadding = new Thickness(4 * scale);
            cpuChartPanel.Padding = chartPadding;
            gpuChartPanel.Padding = chartPadding;
            rpmChartPanel.Padding = chartPadding;
        }

        /// <summary>
        /// The dialog gets a callback instead of an instance, so each call returns the connection
        /// current at that moment, or null when disconnected.
        /// </summary>
        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AboutWindow { Owner = this };
            dlg.SetHidCommProvider(() =>
            {
                lock (_hidLock)
                {
                    return _hidConnected ? _hid : null;
                }
            });
            dlg.UpdateVersions(_bootMajorVer, _bootMinorVer, _appMajorVer, _appMinorVer);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Saves even during startup, which rewrites the value just loaded; only the footer message
        /// is suppressed.
        /// </summary>
        private void ApplySmartPower(bool on)
        {
            _features.SmartPower = on;
            _features.Save();
            // 初始化阶段只加载落盘配置，不输出提示
            if (!_featureUiReady) return;
            AppendFooter(on ? "智能启停已开启" : "智能启停已关闭");
        }

        private void ApplyDelayOff(bool on)
        {
            _features.DelayOff = on;
            _features.Save();
            if (!_featureUiReady) return;
            AppendFooter(on ? "延迟关机已开启" : "延迟关机已关闭");
        }

        /// <summary>
        /// Example: queue [2], then 3 arrives, so the queue becomes [3]; then 2 and 2 again leave
        /// [3, 2]. For other codes, the queue is capped at four by dropping the oldest, and
        /// de-duplication compares only with the last queued code.
        /// </summary>
        private void QueuePendingPowerEvent(byte evt)
        {
            // 唤醒(3)与关机/注销(1)清空之前积压的事件；其余事件去重并限制队列长度。
            if (evt == 0x03 || evt == 0x01)
            {
                ClearPendingPowerEvents();
                _pendingPowerEvents.Enqueue(evt);
                _lastQueuedEvt = evt;
                return;
            }
            if (_lastQueuedEvt == evt) return;    // 与上一条相同则不重复入队
            while (_pendingPowerEvents.Count >= 4 && _pendingPowerEvents.TryDequeue(out _)) { }
            _pendingPowerEvents.Enqueue(evt);
            _lastQueuedEvt = evt;
        }

        private void ClearPendingPowerEvents()
        {
            while (_pendingPowerEvents.TryDequeue(out _)) { }
            _lastQueuedEvt = 0xFF;
        }

        /// <summary>
        /// Codes used in this file: 1 for session end, 2 for suspend and 3 for resume. Without a
        /// connection the event is queued. Otherwise it is sent on a worker task, and a false
        /// result or exception queues it for replay after the next connect.
        /// </summary>
        private void NotifyDevicePowerEvent(byte evt)
        {
            HidComm? h;
            lock (_hidLock)
            {
                if (!_hidConnected || _hid == null)
                {
                    QueuePendingPowerEvent(evt);
                    return;
                }
                h = _hid;
            }
            _ = Task.Run(() =>
            {
                try
                {
                    if (!h.SendPowerEvent(evt))
                        QueuePendingPowerEvent(evt);
                }
                catch { QueuePendingPowerEvent(evt); }
            });
        }

        /// <summary>
        /// Only Resume and Suspend are forwarded; other power modes are ignored.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    NotifyDevicePowerEvent(0x03);
                    // After resume the tray host may have been replaced without a TaskbarCreated
                    // message, so the handle is checked on the UI thread.
                    try { Dispatcher.BeginInvoke(VerifyTrayHostAfterResume); } catch { }
                    break;
                case PowerModes.Suspend:
                    NotifyDevicePowerEvent(0x02);
                    break;
            }
        }

        // 初始化托盘图标和菜单
        private void InitializeTray()
        {
            _trayMenu = new ContextMenuStrip();
            _trayMenu.Items.Add("显示", null, (_, _) => ShowFromTray());

            // 关闭行为子菜单；勾选写入 UiSettings
            _closeMenu = new ToolStripMenuItem("关闭行为");
            AddCloseActionItem(UiSettings.CloseAction.Ask);
            AddCloseActionItem(UiSettings.CloseAction.Minimize);
            AddCloseActionItem(UiSettings.CloseAction.Exit);
            _trayMenu.Items.Add(_closeMenu);
            _trayMenu.Opening += (_, _) => RefreshCloseMenuChecks();

            _trayMenu.Items.Add("退出", null, (_, _) => ExitApp());

            // 提取 exe 关联图标，失败时退回系统默认图标并记录原因
            Icon icn;
            string iconKind;
            try
            {
                // Uses the icon associated with the running executable; a null result or exception
                // falls back to the system application icon, and the diagnostic records which
                // source was used.
                Icon? extracted = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
                if (extracted != null)
                {
                    icn = extracted;
                    iconKind = "exe 关联图标";
                }
                else
                {
                    icn = SystemIcons.Application;
                    iconKind = "系统默认(extract 返回 null)";
                }
            }
            catch (Exception ex)
            {
                icn = SystemIcons.Application;
                iconKind = $"系统默认(extract 异常: {ex.GetType().Name})";
            }

            // Starts hidden; StartTray makes it visible once the window handle exists.
            _notifyIcon = new NotifyIcon
            {
                Icon = icn,
                Visible = false,   // 由 StartTray 显示托盘图标
                Text = "GARTETRO F50 Pro温控调速软件",
                ContextMenuStrip = _trayMenu,
            };
            _notifyIcon.DoubleClick += (_, _) => ShowFromTray();

            App.WriteDiagnostic($"[托盘] 图标对象已创建，来源={iconKind}");
        }

        // 构造关闭行为菜单项：点击写入 OnClose 并落盘
        private void AddCloseActionItem(UiSettings.CloseAction action)
        {
            var item = new ToolStripMenuItem(UiSettings.DisplayName(action));
            item.Click += (_, _) =>
            {
                _uiSettings.OnClose = action;
                _uiSettings.Save();
                AppendFooter($"关闭行为已设为：{UiSettings.DisplayName(action)}");
            };
            _closeItems[action] = item;
            _closeMenu.DropDownItems.Add(item);
        }

        // 菜单弹出前刷新勾选态，反映当前 OnClose
        private void RefreshCloseMenuChecks()
        {
            try
            {
                foreach (var kvp in _closeItems)
                    kvp.Value.Checked = kvp.Key == _uiSettings.OnClose;
            }
            catch { }
        }

        // 进程启动早于 explorer 时托盘宿主会暂不存在：稍后按退避时间补发注册，缩短托盘空档
        private void ScheduleTrayRecovery()
        {
            _ = Task.Run(async () =>
            {
                int[] delays = { 1000, 2000, 4000, 8000 };
                foreach (int d in delays)
                {
                    await Task.Delay(d).ConfigureAwait(false);
                    if (_closed) return;
                    if (TrayShellReady())
                    {
                        Dispatcher.BeginInvoke(() => RebuildTrayIcon("Shell就绪补发"));
                        return;
                    }
                }
                if (_closed) return;
                // 退避耗尽仍无宿主（极端情况/自定义 shell）：最后一次重建并留证
                Dispatcher.BeginInvoke(() =>
                {
                    RebuildTrayIcon("Shell超时兜底");
                    App.WriteDiagnostic("[托盘] 等待约 15s 后 Shell_TrayWnd 仍不存在，已做最后一次兜底重建");
                });
            });
        }

        // 重新注册托盘图标，用户能继续从托盘找到程序
        private void RebuildTrayIcon(string reason)
        {
            if (_closed || _notifyIcon == null) return;
            try
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Visible = true;
                _trayRebuildCount++;
                _lastTrayHost = TrayHostHandle();
                App.WriteDiagnostic($"[托盘] 已重建({reason})，累计 {_trayRebuildCount} 次");
            }
            catch (Exception ex)
            {
                App.WriteDiagnostic($"[托盘] 重建失败({reason}): {ex.GetType().Name}: {ex.Message}");
            }
        }

        // 唤醒恢复后确认托盘句柄是否变化，防止 TaskbarCreated 被漏收
        private void VerifyTrayHostAfterResume()
        {
            try
            {
                IntPtr now = TrayHostHandle();
                if (now == IntPtr.Zero) return;        // Shell_TrayWnd 短暂未找到（Explorer 正重启）
                if (now == _lastTrayHost) return;      // 句柄未变，无需重建
                RebuildTrayIcon("唤醒后 Shell 变更");
            }
            catch { }
        }

        // 隐藏主窗口并投递一次托盘提示；OnClose=Minimize 时的最小化入口
        private void HideToTray()
        {
            try
            {
                ShowInTaskbar = false;         // 任务栏项一并隐藏
                Visibility = Visibility.Hidden;
                if (_notifyIcon != null && !_notifyIcon.Visible && !_closed)
                {
                    _notifyIcon.Visible = true;
                }
                App.WriteDiagnostic("[关闭] 按用户选择最小化到托盘（窗口隐藏，进程与温控继续）");
            }
            catch (Exception ex)
            {
                App.WriteDiagnostic($"[关闭] 收进托盘失败，退回最小化到任务栏: {ex.GetType().Name}: {ex.Message}");
                try { WindowState = WindowState.Minimized; } catch { }
            }

            if (!_trayBalloonShown)
            {
                try
                {
                    _notifyIcon?.ShowBalloonTip(
                        2000,
                        "GARTETRO F50 Pro温控调速软件",
                        "已最小化到托盘，双击托盘图标可重新打开主界面。",
                        ToolTipIcon.Info);
                    _trayBalloonShown = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// A window that was never shown, as after StartHiddenToTray, is shown first so it loads;
        /// then it is made visible, put on the taskbar, restored and activated.
        /// </summary>
        public void ShowFromTray()
        {
            if (!IsLoaded) Show();
            Visibility = Visibility.Visible;
            ShowInTaskbar = true;
            WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// _forceClose is set before Shutdown so the Closing handler lets the window close without
        /// the prompt; disposing the icon first removes it from the tray at once.
        /// </summary>
        private void ExitApp()
        {
            _forceClose = true;
            _notifyIcon?.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The time stamp is taken when the UI thread runs the update, and each message replaces
        /// the previous one.
        /// </summary>
        private void AppendFooter(string msg)
        {
            PostUi(() =>
            {
                var ts = DateTime.Now.ToString("HH:mm:ss");
                txtFooter.Text = $"[{ts}] {msg}";
            });
        }

        // 配置单系列折线图（默认启用面积渐变）
        private static void ConfigureChart(CartesianChart chart, ObservableCollection<double?> values, SKColor lineColor, double minStep, double uiScale, out Axis yAxis)
        {
            ConfigureChart(chart, minStep, uiScale, out yAxis, (values, lineColor, true));
        }

        // 多系列版本（如 CPU 温度折线叠加 Package）：所有系列共享同一对 X/Y 轴；每项为数据、线色、是否面积渐变
        private static void ConfigureChart(CartesianChart chart, double minStep, double uiScale, out Axis yAxis, params (ObservableCollection<double?> values, SKColor lineColor, bool gradient)[] series)
        {
            float s = (float)uiScale;   // 尺寸类参数随界面缩放
            var protoSeries = new List<ISeries>(series.Length);

            foreach (var (values, lineColor, gradient) in series)
            {
                var ls = new LineSeries<double?>
                {
                    Values = values,
                    Stroke = new SolidColorPaint(lineColor) { StrokeThickness = 2f * s },
                    GeometrySize = 0,
                    LineSmoothness = 0.85,
                    IsHoverable = true,
                };
                if (gradient)
                {
                    // Vertical fade under the line, from 0x66 alpha at the top to fully
                    // transparent at the bottom, in the line's own color.
                    ls.Fill = new LinearGradientPaint(
                        new SKColor(lineColor.Red, lineColor.Green, lineColor.Blue, 0x66),
                        new SKColor(lineColor.Red, lineColor.Green, lineColor.Blue, 0x00),
                        new SKPoint(0, 0),
                        new SKPoint(0, 1));
                }
                protoSeries.Add(ls);
            }

            chart.Series = protoSeries;

            // Fixing X at 0..MaxDataPoints-1 stops the chart from rescaling while the buffer
            // fills; with fewer points the line covers only the left part.
            chart.XAxes = new[]
            {
                new Axis
                {
                    // X 轴不显示，固定可见范围为缓存点数
                    IsVisible = false,
                    MinLimit = 0,
                    MaxLimit = MaxDataPoints - 1,
                }
            };

            var sep = new SolidColorPaint(new SKColor(0x9A, 0x9A, 0x9A, 0x64))
            {
                StrokeThickness = 1f * s,
                PathEffect = new DashEffect(new float[] { 2f * s, 4f * s })
            };

            // Only the Y axis is returned to the caller, because only its limits change per tick.
            yAxis = new Axis
            {
                IsVisible = true,
                MinStep = minStep,
                Labeler = v => $" {v:F0} ",
                LabelsPaint = new SolidColorPaint(new SKColor(0xE6, 0xE6, 0xE6)),
                SeparatorsPaint = sep,
                TextSize = 10f * s,
            };

            chart.YAxes = new[] { yAxis };
            chart.DrawMargin = new Margin(44f * s, 10f * s, 0f, 10f * s);
            // Animations are off so each one-second update redraws immediately instead of easing
            // between values.
            chart.AnimationsSpeed = TimeSpan.Zero;
            chart.EasingFunction = null;
            chart.TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Top;
            chart.TooltipTextSize = 10f * s;
            chart.TooltipBackgroundPaint = new SolidColorPaint(new SKColor(0x2D, 0x2D, 0x30, 0xE6));
            chart.TooltipTextPaint = new SolidColorPaint(new SKColor(0xE6, 0xE6, 0xE6));
        }

        // 只改 Min/Max 以触发重绘，无需重建 series
        private static void SetYRange(Axis? axis, double min, double max)
        {
            if (axis == null || max <= min) return;
            if (axis.MinLimit == min && axis.MaxLimit == max) return;
            axis.MinLimit = min;
            axis.MaxLimit = max;
        }

        // 取各序列 min/max，上下留边距（至少 minPad，或跨度的 15%）后按 step 向下/上取整
        private static (double Min, double Max) ComputeRange(int step, double minPad, double defMin, double defMax,
            params IReadOnlyList<double?>[] series)
        {
            double min = double.MaxValue, max = double.MinValue;
            bool any = false;
            foreach (var seq in series)
            {
                if (seq == null) continue;
                foreach (var v in seq)
                {
                    if (!v.HasValue) continue;
                    any = true;
                    if (v.Value < min) min = v.Value;
                    if (v.Value > max) max = v.Value;
                }
            }
            if (!any) return (defMin, defMax);

            double pad = Math.Max(minPad, (max - min) * 0.15);
            double lo = Math.Floor((min - pad) / step) * step;
            double hi = Math.Ceiling((max + pad) / step) * step;
            if (lo < 0) lo = 0;
            if (hi < 0) hi = 0;
            return (lo, hi);
        }

        // EMA：out = α * raw + (1 - α) * ema
        private static double ApplyEma(ref double? ema, double raw)
        {
            ema = ema is { } e ? CurveEmaAlpha * raw + (1.0 - CurveEmaAlpha) * e : raw;
            return ema!.Value;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

        /// <summary>
        /// Sequential layout so Marshal copies the fields in the native header order expected by
        /// RegisterDeviceNotification.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastDeviceinterface
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;   // 按 SDK 声明，此处不访问，用 short 占位
        }
    }
}
