/*
 * Sets up diagnostics, single-instance control and the startup flow, then shows a main window. A
 * static constructor resolves dependency assemblies from embedded manifest resources; the instance
 * constructor migrates legacy config and hooks unhandled-exception logging. OnStartup handles the
 * --check-pawnio self-test and takes a global named mutex. A later instance signals a named
 * activation event, which a background thread in the first instance waits on to bring its window
 * forward. It then checks the driver, loads feature flags and opens the user or engineering window
 * per AppConfig. WriteDiagnostic serializes all log writes to diag.log through one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace PwmTempMonitor_USB
{
    public partial class App : Application
    {
        // 累计的 UI 未处理异常计数，便于判断进程状态是否已污染
        private static int _dispatcherErrorCount;

        // 单实例保护：防止重复启动导致设备端口被两个进程争抢
        private const string InstanceMutexName = "PwmTempMonitor-USB.SingleInstance";
        /// <summary>
        /// Named auto-reset event that a second instance sets to ask the first one to show its
        /// window.
        /// </summary>
        private const string ActivateEventName = "PwmTempMonitor-USB.ActivateFirst";
        /// <summary>
        /// Created and owned in OnStartup, held for the process lifetime, released and disposed in
        /// OnExit.
        /// </summary>
        private static Mutex? _instanceMutex;
        private static EventWaitHandle? _activateEvent;
        /// <summary>
        /// Read by ShowExistingMainWindow when an activation signal arrives; null until OnStartup
        /// creates a window.
        /// </summary>
        private static Window? _mainWindow;

        /// <summary>
        /// True when launched with --minimized or /minimized (case-insensitive); set once in
        /// OnStartup.
        /// </summary>
        public static bool StartMinimized { get; private set; }

        // 诊断日志(diag.log) 所在目录
        private static readonly string DiagDir = AppPaths.DataDir;

        /// <summary>
        /// Serializes WriteDiagnostic calls from the UI thread, the activation thread and the
        /// exception handlers.
        /// </summary>
        private static readonly object DiagLock = new object();

        // 依赖程序集以嵌入资源方式随 exe 分发，解析失败时从清单资源加载
        static App()
        {
            // This handler runs only when normal probing fails. It maps the request's simple name
            // to a manifest resource named exactly that name plus .dll, so a request whose simple
            // name is X looks up X.dll.
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                if (args.Name == null) return null;
                string resourceName = new AssemblyName(args.Name).Name + ".dll";
                using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // Returning null tells the runtime this handler cannot supply the assembly.
                    if (stream == null) return null;
                    using (var buffer = new MemoryStream())
                    {
                        // The resource is copied into a byte array and the assembly is loaded from
                        // those bytes.
                        stream.CopyTo(buffer);
                        return Assembly.Load(buffer.ToArray());
                    }
                }
            };
        }

        // 构造函数：配置迁移 + 未处理异常记录
        public App()
        {
            // 先完成旧配置目录的迁移
            string? migrationSummary = AppPaths.MigrateLegacy();

            WriteDiagnostic("进程启动 (App 构造)");
            if (migrationSummary != null)
                WriteDiagnostic($"[配置] 已从旧目录迁移到 {AppPaths.DataDir}: {migrationSummary}");

            // 未处理异常：记入诊断日志并提示
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // ExceptionObject need not be an Exception; only Exception instances are logged
                // and shown, and a failure to show the box is swallowed so the handler does not
                // throw.
                if (e.ExceptionObject is Exception ex)
                {
                    WriteDiagnostic($"[UnhandledException] {ex}");
                    try
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "程序启动前发生严重错误：\n" + ex,
                            "致命错误", System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                    }
                    catch { /* 提示框也无法显示时忽略 */ }
                }
            };

            // UI 线程未处理异常：记录后吞掉，保持进程与后台线程继续运行
            DispatcherUnhandledException += (_, e) =>
            {
                // Interlocked keeps the count correct across threads. The warning fires once, when
                // the count equals exactly 5, and not on later errors.
                int count = Interlocked.Increment(ref _dispatcherErrorCount);
                WriteDiagnostic($"[DispatcherUnhandledException#{count}] {e.Exception}");

                // 累计 5 次 UI 异常提示进程状态可能已污染
                const int DispatcherCriticalThreshold = 5;
                if (count == DispatcherCriticalThreshold)
                    WriteDiagnostic($"[Dispatcher] 累计 {DispatcherCriticalThreshold} 次 UI 异常，界面可能已处于不一致状态，建议重启程序");

                // Marking the exception handled keeps the process running instead of letting it
                // terminate.
                e.Handled = true;
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            WriteDiagnostic($"OnStartup enter. args=[{string.Join(" ", e.Args)}]");
            // 模块自检：--check-pawnio 只检测 PawnIO 并以 MessageBox 告知结论后退出，不启动完整 UI
            if (e.Args.Any(a => a.Equals("--check-pawnio", StringComparison.OrdinalIgnoreCase)))
            {
                // Self-test path: logs and shows the result, then shuts down before the mutex, the
                // event or any window is created.
                try
                {
                    bool ok = PawnIoHelper.IsInstalled();
                    string diag = PawnIoHelper.GetDiagnostic();
                    string msg = $"PawnIO 已安装: {ok}\n\n诊断明细: {diag}";
                    WriteDiagnostic($"check-pawnio result={ok}");
                    System.Windows.MessageBox.Show(msg, "PawnIO 自检",
                        MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    WriteDiagnostic($"check-pawnio error: {ex}");
                    System.Windows.MessageBox.Show($"自检出错: {ex}", "PawnIO 自检",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Shutdown();
                return;
            }
            // --minimized：登录时由启动项静默拉起，直接进托盘不闪主界面
            StartMinimized = e.Args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)
                                          || a.Equals("/minimized", StringComparison.OrdinalIgnoreCase));
            // 单实例：非首个实例通知已有实例显示主界面后退出
            bool createdNew;
            // initiallyOwned true makes the creator own the mutex, and createdNew is true only for
            // the process that created it. The Global\ prefix places the name in the global kernel
            // namespace, so instances in other sessions see the same object.
            try
            {
                // 单实例 Mutex ACL 放宽至 WorldSid:FULL，不同用户/权限的实例也能打开
                var mutexSec = new System.Security.AccessControl.MutexSecurity();
                mutexSec.AddAccessRule(WorldFullControlRule());
                _instanceMutex = new Mutex(true, GlobalName(InstanceMutexName), out createdNew, mutexSec);
            }
            catch (Exception ex)
            {
                // If creating with a security descriptor throws, it retries with default security
                // under the same name.
                WriteDiagnostic("单实例 Mutex 带 ACL 创建失败，回退默认: " + ex.Message);
                _instanceMutex = new Mutex(true, GlobalName(InstanceMutexName), out createdNew);
            }
            // A later instance opens the event with only Modify rights, which is enough to Set it,
            // then exits. If the event can't be opened, the failure is logged and the instance
            // still shuts down.
            if (!createdNew)
            {
                WriteDiagnostic("检测到已有实例运行，通知其显示主界面后退出");
                try
                {
                    using var evt = EventWaitHandle.OpenExisting(GlobalName(ActivateEventName),
                        System.Security.AccessControl.EventWaitHandleRights.Modify);
                    evt.Set();
                }
                catch (Exception ex) { WriteDiagnostic("通知已有实例失败: " + ex.Message); }
                Shutdown();
                return;
            }

            // 首个实例：创建激活事件(ACL 放宽至 WorldSid)，并由后台线程监听，收到后显示主界面
            try
            {
                var evtSec = new System.Security.AccessControl.EventWaitHandleSecurity();
                evtSec.AddAccessRule(WorldFullControlEventRule());
                // Auto-reset means each Set wakes the waiting thread once and the event then
                // resets itself.
                _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, GlobalName(ActivateEventName), out _, evtSec);
            }
            catch (Exception ex) { WriteDiagnostic("激活事件带 ACL 创建失败，回退默认: " + ex.Message); _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, GlobalName(ActivateEventName)); }
            // Background thread, so it does not keep the process alive at exit. Each signal posts
            // ShowExistingMainWindow to the UI thread. The loop stops once dispatcher shutdown has
            // begun, when BeginInvoke throws InvalidOperationException, or when the handle is
            // disposed.
            new Thread(() =>
            {
                try
                {
                    while (_activateEvent.WaitOne())
                    {
                        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
                        try { Dispatcher.BeginInvoke(new Action(ShowExistingMainWindow)); }
                        catch (InvalidOperationException) { return; }
                    }
                }
                catch (ObjectDisposedException) { }
                catch (Exception ex) { WriteDiagnostic($"[单实例] 激活监听线程退出: {ex.GetType().Name}: {ex.Message}"); }
            })
            { IsBackground = true, Name = "SingleInstanceActivate" }.Start();

            // 硬件驱动检测 —— 缺驱动时提示用户，由用户决定继续运行或退出
            try
            {
                // When the driver is missing the user is asked, with No as the default button. Any
                // answer other than Yes opens the download page (only if it parses as an absolute
                // https URI) and shuts down; Yes continues startup.
                bool ok = PawnIoHelper.IsInstalled();
                WriteDiagnostic($"PawnIO installed={ok}. Detail={PawnIoHelper.GetDiagnostic()}");
                if (!ok)
                {
                    WriteDiagnostic("PawnIO 缺失，准备弹窗提示");
                    var go = System.Windows.MessageBox.Show(
                        "未检测到 PawnIO 驱动程序。\n\n" +
                        "本软件需要 PawnIO 才能访问硬件温度并控制风扇。\n" +
                        "若尚未安装，请先下载安装后再启动本软件。\n\n" +
                        "官方下载地址：\nhttps://pawnio.eu/\n\n" +
                        "如果你确认已经安装（例如驱动装在非标准位置），可选择「是」继续运行；" +
                        "此时温度可能读不到，但软件仍可正常启动与控温。",
                        "缺少 PawnIO 驱动", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                        MessageBoxResult.No);
                    if (go != MessageBoxResult.Yes)
                    {
                        WriteDiagnostic("弹窗已确认（选择退出），准备打开官网并退出");
                        try
                        {
                            if (Uri.TryCreate("https://pawnio.eu/", UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                            {
                                var cmd = new ProcessStartInfo(uri.ToString()) { UseShellExecute = true };
                                Process.Start(cmd);
                            }
                            else
                                WriteDiagnostic("官方地址非 https 绝对 URI，跳过自动打开");
                        }
                        catch (Exception ex) { WriteDiagnostic($"打开官网失败: {ex}"); }
                        Shutdown();
                        return;
                    }
                    WriteDiagnostic("[启动] 用户选择忽略 PawnIO 缺失并继续运行（温度可能不可用）");
                }
                WriteDiagnostic("PawnIO 已安装，进入主界面");
            }
            catch (Exception ex)
            {
                // Any exception in the driver check is logged, shown together with the diag.log
                // path, and ends startup.
                WriteDiagnostic($"OnStartup(PawnIO 检测) 异常: {ex}");
                System.Windows.MessageBox.Show("启动失败：\n" + ex.Message + "\n\n(详情见 " + System.IO.Path.Combine(DiagDir, "diag.log") + ")",
                                         "启动错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            // 智能功能开关(智能启停 SmartPower / 延迟关机 DelayOff)
            var fs = FeatureSettings.Load();
            // ToFlags is logged as two-digit uppercase hex, so a value of 3 appears as 0x03.
            WriteDiagnostic($"特性开关: 智能启停={fs.SmartPower} 延迟关机={fs.DelayOff} (flags=0x{fs.ToFlags():X2})");

            // 根据 config.ini 展示对应模式的主界面
            WriteDiagnostic($"模式切换: {AppConfig.CurrentMode} (配置: {AppConfig.ConfigPath}, " +
                $"界面缩放: {AppConfig.UiScalePercent}%)");
            // _mainWindow is assigned before the window is shown, so activation requests can find
            // it. User mode starts hidden in the tray or visible; any other mode opens the
            // engineering window.
            if (AppConfig.CurrentMode == AppConfig.Mode.User)
            {
                var userWin = new UserWindow();
                _mainWindow = userWin;
                // 开机/登录自启带 --minimized：不闪主界面，直接驻留系统托盘
                if (StartMinimized)
                {
                    WriteDiagnostic("用户模式：自启动(--minimized) → 驻留托盘");
                    userWin.StartHiddenToTray();
                }
                else
                {
                    WriteDiagnostic("用户模式：手动启动 → 显示主界面");
                    userWin.StartVisible();
                }
            }
            else
            {
                var engWin = new EngineeringWindow();
                _mainWindow = engWin;
                engWin.Show();
            }
        }

        /// <summary>
        /// Prefixes the name with Global\, so "X" becomes Global\X.
        /// </summary>
        private static string GlobalName(string name) => "Global\\" + name;

        /// <summary>构造单实例 Mutex 的 WorldSid:FULL ACL 规则</summary>
        private static System.Security.AccessControl.MutexAccessRule WorldFullControlRule() =>
            new System.Security.AccessControl.MutexAccessRule(new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.WorldSid, null),
                System.Security.AccessControl.MutexRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow);
        /// <summary>同上，EventWaitHandleAccessRule 版本(激活事件 DACL 同样放宽至 WorldSid)</summary>
        private static System.Security.AccessControl.EventWaitHandleAccessRule WorldFullControlEventRule() =>
            new System.Security.AccessControl.EventWaitHandleAccessRule(new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.WorldSid, null),
                System.Security.AccessControl.EventWaitHandleRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow);

        /// <summary>把已有主界面置前激活（托盘阶段则从托盘显示）</summary>
        private static void ShowExistingMainWindow()
        {
            // Reads the field once and returns if no main window exists yet. A UserWindow uses its
            // own tray restore; other windows are shown, un-minimized and activated.
            var win = _mainWindow;
            if (win == null) return;
            if (win is UserWindow uw) { uw.ShowFromTray(); return; }
            win.Show(); win.WindowState = WindowState.Normal; win.Activate();
        }

        // 写入未处理异常/关键事件到 diag.log
        internal static void WriteDiagnostic(string line)
        {
            // 超时避免后台线程卡住阻塞整个进程
            if (!Monitor.TryEnter(DiagLock, 2000)) return;
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // write costs little and recreates a removed folder.
            try
            {
                Directory.CreateDirectory(DiagDir);
                string diagFile = Path.Combine(DiagDir, "diag.log");
                // 轮转：超过 ~1MB 时保留后半段，防无限增长
                if (File.Exists(diagFile) && new FileInfo(diagFile).Length > 1_000_000)
                {
                    var lines = File.ReadAllLines(diagFile);
                    int keepFrom = lines.Length / 2;
                    File.WriteAllLines(diagFile, lines.Skip(keepFrom).ToArray());
                }
                // Timestamps use local time, and entries end with a bare \n.
                File.AppendAllText(diagFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}\n");
            }
            catch
            {
                // 诊断日志写入失败时静默忽略，不能让诊断机制本身打断主流程
            }
            finally { Monitor.Exit(DiagLock); }
        }

        /// <summary>
        /// Each cleanup step that can throw is wrapped, so a failing ReleaseMutex does not prevent
        /// disposal or exit.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            try { Trace.Listeners.Clear(); } catch { }

            try { _instanceMutex?.ReleaseMutex(); } catch { }
            _instanceMutex?.Dispose();
        }
    }
}
