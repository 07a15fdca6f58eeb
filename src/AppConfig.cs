/*
 * Reads startup settings from config.ini beside the executable: UI mode, curve display flag and UI
 * scale; it also writes the scale back. Each setting gets its own pass over the file with the same
 * rules: lines are trimmed, blank and ;/# lines are skipped, and key and value split at the first
 * '=' with case-insensitive keys. CurrentMode, ShowCurve and UiScalePercent are computed once by
 * static initializers in declaration order. Load creates a default file on first run, which the
 * later readers then see. TrySaveUiScale updates UiScalePercent after a successful write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PwmTempMonitor_USB
{
    // 读取 exe 同级 config.ini 中的 Mode=User|Engineering.
    // 显式指定 User/Engineering 任一值 -> 严格按该值切换；
    // 未指定或值非法时 -> 按旧键 Debug 决定: Debug 为真 -> Engineering, 否则 -> User; 两者都没有 -> User.
    // 文件缺失时自动创建默认 config.ini (Mode=User, showcurve=1024, UiScale=100).
    // 配置文件位于 AppContext.BaseDirectory 下.
    internal static class AppConfig
    {
        public enum Mode { Engineering, User }

        /// <summary>
        /// Declared first because static initializers run in textual order and every loader below
        /// reads this path.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config.ini");

        /// <summary>
        /// Computed once at type initialization; edits to config.ini take effect only on the next
        /// start.
        /// </summary>
        public static Mode CurrentMode { get; } = Load();

        // 曲线显示开关：config.ini 键 showcurve 为 1024 时为 true，否则 false
        public static bool ShowCurve { get; } = LoadShowCurve();

        // 界面缩放档位（%）：默认 100；仅支持 100 / 125 / 150（1080P / 2K / 4K 约定档位）
        public static readonly int[] SupportedUiScales = { 100, 125, 150 };

        /// <summary>
        /// Declared after SupportedUiScales, so LoadUiScale's membership check sees the initialized
        /// array.
        /// </summary>
        public static int UiScalePercent { get; private set; } = LoadUiScale();

        /// <summary>
        /// 125 percent becomes 1.25.
        /// </summary>
        public static double UiScale => UiScalePercent / 100.0;

        private static bool IsSupportedUiScale(int percent)
        {
            foreach (int p in SupportedUiScales)
                if (p == percent) return true;
            return false;
        }

        private static Mode Load()
        {
            Mode explicitMode  = Mode.Engineering;
            bool gotExplicit   = false;
            bool gotLegacyDebug = false;
            bool legacyDebugOn = true; // 旧键未设 -> 默认开启（兼容旧版 Debug=1）

            try
            {
                if (File.Exists(ConfigPath))
                {
                    foreach (var raw in File.ReadAllLines(ConfigPath))
                    {
                        var line = raw.Trim();
                        // Lines without '=' are ignored, and a value that contains '=' keeps
                        // everything after the first one.
                        if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                        int i = line.IndexOf('=');
                        if (i < 0) continue;
                        var key = line.Substring(0, i).Trim();
                        var val = line.Substring(i + 1).Trim();

                        // A later valid Mode line overrides an earlier one. An invalid value is
                        // logged but does not clear an earlier valid one.
                        if (key.Equals("Mode", StringComparison.OrdinalIgnoreCase))
                        {
                            if (val.Equals("User", StringComparison.OrdinalIgnoreCase))
                            {
                                gotExplicit  = true;
                                explicitMode = Mode.User;
                            }
                            else if (val.Equals("Engineering", StringComparison.OrdinalIgnoreCase))
                            {
                                gotExplicit  = true;
                                explicitMode = Mode.Engineering;
                            }
                            else
                            {
                                App.WriteDiagnostic($"[配置] Mode 取值非法: '{val}'，按未指定处理（最终落用户模式）");
                            }
                        }
                        else if (key.Equals("Debug", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only 1, true or yes (the words case-insensitive) count as on;
                            // anything else, including an empty value, is off. With no valid Mode,
                            // Debug=0 yields User and Debug=yes yields Engineering.
                            gotLegacyDebug = true;
                            legacyDebugOn  = val == "1"
                                          || val.Equals("true", StringComparison.OrdinalIgnoreCase)
                                          || val.Equals("yes", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
                else
                {
                    // 首次运行: 写默认 config.ini (Mode=User) —— 新安装默认只看到用户界面，
                    // 要测工程界面请手工把 Mode 改 Engineering。
                    var dir = Path.GetDirectoryName(ConfigPath);
                    if (dir != null) Directory.CreateDirectory(dir);
                    // The default file exists before LoadShowCurve and LoadUiScale run, so they
                    // read showcurve=1024 and UiScale=100 from it.
                    File.WriteAllText(ConfigPath, "Mode=User\nshowcurve=1024\nUiScale=100\n");
                }
            }
            catch
            {
                // 读写异常 -> 安全兜底: 落用户模式。
                explicitMode   = Mode.User;
                // Any read or write error discards partial results and ends in User mode.
                gotExplicit    = false;
                gotLegacyDebug = false;
                legacyDebugOn  = false;
            }

            // 显式模式胜出
            if (gotExplicit) return explicitMode;

            // 旧键 fallback：Debug 非真 -> User，否则 Engineering
            if (gotLegacyDebug)
            {
                if (!legacyDebugOn) return Mode.User;
                return Mode.Engineering;
            }

            // 配置中既无 Mode 也无 Debug(缺失/空/损坏) → 用户界面
            return Mode.User;
        }

        /// <summary>
        /// Returns at the first showcurve line whose value parses as an integer, and only exactly
        /// 1024 gives true. showcurve=1 yields false, and a non-integer value is skipped so a later
        /// line can decide.
        /// </summary>
        private static bool LoadShowCurve()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    foreach (var raw in File.ReadAllLines(ConfigPath))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                        int i = line.IndexOf('=');
                        if (i < 0) continue;
                        var key = line.Substring(0, i).Trim();
                        var val = line.Substring(i + 1).Trim();

                        if (key.Equals("showcurve", StringComparison.OrdinalIgnoreCase)
                         && int.TryParse(val, out int n))
                        {
                            return n == 1024; 
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        private static int LoadUiScale()
        {
            try
            {
                // A missing file or no valid line yields 100. UiScale=110 is skipped as
                // unsupported, and without a later valid line the result is 100.
                if (!File.Exists(ConfigPath)) return 100;
                foreach (var raw in File.ReadAllLines(ConfigPath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                    int i = line.IndexOf('=');
                    if (i < 0) continue;
                    var key = line.Substring(0, i).Trim();
                    var val = line.Substring(i + 1).Trim();
                    if (!key.Equals("UiScale", StringComparison.OrdinalIgnoreCase)) continue;
                    // Parsed with the invariant culture so the result does not depend on regional
                    // settings.
                    if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                        && IsSupportedUiScale(n))
                        return n;
                }
            }
            catch { }
            return 100;
        }

        /// <summary>保存设置页界面缩放到 config.ini（替换已有 UiScale 行或追加）</summary>
        public static bool TrySaveUiScale(int percent, out string error)
        {
            // The percent is checked before the file is touched, so an unsupported value leaves
            // config.ini and UiScalePercent unchanged.
            error = string.Empty;
            if (!IsSupportedUiScale(percent))
            {
                error = "不支持的界面缩放档位。";
                return false;
            }

            try
            {
                var lines = File.Exists(ConfigPath)
                    ? new List<string>(File.ReadAllLines(ConfigPath))
                    : new List<string>();

                // A new file gets Mode=User and showcurve=1024 ahead of the scale line. An
                // existing empty file gets only the scale line.
                if (lines.Count == 0 && !File.Exists(ConfigPath))
                {
                    lines.Add("Mode=User");
                    lines.Add("showcurve=1024");
                }

                bool replaced = false;
                // Only the first UiScale line is rewritten; comments, blank lines and other keys
                // keep their text and order.
                for (int i = 0; i < lines.Count; i++)
                {
                    var trimmed = lines[i].Trim();
                    if (trimmed.Length == 0 || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                        continue;
                    int eq = trimmed.IndexOf('=');
                    if (eq < 0) continue;
                    var key = trimmed.Substring(0, eq).Trim();
                    if (!key.Equals("UiScale", StringComparison.OrdinalIgnoreCase))
                        continue;
                    lines[i] = $"UiScale={percent}";
                    replaced = true;
                    break;
                }

                if (!replaced)
                    lines.Add($"UiScale={percent}");

                // Written as UTF-8 without a byte-order mark. The in-memory percent changes only
                // after the write succeeds.
                File.WriteAllLines(ConfigPath, lines, new System.Text.UTF8Encoding(false));
                UiScalePercent = percent;
                App.WriteDiagnostic($"[缩放] 已保存 UiScale={percent}% → {ConfigPath}");
                return true;
            }
            catch (Exception ex)
            {
                // The message names the config path so the user can see which file could not be
                // written.
                error = "无法写入 " + ConfigPath + "：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Any value other than 125 or 150, including 100, is labelled 1080P.
        /// </summary>
        public static string UiScaleDisplayName(int percent) => percent switch
        {
            125 => "2K",
            150 => "4K",
            _ => "1080P",
        };
    }
}
