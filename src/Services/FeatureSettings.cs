/*
 * Keeps two feature switches and a delay in seconds, reads them from an ini-style key=value file,
 * writes them back, and pushes the combined flag byte and the delay into HidComm's static fields.
 * Load starts from defaults, overrides them from the file, then copies them to HidComm even when
 * the file is missing or unreadable. Save copies to HidComm first, so the values apply even if
 * writing the file fails.
 */
namespace PwmTempMonitor_USB;

using System;
using System.IO;

/// <summary>特性设置（智能开关机 / 延时息屏）。读写 features.ini，并作用到 HidComm.FeatureFlags / DelayOffSec。</summary>
internal sealed class FeatureSettings
{
    private static readonly string ConfigPath = AppPaths.DataFile("features.ini");
    public int DelayOffSec { get; set; } = 10; // 息屏再断电 秒数

    public bool SmartPower { get; set; }   // bit0 智能开关机
    public bool DelayOff { get; set; }     // bit1 延时息屏

    /// <summary>
    /// SmartPower sets bit 0 and DelayOff sets bit 1; for example, both on gives 0x03.
    /// </summary>
    public byte ToFlags()
    {
        byte f = 0;
        if (SmartPower) f |= 0x01;
        if (DelayOff)   f |= 0x02;
        return f;
    }

    public static FeatureSettings Load()
    {
        var s = new FeatureSettings();
        try
        {
            if (File.Exists(ConfigPath))
            {
                foreach (var line in File.ReadAllLines(ConfigPath))
                {
                    string t = line.Trim();
                    if (t.Length == 0 || t.StartsWith(";") || t.StartsWith("#")) continue;
                    // Lines without '=' or with an empty key ('=' at index 0) are skipped.
                    int i = t.IndexOf('='); if (i <= 0) continue;
                    string k = t.Substring(0, i).Trim(), v = t.Substring(i + 1).Trim();
                    // Only "1", "true" or "yes" (any case) mean on; any other value, such as "on",
                    // turns the switch off.
                    bool on = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
                    // Keys match in any case and unknown keys are ignored; DelayOffSec accepts
                    // only 10, 30 or 60, other numbers become 10, and non-numeric text leaves the
                    // current value.
                    if (k.Equals("SmartPower", StringComparison.OrdinalIgnoreCase)) s.SmartPower = on;
                    else if (k.Equals("DelayOff", StringComparison.OrdinalIgnoreCase)) s.DelayOff = on;
                    else if (k.Equals("DelayOffSec", StringComparison.OrdinalIgnoreCase) && int.TryParse(v, out int sec)) s.DelayOffSec = sec is 10 or 30 or 60 ? sec : 10;
                }
            }
        }
        catch { /* ignore */ }
        HidComm.FeatureFlags = s.ToFlags();
        HidComm.DelayOffSec = s.DelayOffSec;
        return s;
    }

    public void Save()
    {
        HidComm.FeatureFlags = ToFlags();   // 立刻应用到下一次周期帧
        HidComm.DelayOffSec = DelayOffSec;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath) ?? ".");
            // Writes true/false and plain integers, which Load parses back into the same values.
            File.WriteAllText(ConfigPath, $"SmartPower={(SmartPower ? "true" : "false")}\nDelayOff={(DelayOff ? "true" : "false")}\nDelayOffSec={DelayOffSec}\n");
        }
        catch { /* ignore */ }
    }
}
