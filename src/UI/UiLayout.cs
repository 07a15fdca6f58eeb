/*
 * Sizes WPF windows and panels for the configured UI scale. ApplyPanelScale gives every non-null
 * panel the same frozen ScaleTransform as its LayoutTransform, so layout reflows at the scaled
 * size. ApplyWindowSize multiplies the base sizes by AppConfig.UiScale and caps them at 96% of the
 * work area of the window's monitor. A visible window in normal state is then re-centered around
 * its previous center without leaving that area.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace PwmTempMonitor_USB
{
    /// <summary>
    /// UI 缩放 + 按所在屏幕工作区(换算 DPI 后)夹紧窗口尺寸，并在窗口可见时保持居中且不越出工作区。
    /// </summary>
    internal static class UiLayout
    {
        public static void ApplyPanelScale(double scale, params FrameworkElement[] panels)
        {
            var transform = new ScaleTransform(scale, scale);
            transform.Freeze();
            foreach (var panel in panels)
            {
                if (panel != null)
                {
                    panel.LayoutTransform = transform;
                }
            }
        }

        public static void ApplyWindowSize(Window window, double baseWidth, double baseHeight, double baseMinWidth, double baseMinHeight)
        {
            double scale = AppConfig.UiScale;
            Rect workArea = GetWorkArea(window);
            // Floors of 320 by 240 apply even on a very small work area. Example: a 1920x1040
            // area, scale 1.5 and base 1000x700 give 1500 by min(1050, 998.4) = 998.4.
            double maxWidth = Math.Max(320, workArea.Width * 0.96);
            double maxHeight = Math.Max(240, workArea.Height * 0.96);
            double width = Math.Min(baseWidth * scale, maxWidth);
            double height = Math.Min(baseHeight * scale, maxHeight);

            // Minimum sizes are capped at the chosen size, so they never exceed it.
            window.MinWidth = Math.Min(baseMinWidth * scale, width);
            window.MinHeight = Math.Min(baseMinHeight * scale, height);
            window.MaxWidth = maxWidth;
            window.MaxHeight = maxHeight;
            window.Width = width;
            window.Height = height;

            if (window.IsVisible && window.WindowState == WindowState.Normal)
            {
                double centerX = window.Left + (window.ActualWidth / 2);
                double centerY = window.Top + (window.ActualHeight / 2);
                // The outer Max is applied last, so when the window is wider than the area its
                // left edge sits on the area's left edge.
                window.Left = Math.Max(workArea.Left, Math.Min(centerX - (width / 2), workArea.Right - width));
                window.Top = Math.Max(workArea.Top, Math.Min(centerY - (height / 2), workArea.Bottom - height));
            }
        }

        private static Rect GetWorkArea(Window window)
        {
            try
            {
                // The handle is zero before the window has been shown, and the primary work area
                // is then used instead.
                IntPtr handle = new WindowInteropHelper(window).Handle;
                if (handle != IntPtr.Zero)
                {
                    System.Drawing.Rectangle workingArea = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
                    DpiScale dpi = VisualTreeHelper.GetDpi(window);
                    // Screen reports device pixels; dividing by the DPI scale converts them to WPF
                    // device-independent units.
                    return new Rect(workingArea.Left / dpi.DpiScaleX,
                                    workingArea.Top / dpi.DpiScaleY,
                                    workingArea.Width / dpi.DpiScaleX,
                                    workingArea.Height / dpi.DpiScaleY);
                }
            }
            catch
            {
            }
            return SystemParameters.WorkArea;
        }
    }
}
