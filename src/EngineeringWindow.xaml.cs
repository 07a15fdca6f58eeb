/*
 * Runs a fan-control engineering window. A background thread opens the LibreHardwareMonitor
 * Computer, making up to three attempts and rebuilding it between failures. About once a second it
 * reads temperatures through ThermalController, takes the PWM from the manual text box or from the
 * controller, and sends it over HID unless HidComm.UpgradePending is set. Each reading is posted
 * to the UI thread, which adds it to five parallel rolling histories, trims them to MaxDataPoints
 * under the _coreSnapshots lock, and redraws the text, the ring colours and four OxyPlot charts.
 * The HID connection is shared between threads through _hid, _hidConnected and _hidLock. The
 * _closed flag, set first in OnClosed, turns every later background-to-UI hop into a no-op.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Wpf;

namespace PwmTempMonitor_USB
{
    public partial class EngineeringWindow : Window
    {
        /// <summary>
        /// Passed to the HidComm constructor on connect and shown in the status text as four hex
        /// digits each.
        /// </summary>
        const ushort Vid = 0x4348;
        const ushort Pid = 0xF500;
        const string? SerialNumber = null;
        // 在界面控制显示温度、PWM 圆环及最终温度图表
        const bool ShowCpuChart = true;
        const bool ShowGpuChart = true;
        const bool ShowPwmChart = true;
        const bool ShowPwmPanel = true;
        const bool ShowFinalChart = true;
        const bool ShowFinalPanel = true;
        /// <summary>
        /// PWM thresholds for the PWM ring border: up to 140 is green, 141 to 500 is amber, and
        /// above 500 is red. For example, 300 gives amber.
        /// </summary>
        const int PwmLow = 140;
        const int PwmMid = 500;

        /// <summary>
        /// One shared instance: each filter combo handler mutates it and pushes it with
        /// UpdateParameters, and RebuildHardwareObjects passes the same object to the new
        /// controller, so settings survive a rebuild.
        /// </summary>
        private readonly PwmParameters _params = PwmParameters.EngineeringDefaults();
        /// <summary>
        /// Not readonly because RebuildHardwareObjects replaces it after a failed Open; only CPU
        /// and GPU sensors are enabled.
        /// </summary>
        private Computer _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMotherboardEnabled = false,
        };
        /// <summary>
        /// Replaced together with _computer so the controller always reads from the current
        /// Computer instance.
        /// </summary>
        private ThermalController _ctrl;
        private Thread? _pollThread;
        /// <summary>
        /// Volatile because OnClosed writes it on the UI thread while PollLoop reads it on the
        /// sensor thread.
        /// </summary>
        private volatile bool _pollStop;
        private HidComm? _hid;
        /// <summary>
        /// Guards the pairing of _hid and _hidConnected; SendPwm copies the reference under the
        /// lock and writes outside it, so a slow HID write never holds the lock.
        /// </summary>
        private readonly object _hidLock = new object();
        /// <summary>
        /// Volatile because click handlers and dispatcher callbacks read it without taking _hidLock
        /// as a quick pre-check.
        /// </summary>
        private volatile bool _hidConnected;
        // 窗口已关闭：置 true 后工程窗口的传感器/HID 线程不再操作任何 WPF 对象。
        // 切换模式时工程窗口被提前/强制关闭，此标志保证后台线程永不触碰已销毁的窗口。
        private volatile bool _closed;

        // Chart data
        private const int MaxDataPoints = 120; // 2 minutes at 1s interval
        private const int UpdateIntervalMs = 1000;
        private readonly PlotModel _cpuPlotModel;
        private readonly PlotModel _gpuPlotModel;
        private readonly PlotModel _pwmPlotModel;
        private readonly PlotModel _finalPlotModel;
        private readonly LineSeries _cpuAvgSeries;
        private readonly LineSeries _gpuSeries;
        private readonly LineSeries _pwmSeries;
        private readonly LineSeries _finalRawSeries;
        private readonly LineSeries _finalSeries;
        /// <summary>
        /// Stamped on every move or resize; UpdateUi skips repaints for 150 ms afterwards. The
        /// MinValue start means the first refresh is never suppressed.
        /// </summary>
        private DateTime _lastInteraction = DateTime.MinValue;

        // Per-core CPU temperature history (one LineSeries per core)
        private readonly List<float?[]> _coreSnapshots = new List<float?[]>(MaxDataPoints);
        /// <summary>
        /// Replaced wholesale with the names from each sample; its count decides how many per-core
        /// series EnsureCoreSeries creates.
        /// </summary>
        private readonly List<string> _coreNames = new List<string>();
        /// <summary>
        /// Index in this list equals the core index in each snapshot array; series are only ever
        /// appended, never removed.
        /// </summary>
        private readonly List<LineSeries> _cpuCoreSeries = new List<LineSeries>();
        /// <summary>
        /// Parallel to _coreSnapshots: the same index is the same sample, and all five lists are
        /// appended and trimmed together under the _coreSnapshots lock, so its Count stands for all
        /// of them.
        /// </summary>
        private readonly List<float?> _gpuTemps = new List<float?>(MaxDataPoints);
        private readonly List<float?> _rawTemps = new List<float?>(MaxDataPoints);
        private readonly List<float?> _finalTemps = new List<float?>(MaxDataPoints);
        /// <summary>
        /// Held as float? even though PWM is an int, so UpdateSeries and AutoRangeYAxis can serve
        /// it like the temperature lists.
        /// </summary>
        private readonly List<float?> _pwmValues = new List<float?>(MaxDataPoints);

        // Base window size (96 DPI)
        private const double BaseWindowWidth  = 828;
        /// <summary>
        /// Base sizes handed to UiLayout.ApplyWindowSize together with this window.
        /// </summary>
        private const double BaseWindowHeight = 780;
        private const double BaseWindowMinWidth  = 665;
        private const double BaseWindowMinHeight = 598;

        /// <summary>
        /// InitializeComponent must run first so the named controls exist. Plot models and series
        /// are all built before PopulateFilterCombos, ApplyUiScale and the poll thread, because
        /// those touch them.
        /// </summary>
        public EngineeringWindow()
        {
            InitializeComponent();
            // The controller shares the same Computer and PwmParameters instances that the window
            // later mutates or replaces.
            _ctrl = new ThermalController(_computer, _params);

            // Create all plots once and reuse them across refreshes.
            _cpuPlotModel = CreatePlotModel(OxyColor.FromRgb(255, 140, 0), "{Y:F1}°C", addDefaultSeries: false);
            // The GPU and PWM charts get a ready-made single series, while the CPU chart gets none
            // because its per-core series depend on how many cores the first sample reports.
            _gpuPlotModel = CreatePlotModel(OxyColor.FromRgb(0, 191, 255), "{Y:F1}°C", addDefaultSeries: true);
            _pwmPlotModel = CreatePlotModel(OxyColor.FromRgb(74, 222, 128), "{Y:F0}", addDefaultSeries: true);

            // Per-core series will be added on first data refresh (count varies by CPU).
            // Add an "平均" centre line so the per-core average stays visible.
            _cpuAvgSeries = new LineSeries
            {
                Title = "平均",
                Color = OxyColor.FromRgb(255, 255, 255),
                StrokeThickness = 2.5,
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                CanTrackerInterpolatePoints = false,
                TrackerFormatString = "{Y:F1}°C",
                TrackerKey = "temp",
            };
            // Added before any core series; EnsureCoreSeries always inserts in front of the last
            // entry, so the average stays last in the collection and is rendered over the core
            // lines.
            _cpuPlotModel.Series.Add(_cpuAvgSeries);
            // CreatePlotModel turns the legend off; EnsureCoreSeries switches it on once at least
            // one core series exists.
            _cpuPlotModel.Legends.Add(new Legend
            {
                LegendPosition = LegendPosition.TopCenter,
                LegendOrientation = LegendOrientation.Horizontal,
                LegendFontSize = 9,
                LegendSymbolLength = 10,
                LegendMargin = 4,
            });

            // Series[0] is the default series CreatePlotModel added because addDefaultSeries was
            // true; both casts rely on that.
            _gpuSeries = (LineSeries)_gpuPlotModel.Series[0];
            _pwmSeries = (LineSeries)_pwmPlotModel.Series[0];

            cpuPlotView.Model = _cpuPlotModel;
            gpuPlotView.Model = _gpuPlotModel;
            pwmPlotView.Model = _pwmPlotModel;

            // 两条最终温度序列：灰色原始值 + 粉色可控值
            _finalPlotModel = CreatePlotModel(OxyColor.FromRgb(232, 121, 249), "{Y:F1}°C");

            // Thin grey line fed from _rawTemps; the thicker series below is fed from _finalTemps,
            // which holds the controller's final value or, in manual mode, the raw value.
            _finalRawSeries = new LineSeries
            {
                Color = OxyColor.FromRgb(136, 136, 136),
                StrokeThickness = 1.0,
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                CanTrackerInterpolatePoints = false,
                TrackerFormatString = "{Y:F1}°C",
                TrackerKey = "temp",
            };
            _finalSeries = new LineSeries
            {
                Color = OxyColor.FromRgb(232, 121, 249),
                StrokeThickness = 2.0,
                LineStyle = LineStyle.Solid,
                MarkerType = MarkerType.None,
                CanTrackerInterpolatePoints = false,
                TrackerFormatString = "{Y:F1}°C",
                TrackerKey = "temp",
            };
                
            // Raw is added before final, so the final line is rendered on top of the raw one.
            _finalPlotModel.Series.Add(_finalRawSeries);
            _finalPlotModel.Series.Add(_finalSeries);
            
            finalPlotView.Model = _finalPlotModel;

            // Each view gets its own controller instance, built by CreateHoverController with
            // hover-only bindings.
            cpuPlotView.Controller = CreateHoverController();
            gpuPlotView.Controller = CreateHoverController();
            pwmPlotView.Controller = CreateHoverController();
            finalPlotView.Controller = CreateHoverController();

            // Fills the five combo boxes and preselects the entries matching _params.
            PopulateFilterCombos();

            // 按布尔常量取可见性（集中开关）
            cpuPlotView.Visibility    = ShowCpuChart  ? Visibility.Visible : Visibility.Collapsed;
            // All ten visibilities come from the compile-time constants above.
            gpuPlotView.Visibility    = ShowGpuChart  ? Visibility.Visible : Visibility.Collapsed;
            pwmPlotView.Visibility    = ShowPwmChart  ? Visibility.Visible : Visibility.Collapsed;
            finalPlotView.Visibility  = ShowFinalChart? Visibility.Visible : Visibility.Collapsed;
            cpuChartPanel.Visibility  = ShowCpuChart  ? Visibility.Visible : Visibility.Collapsed;
            gpuChartPanel.Visibility  = ShowGpuChart  ? Visibility.Visible : Visibility.Collapsed;
            pwmChartPanel.Visibility  = ShowPwmChart  ? Visibility.Visible : Visibility.Collapsed;
            finalChartPanel.Visibility= ShowFinalChart? Visibility.Visible : Visibility.Collapsed;
            pwmPanel.Visibility       = ShowPwmPanel  ? Visibility.Visible : Visibility.Collapsed;
            finalTempPanel.Visibility = ShowFinalPanel? Visibility.Visible : Visibility.Collapsed;

            // 恢复原先所有 grid 行的默认高度（4 个图表 + 间隔行）
            graphsGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            // Rows 0, 2, 4 and 6 hold the four charts and share height equally; rows 1, 3 and 5
            // are 6-pixel gaps that ApplyUiScale rescales right after.
            graphsGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            graphsGrid.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
            graphsGrid.RowDefinitions[6].Height = new GridLength(1, GridUnitType.Star);
            graphsGrid.RowDefinitions[1].Height = new GridLength(6);
            graphsGrid.RowDefinitions[3].Height = new GridLength(6);
            graphsGrid.RowDefinitions[5].Height = new GridLength(6);

            // Applied before the poll thread starts, so scaling is in place before the first data
            // repaint.
            ApplyUiScale();
            // A background thread does not keep the process alive; it is started last so every
            // plot object exists before its first BeginInvoke reaches the UI.
            _pollThread = new Thread(PollLoop) { IsBackground = true, Name = "SensorPoll" };
            _pollThread.Start();

            // Suppress temperature repaints while the window is being moved or resized.
            LocationChanged += (_, _) => _lastInteraction = DateTime.Now;
            SizeChanged += (_, _) => _lastInteraction = DateTime.Now;
        }

        /// <summary>
        /// Order matters here. _closed is set first so queued callbacks bail out, then the poll
        /// loop is told to stop and given up to 2 s to exit. The Computer is closed only if that
        /// join succeeded, so a thread still inside ReadTemps is not left holding a closed
        /// Computer.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _closed = true;  // 最先置位：后续任何 BeginInvoke/Dispatcher 回调都会直接跳过
            _pollStop = true;
            bool pollStopped = true;
            try
            {
                // Join returns false on timeout; a null thread counts as stopped.
                pollStopped = _pollThread?.Join(2000) ?? true;
            }
            catch { }
            // HID is released even when the join timed out; the UI repaint inside DisconnectHid is
            // skipped because _closed is already true.
            DisconnectHid();
            if (pollStopped)
            {
                try { _computer.Close(); } catch { }
            }
            base.OnClosed(e);
        }

        // 安全的 UI 访问：窗口已关闭/关闭中时返回 default，绝不抛异常、不阻塞。
        private T? UiRead<T>(Func<T> read)
        {
            if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return default;

            try { return Dispatcher.Invoke(read); }
            catch { return default; }
        }

        // 向 UI 线程派发写操作（不捕获返回值、不阻塞），窗口已关闭则跳过。
        private void PostUi(Action action)
        {
            if (_closed)
                return;

            try
            {
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    return;

                // The returned DispatcherOperation is discarded; callers never wait for the UI
                // update.
                _ = Dispatcher.BeginInvoke(action);
            }
            catch { }
        }

        // ===== HID connect / disconnect =====

        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // The same button toggles: while connected, a click disconnects instead.
            if (_hidConnected)
            {
                DisconnectHid();
                return;
            }

            // 上位机正在升级时禁止连接，避免与 OTA 抢占同一 HID 独占句柄
            if (HidComm.UpgradePending)
            {
                AppendFooter("固件升级正在进行中，请等待升级完成后再连接设备。");
                return;
            }

            try
            {
                // A new HidComm is made for every attempt. If Connect fails, its LastError is
                // shown when set, otherwise a generic no-device message.
                var hid = new HidComm(Vid, Pid);
                if (!hid.Connect())
                {
                    AppendFooter(hid.LastError
                        ?? "错误：未检测到匹配的 HID 设备，请检查 USB 连接");
                    return;
                }

                // Handlers are hooked before _hidConnected becomes true, so the poll loop cannot
                // send before RPM and loss events are wired.
                _hid = hid;
                _hid.RpmReceived += OnRpmReceived;
                _hid.ConnectionLost += OnHidConnectionLost;
                _hidConnected = true;

                // Runs on the UI thread as a click handler, so controls are set directly instead
                // of through PostUi.
                btnConnect.Content = "断开";
                btnConnect.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(200, 50, 50));
                statusIndicator.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 200, 80));
                txtStatus.Text = $"已连接 HID (VID=0x{Vid:X4} PID=0x{Pid:X4})";

                AppendFooter("HID 设备已连接");
            }
            catch (Exception ex)
            {
                AppendFooter($"HID 连接失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Callable from any thread, and repeated calls do no harm: a second call finds _hid null
        /// and only repaints the button. Events are unhooked before Disconnect, so no RPM or loss
        /// callback arrives from a handle being torn down.
        /// </summary>
        private void DisconnectHid()
        {
            lock (_hidLock)
            {
                _hidConnected = false;
                if (_hid != null)
                {
                    _hid.RpmReceived    -= OnRpmReceived;
                    _hid.ConnectionLost -= OnHidConnectionLost;
                    try { _hid.Disconnect(); } catch { }
                    _hid = null;
                }
            }

            // 更新 UI（dispatcher 派发，非阻塞）
            PostUi(() =>
            {
                btnConnect.Content = "连接设备";
                btnConnect.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 120, 212));
                statusIndicator.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(102, 102, 102));
                txtStatus.Text = "未连接";
            });
        }

        // ===== Send PWM over HID =====

        private bool SendPwm(int pwm)
        {
            // The reference is copied under the lock and the write happens outside it, so
            // DisconnectHid on another thread can null _hid without this call crashing on a null
            // field.
            HidComm? hid;
            lock (_hidLock)
            {
                if (!_hidConnected || _hid == null) return false;
                hid = _hid;
            }
            try
            {
                // A false return without an upgrade pending is treated like a lost device: the
                // connection is dropped and the user must reconnect by hand.
                if (!hid.SendPwm(pwm))
                {
                    // 升级开始会关闭句柄导致写入失败——这是预期结果，交给调用方处理跳过。
                    // 不要在这里断开或弹“失败”，否则会把升级中的传输误判为写入异常。
                    if (HidComm.UpgradePending)
                    {
                        return false;
                    }
                    // May run on the poll thread or a Task.Run worker; DisconnectHid locks and
                    // dispatches its UI work, so this is allowed off the UI thread.
                    DisconnectHid();
                    AppendFooter("HID 写入失败，已断开（可点击“连接设备”重连）");
                    return false;
                }
                return true;
            }
            catch
            {
                // Send failed - connection lost
                DisconnectHid();
                AppendFooter("HID 写入失败，已断开");
                return false;
            }
        }

        // ===== RPM from device =====

        private void OnRpmReceived(int rpm)
        {
            // A zero or negative RPM shows "---"; for example 0 shows "---" and 1200 shows "1200".
            PostUi(() =>
            {
                txtRpm.Text = rpm > 0 ? $"{rpm}" : "---";
            });
        }

        /// <summary>
        /// 设备失联（拔出）后的 UI 收尾：断开连接并提示。
        /// </summary>
        private void OnHidConnectionLost()
        {
            // The work is deferred to the UI thread, and _hidConnected is re-checked there because
            // a manual disconnect may have run in between.
            PostUi(() =>
            {
                if (!_hidConnected) return; // 可能已被用户手动断开
                DisconnectHid();
                AppendFooter("检测到设备失联，已自动断开");
            });
        }

        // ===== Manual mode controls =====

        private void BtnManualSend_Click(object sender, RoutedEventArgs e)
        {
            // Quick pre-check without the lock; SendPwm repeats the check under _hidLock before
            // writing.
            if (!_hidConnected || _hid == null)
            {
                AppendFooter("请先连接设备");
                return;
            }

            // TryParse fails on an empty box or a number too large for int; PreviewTextInput
            // already blocks non-digits, so negatives cannot be typed.
            if (!int.TryParse(txtPwmValue.Text, out int pwm))
            {
                AppendFooter("PWM 值无效，请输入 0~1000 的整数");
                return;
            }

            // Clamped to the 0 to 1000 range; for example 1500 is sent as 1000, shown as 100.0%.
            pwm = pwm < 0 ? 0 : pwm > 1000 ? 1000 : pwm;

            // Send in background to avoid blocking the UI thread.
            _ = Task.Run(() =>
            {
                // SendPwm reports its own failures, so only success is reported here.
                if (SendPwm(pwm))
                    AppendFooter($"已手动发送 PWM={pwm} ({pwm / 10.0:F1}%)");
            });
        }

        private void ChkManual_Checked(object sender, RoutedEventArgs e)
        {
            // Only a notice: PollLoop reads chkManual on every cycle, so the mode switch itself
            // takes effect on the next poll.
            AppendFooter("已切换到手动控制：每 1 秒自动发送文本框内的 PWM 值");
        }

        private void ChkManual_Unchecked(object sender, RoutedEventArgs e)
        {
            AppendFooter("已切换到温度自动控制");
        }

        private void PwmValue_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Allow only digits
            foreach (char c in e.Text)
            {
                // Rejects the whole composition if any character is not a digit.
                if (!char.IsDigit(c))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        // ===== Filter Settings =====

        private void PopulateFilterCombos()
        {
            // Clamp: 1.0 ~ 9.9, step 0.1
            cmbClamp.Items.Clear();
            // The 0.0001 allowance keeps float drift from dropping 9.9, giving 90 items. Each
            // value is rounded to one decimal for display and matched to ClampLimit within 1e-6;
            // if nothing matches, no item is selected.
            for (double v = 1.0; v <= 9.9 + 0.0001; v += 0.1)
            {
                var item = new ComboBoxItem { Content = Math.Round(v, 1).ToString("F1") };
                cmbClamp.Items.Add(item);
                if (Math.Abs(Math.Round(v, 1) - _params.ClampLimit) < 1e-6)
                    cmbClamp.SelectedItem = item;
            }

            // WindowSize: 6 ~ 24
            cmbWindow.Items.Clear();
            // 19 whole-number sizes; the entry equal to WindowSize is preselected.
            for (int v = 6; v <= 24; v++)
            {
                var item = new ComboBoxItem { Content = v.ToString() };
                cmbWindow.Items.Add(item);
                if (v == _params.WindowSize)
                    cmbWindow.SelectedItem = item;
            }

            // EWMA Alpha: 0.01 ~ 0.80, step 0.01
            cmbAlpha.Items.Clear();
            // Same drift allowance as the clamp loop, giving 80 items from 0.01 to 0.80.
            for (double v = 0.01; v <= 0.80 + 0.0001; v += 0.01)
            {
                var item = new ComboBoxItem { Content = Math.Round(v, 2).ToString("F2") };
                cmbAlpha.Items.Add(item);
                if (Math.Abs(Math.Round(v, 2) - _params.Alpha) < 1e-6)
                    cmbAlpha.SelectedItem = item;
            }

            // SlewUp: 1 ~ 100
            cmbSlewUp.Items.Clear();
            // 100 items for SlewUp and, below, another 100 for SlewDown, each preselected by exact
            // equality.
            for (int v = 1; v <= 100; v++)
            {
                var item = new ComboBoxItem { Content = v.ToString() };
                cmbSlewUp.Items.Add(item);
                if (v == _params.SlewUp)
                    cmbSlewUp.SelectedItem = item;
            }

            // SlewDown: 1 ~ 100
            cmbSlewDown.Items.Clear();
            for (int v = 1; v <= 100; v++)
            {
                var item = new ComboBoxItem { Content = v.ToString() };
                cmbSlewDown.Items.Add(item);
                if (v == _params.SlewDown)
                    cmbSlewDown.SelectedItem = item;
            }
        }

        private void CmbClamp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The text was written with the current culture's number format, and float.TryParse
            // reads it back with the same culture, so the round trip matches.
            if (!(cmbClamp.SelectedItem is ComboBoxItem item)) return;
            if (!float.TryParse(item.Content.ToString(), out float val)) return;
            // Mutates the shared _params and then hands it to the controller; the same pattern
            // repeats in the four handlers below.
            _params.ClampLimit = val;
            _ctrl.UpdateParameters(_params);
            AppendFooter($"限幅已设为 {val:F1}°C");
        }

        private void CmbWindow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(cmbWindow.SelectedItem is ComboBoxItem item)) return;
            if (!int.TryParse(item.Content.ToString(), out int val)) return;
            _params.WindowSize = val;
            _ctrl.UpdateParameters(_params);
            AppendFooter($"去极值窗口已设为 {val}");
        }

        private void CmbAlpha_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(cmbAlpha.SelectedItem is ComboBoxItem item)) return;
            if (!float.TryParse(item.Content.ToString(), out float val)) return;
            _params.Alpha = val;
            _ctrl.UpdateParameters(_params);
            AppendFooter($"EWMA α 已设为 {val:F2}");
        }

        private void CmbSlewUp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(cmbSlewUp.SelectedItem is ComboBoxItem item)) return;
            if (!int.TryParse(item.Content.ToString(), out int val)) return;
            _params.SlewUp = val;
            _ctrl.UpdateParameters(_params);
            AppendFooter($"PWM 增速已设为 {val}");
        }

        private void CmbSlewDown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(cmbSlewDown.SelectedItem is ComboBoxItem item)) return;
            if (!int.TryParse(item.Content.ToString(), out int val)) return;
            _params.SlewDown = val;
            _ctrl.UpdateParameters(_params);
            AppendFooter($"PWM 降速已设为 {val}");
        }

        /// <summary>
        /// 传感器初始化失败后重建 LHM Computer 与 ThermalController，以便重试 Open。
        /// </summary>
        private void RebuildHardwareObjects()
        {
            // Runs only on the poll thread between failed Open attempts; the old Computer is
            // closed first and any error from that is ignored.
            try { _computer.Close(); } catch { }
            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMotherboardEnabled = false,
            };
            // The new controller gets the same _params, so filter settings chosen in the UI carry
            // over.
            _ctrl = new ThermalController(_computer, _params);
            App.WriteDiagnostic("[传感器] 已重建 LHM Computer / ThermalController（工程窗口），准备重试 Open");
        }

        // ===== Poll Loop (background thread) =====

        private void PollLoop()
        {
            // Up to three Open attempts. Between failures the loop waits about 10 s (20 × 500 ms,
            // re-checking the stop flags) and rebuilds the hardware objects. For example, attempt
            // 1 fails and reports "1/3", then attempt 2 succeeds and reports recovery on attempt
            // 2.
            bool hardwareReady = false;
            for (int attempt = 1; attempt <= 3 && !_pollStop && !_closed; attempt++)
            {
                try
                {
                    _computer.Open();
                    hardwareReady = true;
                    if (attempt > 1 && !_closed)
                        AppendFooter($"传感器已恢复（第 {attempt} 次初始化成功）");
                    break;
                }
                catch (Exception ex)
                {
                    // A closed window returns at once, without posting any footer.
                    if (_closed)
                        return;
                    AppendFooter($"传感器初始化失败（第 {attempt}/3 次）: {ex.Message}");
                    // After the third failure the loop exits with hardwareReady false, which leads
                    // to the else branch below that stops temperature control.
                    if (attempt >= 3 || _pollStop)
                        break;
                    // 等待设备/驱动就绪后重试，避免单次异常直接导致本次会话永久失效
                    for (int i = 0; i < 20 && !_pollStop && !_closed; i++)
                        Thread.Sleep(500);
                    if (_pollStop || _closed)
                        return;
                    RebuildHardwareObjects();
                }
            }

            if (hardwareReady)
            {
                while (!_pollStop)
                {
                    try
                    {
                        // The fourth tuple element is not used here; the core temperatures and
                        // names feed the per-core chart.
                        var (cpuTemp, gpuTemp, rawTemp, _, cpuCoreTemps, cpuCoreNames) = _ctrl.ReadTemps();

                        // Read manual mode state on UI thread
                        bool manual = UiRead(() => chkManual.IsChecked == true);
                        int pwm;

                        if (manual)
                        {
                            // Both ?? "" guards turn a null result from UiRead into an empty
                            // string, which TryParse rejects, giving PWM 0.
                            if (!int.TryParse(UiRead(() => txtPwmValue.Text ?? "") ?? "", out pwm))
                            {
                                pwm = 0;
                            }
                            pwm = pwm < 0 ? 0 : pwm > 1000 ? 1000 : pwm;
                        }
                        else
                        {
                            // ComputePwm runs only in automatic mode; _ctrl.LastFinalTemp is read
                            // later on the UI thread for the final-temperature display.
                            pwm = _ctrl.ComputePwm(cpuTemp, gpuTemp);
                        }

                        // 升级进行中：跳过常规 PWM 写入，避免抢占独占 HID 通道导致升级失败
                        if (!HidComm.UpgradePending)
                        {
                            // The result is ignored because SendPwm handles its own failures by
                            // disconnecting and reporting.
                            SendPwm(pwm);
                        }

                        // Dispatch UI updates non-blocking so the UI never holds up the background thread.
                        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                        {
                            try
                            {
                                lock (_coreSnapshots)
                                {
                                    _coreNames.Clear();
                                    _coreNames.AddRange(cpuCoreNames);
                                }
                                // In manual mode the controller has not run this cycle, so the raw
                                // temperature stands in as the final value on screen.
                                float? final = manual ? rawTemp : _ctrl.LastFinalTemp;
                                // Snapshot per-core values
                                var snapshot = new float?[cpuCoreTemps.Count];
                                for (int i = 0; i < cpuCoreTemps.Count; i++)
                                    snapshot[i] = cpuCoreTemps[i];
                                lock (_coreSnapshots)
                                {
                                    _coreSnapshots.Add(snapshot);
                                    _gpuTemps.Add(gpuTemp);
                                    _rawTemps.Add(rawTemp);
                                    _finalTemps.Add(final);
                                    _pwmValues.Add(pwm);
                                    // Once a 121st sample arrives, index 0 is removed from all
                                    // five lists together, keeping them aligned and at most
                                    // MaxDataPoints long.
                                    while (_coreSnapshots.Count > MaxDataPoints)
                                    {
                                        _coreSnapshots.RemoveAt(0);
                                        _gpuTemps.RemoveAt(0);
                                        _rawTemps.RemoveAt(0);
                                        _finalTemps.RemoveAt(0);
                                        _pwmValues.RemoveAt(0);
                                    }
                                }

                                UpdateUi(cpuTemp, gpuTemp, final, pwm);
                            }
                            catch (Exception uiEx)
                            {
                                AppendFooter($"温度读取异常: {uiEx.GetType().Name}: {uiEx.Message}");
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        // Any failure while reading or sending is reported, and the loop keeps
                        // going on the next cycle.
                        AppendFooter($"温度读取异常: {ex.GetType().Name}: {ex.Message}");
                    }

                    // Waits about 1 s in 50 ms steps, so a stop request is seen quickly and
                    // OnClosed's 2 s Join can normally succeed.
                    for (int i = 0; i < 20 && !_pollStop; i++) Thread.Sleep(50);
                }
            }
            else
            {
                if (!_closed)
                    AppendFooter("传感器不可用：已停止读取温度与下发 PWM（界面可能仍显示已连接，但不再控温）");
                App.WriteDiagnostic("[传感器] 3 次初始化均失败，工程窗口已停止控温");
            }
        }

        // ========== UI Update ==========

        private void UpdateUi(float? cpuTemp, float? gpuTemp, float? finalTemp, int pwm)
        {
            // Temperatures
            txtCpuTemp.Text = cpuTemp.HasValue ? $"CPU(Avg): {cpuTemp.Value:F1}°C" : "CPU: --°C";
            txtGpuTemp.Text = gpuTemp.HasValue ? $"GPU: {gpuTemp.Value:F1}°C" : "GPU: --°C";
            txtFinalTemp.Text = finalTemp.HasValue ? $"{finalTemp.Value:F1}°C" : "--.-°C";

            // Temperature circle color based on final temp
            if (finalTemp.HasValue)
            {
                // Ring colour bands: 60 or below is green, 85 or above is red, anything between is
                // amber. For example, 72.3 gives (204,153,0). A null final temperature leaves the
                // previous colour in place.
                double t = finalTemp.Value;
                byte r = (byte)(t <= 60  ? 74  : t >= 85  ? 232 : 204);
                byte g = (byte)(t <= 60  ? 222 : t >= 85  ? 68  : 153);
                byte b = (byte)(t <= 60  ? 128 : t >= 85  ? 73  : 0);
                finalTempPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(r, g, b));
            }

            // PWM
            txtPwmFan.Text = pwm.ToString();

            // Uses the PwmLow and PwmMid thresholds; for example 140 is green, 141 is amber and
            // 501 is red.
            if (pwm <= PwmLow)
                pwmPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(44, 140, 44));
            else if (pwm <= PwmMid)
                pwmPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(204, 153, 0));
            else
                pwmPanel.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(204, 68, 68));

            // Update charts (skip when hidden for performance)
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                // Every series is rebuilt in full from the histories on each tick, while holding
                // the same lock that guards appending and trimming.
                lock (_coreSnapshots)
                {
                    UpdateCpuCoreSeries();
                    UpdateSeries(_gpuSeries,     _gpuTemps);
                    UpdateSeries(_pwmSeries,     _pwmValues);
                    UpdateSeries(_finalRawSeries, _rawTemps);
                    UpdateSeries(_finalSeries,    _finalTemps);
                }

                // Y ranges are recomputed after the points are refreshed; see AutoRangeYAxis for
                // the padding and rounding rule.
                AutoRangeCpuYAxis(_cpuPlotModel);
                AutoRangeYAxis(_gpuPlotModel,   _gpuTemps);
                AutoRangeYAxis(_pwmPlotModel,   _pwmValues);
                AutoRangeFinalYAxis(_finalPlotModel, _rawTemps, _finalTemps);

                int count;
                lock (_coreSnapshots) { count = _coreSnapshots.Count; }

                // Every series plots its sample index as X, so after trimming the oldest sample is
                // always at X=0. With 120 samples the axes span 0 to 119. With fewer than 2
                // samples, the earlier range stays (initially 0 to 1).
                if (count >= 2)
                {
                    double lastX = count - 1;
                    ((LinearAxis)_cpuPlotModel.Axes[0]).Minimum = 0;
                    ((LinearAxis)_cpuPlotModel.Axes[0]).Maximum = lastX;
                    ((LinearAxis)_gpuPlotModel.Axes[0]).Minimum = 0;
                    ((LinearAxis)_gpuPlotModel.Axes[0]).Maximum = lastX;
                    ((LinearAxis)_pwmPlotModel.Axes[0]).Minimum = 0;
                    ((LinearAxis)_pwmPlotModel.Axes[0]).Maximum = lastX;
                    ((LinearAxis)_finalPlotModel.Axes[0]).Minimum = 0;
                    ((LinearAxis)_finalPlotModel.Axes[0]).Maximum = lastX;
                }

                // Within 150 ms of a move or resize the data is still updated but not repainted;
                // the next tick repaints it.
                if ((DateTime.Now - _lastInteraction).TotalMilliseconds >= 150)
                {
                    cpuChartTitle.Text = _coreNames.Count > 0
                        ? $"CPU 各核心温度 ({_coreNames.Count} 核)"
                        : "CPU 各核心温度";

                    _cpuPlotModel.InvalidatePlot(updateData: false);
                    _gpuPlotModel.InvalidatePlot(updateData: false);
                    _pwmPlotModel.InvalidatePlot(updateData: false);
                    _finalPlotModel.InvalidatePlot(updateData: false);
                }
            }
        }

        // ===== OxyPlot Helpers =====

        private static PlotModel CreatePlotModel(OxyColor lineColor,
                                                 string trackerFormat = "{Y:F1}°C",
                                                 bool addDefaultSeries = true)
        {
            // Axis order is fixed: index 0 is the bottom X axis and index 1 is the left value
            // axis, and the auto-range helpers and UpdateUi cast by these indices.
            var model = new PlotModel
            {
                PlotAreaBackground = OxyColor.FromRgb(30, 30, 30),
                Background = OxyColors.Transparent,
                TextColor = OxyColor.FromRgb(180, 180, 180),
                TitleColor = OxyColors.Transparent,
                TitleFont = "Segoe UI",
                TitleFontSize = 0,
                Padding = new OxyThickness(0),
                PlotMargins = new OxyThickness(46, 6, 6, 14),
                IsLegendVisible = false,
            };

            // Bottom axis (labels hidden)
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                TicklineColor = OxyColor.FromRgb(60, 60, 60),
                TextColor = OxyColors.Transparent,
                AxislineColor = OxyColor.FromRgb(60, 60, 60),
                AxislineStyle = LineStyle.Solid,
                AxislineThickness = 1,
                Minimum = 0,
                Maximum = 1,
                IsAxisVisible = true,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // Left axis (value)
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = OxyColor.FromRgb(50, 50, 50),
                MinorGridlineStyle = LineStyle.None,
                TicklineColor = OxyColor.FromRgb(80, 80, 80),
                TextColor = OxyColor.FromRgb(150, 150, 150),
                AxislineColor = OxyColor.FromRgb(60, 60, 60),
                AxislineStyle = LineStyle.Solid,
                AxislineThickness = 1,
                MajorStep = 10,
                MinorStep = 5,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            // When true, Series[0] is this single line, which the constructor casts and keeps.
            if (addDefaultSeries)
            {
                var series = new LineSeries
                {
                    Color = lineColor,
                    StrokeThickness = 2,
                    LineStyle = LineStyle.Solid,
                    MarkerType = MarkerType.None,
                    CanTrackerInterpolatePoints = false,
                    TrackerFormatString = trackerFormat,
                    TrackerKey = "temp",
                };
                model.Series.Add(series);
            }
            return model;
        }

        /// <summary>
        /// X is the list index. A null entry adds no point, so the line joins its neighbours and
        /// the later points keep their original X.
        /// </summary>
        private static void UpdateSeries(LineSeries series, IReadOnlyList<float?> values)
        {
            series.Points.Clear();
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i].HasValue)
                    series.Points.Add(new DataPoint(i, values[i]!.Value));
            }
        }

        /// <summary>
        /// NaN, infinity and null are skipped; with no valid data the axis falls back to 0 to 100.
        /// Otherwise the range is padded by the larger of 5 or 15% of the spread, then widened out
        /// to multiples of 10. Example: 40 to 60 gives span 5, so the axis runs 30 to 70. A flat 50
        /// first becomes 45 to 55, which gives 40 to 60.
        /// </summary>
        private static void AutoRangeYAxis(PlotModel model, IReadOnlyList<float?> values)
        {
            var axis = (LinearAxis)model.Axes[1];
            float min = float.MaxValue, max = float.MinValue;
            bool hasData = false;

            foreach (var v in values)
            {
                if (v.HasValue && !float.IsNaN(v.Value) && !float.IsInfinity(v.Value))
                {
                    hasData = true;
                    if (v.Value < min) min = v.Value;
                    if (v.Value > max) max = v.Value;
                }
            }

            if (!hasData)
            {
                axis.Minimum = 0;
                axis.Maximum = 100;
                return;
            }

            if (max <= min)
            {
                min -= 5;
                max += 5;
            }

            double span = Math.Max(5, (max - min) * 0.15);
            axis.Minimum = Math.Floor((min - span) / 10.0) * 10.0;
            axis.Maximum = Math.Ceiling((max + span) / 10.0) * 10.0;
        }

        // ===== Per-core CPU chart helpers =====

        /// <summary>Create a per-core LineSeries for every core that does not have one yet.</summary>
        private void EnsureCoreSeries(IReadOnlyList<string> names)
        {
            for (int i = 0; i < names.Count; i++)
            {
                if (i < _cpuCoreSeries.Count) continue; // already exists
                var s = new LineSeries
                {
                    Title = names[i],
                    Color = CoreColor(i),
                    StrokeThickness = 1.5 * AppConfig.UiScale,
                    LineStyle = LineStyle.Solid,
                    MarkerType = MarkerType.None,
                    CanTrackerInterpolatePoints = false,
                    TrackerFormatString = "{Y:F1}°C",
                    TrackerKey = "temp",
                };
                // Inserted just before the last series, which is the average line, so the average
                // stays last.
                _cpuPlotModel.Series.Insert(_cpuPlotModel.Series.Count - 1, s);
                _cpuCoreSeries.Add(s);
            }
            _cpuPlotModel.IsLegendVisible = _cpuCoreSeries.Count > 0;
        }

        /// <summary>Feed snapshots into per-core series.</summary>
        private void UpdateCpuCoreSeries()
        {
            // Called under the _coreSnapshots lock from UpdateUi, and reads the histories
            // directly.
            EnsureCoreSeries(_coreNames);
            for (int ci = 0; ci < _cpuCoreSeries.Count; ci++)
            {
                var s = _cpuCoreSeries[ci];
                s.Points.Clear();
                for (int pi = 0; pi < _coreSnapshots.Count; pi++)
                {
                    var snap = _coreSnapshots[pi];
                    // The length check covers older snapshots that were taken when fewer cores
                    // were reported.
                    if (ci < snap.Length && snap[ci].HasValue)
                        s.Points.Add(new DataPoint(pi, snap[ci]!.Value));
                }
            }
            // Average line
            _cpuAvgSeries.Points.Clear();
            // The average uses only the cores with a value in each sample. For example, 50, 60 and
            // null give 55, and a sample with no values adds no point.
            for (int pi = 0; pi < _coreSnapshots.Count; pi++)
            {
                var snap = _coreSnapshots[pi];
                float sum = 0; int cnt = 0;
                for (int i = 0; i < snap.Length; i++)
                    if (snap[i].HasValue) { sum += snap[i]!.Value; cnt++; }
                if (cnt > 0)
                    _cpuAvgSeries.Points.Add(new DataPoint(pi, sum / cnt));
            }
        }

        /// <summary>Generate a hue-spread colour for core index i.</summary>
        private static OxyColor CoreColor(int i)
        {
            // Golden-angle hue spread, high saturation
            double hue = (i * 137.508) % 360.0;
            return OxyColor.FromHsv(hue, 0.65, 1.0);
        }

        /// <summary>Extends the CPU Y-axis across all core values.</summary>
        private void AutoRangeCpuYAxis(PlotModel model)
        {
            // Same padding and rounding rule as AutoRangeYAxis, applied to every core value in
            // every snapshot; the average line always lies inside that range.
            var axis = (LinearAxis)model.Axes[1];
            float min = float.MaxValue, max = float.MinValue;
            bool hasData = false;
            foreach (var snap in _coreSnapshots)
            {
                foreach (var tv in snap)
                {
                    if (tv.HasValue && !float.IsNaN(tv.Value) && !float.IsInfinity(tv.Value))
                    {
                        hasData = true;
                        if (tv.Value < min) min = tv.Value;
                        if (tv.Value > max) max = tv.Value;
                    }
                }
            }
            if (!hasData) { axis.Minimum = 0; axis.Maximum = 100; return; }
            if (max <= min) { min -= 5; max += 5; }
            double span = Math.Max(5, (max - min) * 0.15);
            axis.Minimum = Math.Floor((min - span) / 10.0) * 10.0;
            axis.Maximum = Math.Ceiling((max + span) / 10.0) * 10.0;
        }

        /// <summary>Extends the final-temp Y-axis across both raw & final series.</summary>
        private static void AutoRangeFinalYAxis(PlotModel model, IReadOnlyList<float?> raw, IReadOnlyList<float?> final)
        {
            // Uses the combined extremes of the raw and final lists, so neither line is clipped.
            var axis = (LinearAxis)model.Axes[1];
            float min = float.MaxValue, max = float.MinValue;
            bool hasData = false;
            foreach (var v in raw)
                if (v.HasValue && !float.IsNaN(v.Value) && !float.IsInfinity(v.Value))
                    { hasData = true; if (v.Value < min) min = v.Value; if (v.Value > max) max = v.Value; }
            foreach (var v in final)
                if (v.HasValue && !float.IsNaN(v.Value) && !float.IsInfinity(v.Value))
                    { hasData = true; if (v.Value < min) min = v.Value; if (v.Value > max) max = v.Value; }
            if (!hasData) { axis.Minimum = 0; axis.Maximum = 100; return; }
            if (max <= min) { min -= 5; max += 5; }
            double span = Math.Max(5, (max - min) * 0.15);
            axis.Minimum = Math.Floor((min - span) / 10.0) * 10.0;
            axis.Maximum = Math.Ceiling((max + span) / 10.0) * 10.0;
        }
        private static PlotController CreateHoverController()
        {
            // UnbindAll removes the default pan, zoom and keyboard bindings, so only hover and
            // left-click tracking remain.
            var controller = new PlotController();
            controller.UnbindAll();
            controller.BindMouseEnter(PlotCommands.HoverSnapTrack);
            controller.BindMouseDown(OxyMouseButton.Left, PlotCommands.HoverSnapTrack);
            return controller;
        }

        // ========== Footer ==========

        private void AppendFooter(string msg)
        {
            // 窗口已关闭则直接跳过（避免把已关闭窗口当 UI 目标）
            if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;

            // 传感器/硬件线程：用 BeginInvoke 派发（fire-and-forget，绝不阻塞后台线程），
            // 并吞掉派发期间的异常（窗口此刻销毁属预期竞态，不是真实错误）。
            try
            {
                // The timestamp is taken when the UI thread runs the delegate, not when
                // AppendFooter was called.
                Dispatcher.BeginInvoke(new Action(() =>
                    txtFooter.Text = $"[{DateTime.Now:HH:mm:ss}] {msg}"));
            }
            catch { }
        }

        // ========== Settings ==========

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal; scaling is applied again only when it closes with a true
            // result.
            var dlg = new SettingsWindow { Owner = this };
            if (dlg.ShowDialog() != true)
                return;

            // 工程窗口常驻，运行时立即应用缩放配置
            ApplyUiScale();
            AppendFooter($"界面缩放：{AppConfig.UiScaleDisplayName(AppConfig.UiScalePercent)}（{AppConfig.UiScalePercent}%）");
        }

        /// <summary>按能力表缩放工程窗口：面板、窗口大小与图表。</summary>
        private void ApplyUiScale()
        {
            // Applied at construction and after Settings is confirmed, it rescales every
            // size-bearing element by s. For example, s = 1.25 gives 7.5-pixel gap rows and a
            // 57.5-pixel left plot margin.
            double s = AppConfig.UiScale;
            UiLayout.ApplyPanelScale(s,
                toolbarPanel, statusPanel,
                cpuChartHeader, gpuChartHeader, pwmChartHeader, finalChartHeader);
            UiLayout.ApplyWindowSize(this,
                BaseWindowWidth, BaseWindowHeight,
                BaseWindowMinWidth, BaseWindowMinHeight);

            graphsGrid.Margin = new Thickness(6 * s);
            graphsGrid.RowDefinitions[1].Height = new GridLength(6 * s);
            graphsGrid.RowDefinitions[3].Height = new GridLength(6 * s);
            graphsGrid.RowDefinitions[5].Height = new GridLength(6 * s);

            ScaleChartPanel(cpuChartPanel, s);
            ScaleChartPanel(gpuChartPanel, s);
            ScaleChartPanel(pwmChartPanel, s);
            ScaleChartPanel(finalChartPanel, s);

            Thickness plotMargin = new Thickness(0, 3 * s, 0, 0);
            cpuPlotView.Margin = plotMargin;
            gpuPlotView.Margin = plotMargin;
            pwmPlotView.Margin = plotMargin;
            finalPlotView.Margin = plotMargin;

            ApplyPlotScale(_cpuPlotModel, s);
            ApplyPlotScale(_gpuPlotModel, s);
            ApplyPlotScale(_pwmPlotModel, s);
            ApplyPlotScale(_finalPlotModel, s);

            _cpuAvgSeries.StrokeThickness = 2.5 * s;
            _gpuSeries.StrokeThickness = 2 * s;
            _pwmSeries.StrokeThickness = 2 * s;
            _finalRawSeries.StrokeThickness = 1.0 * s;
            _finalSeries.StrokeThickness = 2 * s;
            // Core series created before a scale change are updated here; new ones read
            // AppConfig.UiScale when EnsureCoreSeries builds them.
            foreach (var series in _cpuCoreSeries)
                series.StrokeThickness = 1.5 * s;
        }

        private static void ScaleChartPanel(Border panel, double scale)
        {
            panel.Padding = new Thickness(5 * scale);
            panel.CornerRadius = new CornerRadius(5 * scale);
        }

        private static void ApplyPlotScale(PlotModel model, double scale)
        {
            model.DefaultFontSize = 12 * scale;
            // At scale 1 these equal the margins set in CreatePlotModel.
            model.PlotMargins = new OxyThickness(46 * scale, 6 * scale, 6 * scale, 14 * scale);
            foreach (var axis in model.Axes)
            {
                axis.AxislineThickness = scale;
                axis.AxisTitleDistance = 4 * scale;
            }
            foreach (var legend in model.Legends)
            {
                legend.LegendFontSize = 9 * scale;
                legend.LegendSymbolLength = 10 * scale;
                legend.LegendMargin = 4 * scale;
            }
            // Forces a redraw so the new fonts and margins take effect even if no data tick
            // follows.
            model.InvalidatePlot(updateData: true);
        }
        /// <summary>
        /// After a file is picked, the button is disabled and progress shown. UpgradePending is
        /// raised so the poll loop stops sending PWM, and the blocking upgrade runs on a worker
        /// thread through either the connected device or the bootloader path. HID is then
        /// disconnected, and the pending flag and button are restored in finally.
        /// </summary>
        private async void BtnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择固件文件",
                Filter = "固件二进制 (*.bin)|*.bin|所有文件 (*.*)|*.*",
                CheckFileExists = true,
            };
            if (dlg.ShowDialog() != true) return;

            btnUpgrade.IsEnabled = false;
            pbUpgrade.Visibility = Visibility.Visible;
            pbUpgrade.Value = 0;
            txtUpgradeLog.Visibility = Visibility.Visible;
            txtUpgradeLog.Text = "准备升级…";

            HidComm? hid;
            // Snapshots the connection under the lock; null means not connected and selects the
            // bootloader path below.
            lock (_hidLock) { hid = _hidConnected ? _hid : null; }
            try
            {
                // Set before any background work, so the poll loop skips PWM writes for the whole
                // upgrade.
                HidComm.BeginUpgrade();
                // 在后台线程执行整个升级（阻塞式文件IO + HID操作），避免卡死UI

                // 支持两种进入路径：
                // 1. APP 模式：设备已连接，hid != null
                // 2. Bootloader 模式：设备已处于烧录状态（如上次升级中断）
                bool ok = await Task.Run(() =>
                    {

                        // With no connection and no bootloader found, there is nothing to upgrade,
                        // so the task reports an error and returns false.
                        if (hid == null && !HidComm.IsBootloaderPresent())
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                                txtUpgradeLog.Text = "错误：未检测到设备。\n请先点击“连接设备”；若设备处于烧录模式(上次升级中断)，可直接重试升级。"));
                            return false;
                        }

                        if (hid != null)
                        {
                            // APP 模式：正常连接状态，由上位机发起升级
                            return hid.UpgradeFirmware(dlg.FileName,
                                msg => { HidComm.UpgradeFileLog(msg); Dispatcher.BeginInvoke(new Action(() => txtUpgradeLog.Text = msg)); },
                                new Progress<int>(p => Dispatcher.BeginInvoke(new Action(() => pbUpgrade.Value = p))));
                        }
                        else
                        {
                            return HidComm.UpgradeFromBootloader(dlg.FileName,
                                msg => { HidComm.UpgradeFileLog(msg); Dispatcher.BeginInvoke(new Action(() => txtUpgradeLog.Text = msg)); },
                                new Progress<int>(p => Dispatcher.BeginInvoke(new Action(() => pbUpgrade.Value = p))));
                        }
                    });

                // Appends the outcome to the last progress message rather than replacing it.
                Dispatcher.BeginInvoke(new Action(() =>
                    txtUpgradeLog.Text += ok ? "\n完成：设备已重启回正常模式。" : "\n升级失败，请重试。"));

                // The connection is dropped whether or not the upgrade succeeded; the user
                // reconnects afterwards with the Connect button.
                if (!_closed)
                    DisconnectHid();
            }
            catch (Exception ex)
            {
                HidComm.EndUpgradePending();
                Dispatcher.BeginInvoke(new Action(() =>
                    txtUpgradeLog.Text = "升级异常：" + ex.Message));
            }
            finally
            {
                // Runs on every exit path, so the poll loop resumes PWM writes after the upgrade.
                HidComm.EndUpgradePending();
                // Re-enables the button through the dispatcher whether the upgrade succeeded,
                // failed or threw.
                Dispatcher.BeginInvoke(new Action(() => btnUpgrade.IsEnabled = true));
            }
        }
    }
}
