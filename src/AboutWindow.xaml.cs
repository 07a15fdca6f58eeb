/*
 * Shows the device's boot and app firmware versions and runs a firmware upgrade from a bin file
 * the user picks. The owning window injects a HidComm provider through SetHidCommProvider and
 * pushes versions through UpdateVersions. The upgrade click marks the upgrade state on HidComm. On
 * a worker thread it then upgrades through the live HidComm instance, or falls back to a
 * bootloader-only path. Log and progress updates are sent back to the UI through the Dispatcher,
 * and the _closed flag set in OnClosed stops queued updates from touching controls once the window
 * is gone.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace PwmTempMonitor_USB
{
    /// <summary>
    /// 关于窗口 —— 展示启动程序/APP 固件版本，并提供本地 bin 固件文件升级入口
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>按需获取 HID 通信实例（升级时现拿，UserWindow 需提供委托）</summary>
        private Func<HidComm?>? _hidProvider;

        /// <summary>窗口已关闭标记，防止在途升级回调继续操作 UI</summary>
        private bool _closed;

        public AboutWindow()
        {
            InitializeComponent();
            // Scaling is applied right after the XAML controls exist, so RootGrid is available to
            // receive the transform.
            ApplyUiScale();
        }

        /// <summary>
        /// Scales all content through a LayoutTransform on RootGrid, so layout reflows at the
        /// configured factor (UiScale 1.25 for 125%). The transform is frozen because it never
        /// changes after this.
        /// </summary>
        private void ApplyUiScale()
        {
            double scale = AppConfig.UiScale;
            var transform = new ScaleTransform(scale, scale);
            transform.Freeze();
            RootGrid.LayoutTransform = transform;
            UiLayout.ApplyWindowSize(this, 380d, 380d, 380d, 380d);
        }

        /// <summary>供 UserWindow 注入 HidComm 访问</summary>
        public void SetHidCommProvider(Func<HidComm?> provider) => _hidProvider = provider;

        /// <summary>刷新显示的两套固件版本（UserWindow 在设备上报时调用）</summary>
        public void UpdateVersions(byte bootMajor, byte bootMinor, byte appMajor, byte appMinor)
        {
            // 四个版本号全为 0 → 设备未上报
            if (bootMajor == 0 && bootMinor == 0 && appMajor == 0 && appMinor == 0)
            {
                txtBootVersion.Text = "未上报";
                txtAppVersion.Text  = "未上报";
                return;
            }

            // D2 pads each part to two digits, so boot 1.5 and app 2.10 display as V01.05 and
            // V02.10.
            txtBootVersion.Text = $"V{bootMajor:D2}.{bootMinor:D2}";
            txtAppVersion.Text  = $"V{appMajor:D2}.{appMinor:D2}";
        }

        /// <summary>本地 bin 固件文件升级</summary>
        private async void BtnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            // 1. 选择固件 bin 文件
            var dlg = new OpenFileDialog
            {
                Title = "选择固件文件",
                Filter = "固件二进制 (*.bin)|*.bin|所有文件 (*.*)|*.*",
                CheckFileExists = true
            };
            // ShowDialog returns null or false on cancel; only an explicit true continues, before
            // any UI state is changed.
            if (dlg.ShowDialog() != true) return;

            // The button stays disabled for the whole run so a second upgrade cannot start; the
            // finally block re-enables it.
            btnUpgrade.IsEnabled = false;
            pbUpgrade.Visibility = Visibility.Visible;
            pbUpgrade.Value = 0;
            txtUpgradeLog.Visibility = Visibility.Visible;
            txtUpgradeLog.Text = "准备升级…";

            try
            {
                // 2. 进入升级状态
                HidComm.BeginUpgrade();

                // 3. 获取 HidComm：设备已连接时复用现有实例，
                //    否则走 bootloader 直接升级（兼容上次升级中断停在烧录模式的设备）
                var h = _hidProvider?.Invoke();
                // The provider runs on the UI thread before Task.Run, and the blocking upgrade
                // runs on a pool thread so the window stays responsive. Every UI write inside goes
                // through Dispatcher.BeginInvoke.
                bool ok = await Task.Run(() =>
                {
                    if (h == null && !HidComm.IsBootloaderPresent())
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                            txtUpgradeLog.Text = "错误：未检测到设备。\n请确认 USB 已连接；" +
                                                 "若设备处于烧录模式(上次升级中断)，请重新插拔后重试。"));
                        return false;
                    }

                    // Each message goes to the upgrade file log and then to the text block. The
                    // Progress<int> is created on the pool thread, so its callback is not on the
                    // UI thread and has to post through the Dispatcher; _closed is checked there.
                    if (h != null)
                        return h.UpgradeFirmware(dlg.FileName,
                            msg => { HidComm.UpgradeFileLog(msg); Dispatcher.BeginInvoke(new Action(() => { if (!_closed) txtUpgradeLog.Text = msg; })); },
                            new Progress<int>(p => Dispatcher.BeginInvoke(new Action(() => { if (!_closed) pbUpgrade.Value = p; }))),
                            default);
                    return HidComm.UpgradeFromBootloader(dlg.FileName,
                            msg => { HidComm.UpgradeFileLog(msg); Dispatcher.BeginInvoke(new Action(() => { if (!_closed) txtUpgradeLog.Text = msg; })); },
                            new Progress<int>(p => Dispatcher.BeginInvoke(new Action(() => { if (!_closed) pbUpgrade.Value = p; }))),
                            default);
                });
                // The outcome is appended, so the last progress message stays visible above it.
                Dispatcher.BeginInvoke(new Action(() =>
                    txtUpgradeLog.Text += ok ? "\n升级流程完成，请按上方提示操作。" : "\n升级失败，请重试。"));
            }
            catch (Exception ex)
            {
                // 升级异常：重置升级状态
                HidComm.EndUpgradePending();
                Dispatcher.BeginInvoke(new Action(() =>
                    txtUpgradeLog.Text = $"升级异常：{ex.Message}"));
            }
            finally
            {
                // Runs after success, failure or exception, so the pending upgrade state is
                // cleared on every path.
                HidComm.EndUpgradePending();
                // 恢复升级按钮
                Dispatcher.BeginInvoke(new Action(() => btnUpgrade.IsEnabled = true));
            }
        }

        /// <summary>关闭</summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Queued dispatcher actions read this flag before writing to controls.
            _closed = true;   // 标记，防止在途升级继续操作已关闭窗口的 UI
        }
    }
}
