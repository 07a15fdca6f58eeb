/*
 * Stores one close-window preference in ui.ini as a key=value line. Load starts from defaults,
 * skips blank lines, lines starting with ';' or '#', and lines without a key, and maps the OnClose
 * value case-insensitively. Any other value means Ask, and read errors leave the defaults. Save
 * overwrites the file with just the OnClose line and ignores write errors.
 */
using System;
using System.IO;

namespace PwmTempMonitor_USB
{
    /// <summary>
    /// 应用偏好设置(与 fan.ini 分离)。目前覆盖"点 X 关闭窗口"时的行为：
    /// 弹窗询问 / 直接退出 / 最小化到托盘。可随时在托盘右键菜单改写。
    /// </summary>
    internal sealed class UiSettings
    {
        private static readonly string ConfigPath = AppPaths.DataFile("ui.ini");

        /// <summary>关闭行为：每次询问 / 最小化到托盘后台工作 / 直接退出程序。</summary>
        public enum CloseAction
        {
            Ask = 0,
            Minimize = 1,
            Exit = 2,
        }

        /// <summary>关闭窗口(点 X)时的行为；Ask=弹窗询问(默认)。</summary>
        public CloseAction OnClose { get; set; } = CloseAction.Ask;

        /// <summary>读取配置；文件不存在 / 解析出错时返回默认值(不抛)。</summary>
        public static UiSettings Load()
        {
            var s = new UiSettings();
            try
            {
                if (!File.Exists(ConfigPath)) return s;
                foreach (var raw in File.ReadAllLines(ConfigPath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                    int i = line.IndexOf('=');
                    // A missing '=' gives -1 and a leading '=' gives 0; both mean no key, so the
                    // line is skipped.
                    if (i <= 0) continue;
                    string key = line.Substring(0, i).Trim();
                    string val = line.Substring(i + 1).Trim();
                    if (key.Equals("OnClose", StringComparison.OrdinalIgnoreCase))
                    {
                        // If several OnClose lines appear, the last one wins.
                        if (val.Equals("Minimize", StringComparison.OrdinalIgnoreCase)) s.OnClose = CloseAction.Minimize;
                        else if (val.Equals("Exit", StringComparison.OrdinalIgnoreCase)) s.OnClose = CloseAction.Exit;
                        else s.OnClose = CloseAction.Ask;
                    }
                }
            }
            catch { /* 读失败就用默认值，绝不因配置问题影响主流程 */ }
            return s;
        }

        /// <summary>写回配置(供托盘菜单改写"关闭行为")。</summary>
        public void Save()
        {
            try
            {
                // When the path has no directory part, the current directory is used.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath) ?? ".");
                string t = OnClose == CloseAction.Minimize ? "Minimize"
                         : OnClose == CloseAction.Exit ? "Exit"
                         : "Ask";
                File.WriteAllText(ConfigPath, "OnClose=" + t + "\n");
            }
            catch { /* 写失败忽略，最坏是下次仍弹窗再选 */ }
        }

        /// <summary>用于弹窗/托盘菜单勾选的中文展示名。</summary>
        public static string DisplayName(CloseAction action) => action switch
        {
            CloseAction.Minimize => "最小化到托盘",
            CloseAction.Exit => "直接退出",
            _ => "每次询问",
        };
    }
}
