/*
 * Builds one radio button per supported UI scale, checking the one currently in use, and scales
 * its own layout. On OK it saves the checked percent through AppConfig.TrySaveUiScale. A failed
 * save shows the error and keeps the window open, while Cancel closes with false.
 */
using System.Windows;
using System.Windows.Controls;

namespace PwmTempMonitor_USB
{
    /// <summary>
    /// 设置窗口 —— 选择界面缩放档位并保存到 config.ini
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            foreach (int percent in AppConfig.SupportedUiScales)
            {
                ScalePanel.Children.Add(new RadioButton
                {
                    Content = $"{AppConfig.UiScaleDisplayName(percent)}（{percent}%）",
                    Tag = percent,
                    GroupName = "UiScale",
                    IsChecked = percent == AppConfig.UiScalePercent,
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }
            UiLayout.ApplyPanelScale(AppConfig.UiScale, RootGrid);
            UiLayout.ApplyWindowSize(this, 300d, 220d, 300d, 220d);
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            foreach (RadioButton rb in ScalePanel.Children)
            {
                if (rb.IsChecked != true) continue;
                if (!AppConfig.TrySaveUiScale((int)rb.Tag, out string error))
                {
                    MessageBox.Show(error, "设置", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                break;
            }
            // Also reached when no button is checked, in which case the window closes with true
            // without saving anything.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
