/*
 * A modal dialog whose three buttons each record a Choice and set DialogResult, which closes it;
 * the caller then reads Choice and Remember.
 */
using System.Windows;

namespace PwmTempMonitor_USB
{
    // 点 × 关闭窗口时弹出的询问框：最小化到托盘 / 完全退出 + "记住我的选择"。
    public partial class ClosePromptWindow : Window
    {
        public ClosePromptWindow()
        {
            InitializeComponent();
        }

        // 调用方按结果决定行为。
        internal UiSettings.CloseAction Choice { get; private set; }

        // "记住我的选择"是否打上（仅当用户选了 最小化 或 完全退出 时有意义）。
        public bool Remember
        {
            // IsChecked is a nullable bool, so an unset or indeterminate box counts as false.
            get { return chkRemember.IsChecked == true; }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            Choice = UiSettings.CloseAction.Minimize;
            // Choice is set before DialogResult because setting DialogResult closes a dialog
            // opened with ShowDialog.
            DialogResult = true;
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            Choice = UiSettings.CloseAction.Exit;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel records Ask and returns false, so the caller can tell it apart from a real
            // choice.
            Choice = UiSettings.CloseAction.Ask;
            DialogResult = false;
        }
    }
}
