/*
 * Stores the start-with-Windows choice in autostart.ini and mirrors it as a current-user Run value
 * named AppPaths.FolderName that launches with --minimized. LoadEnabled reads only the ini file,
 * never the registry, and each of the two writes in SetEnabled fails on its own without stopping
 * the other.
 */
namespace PwmTempMonitor_USB;

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

/// <summary>开机自启：选择记在 autostart.ini，并写入/删除当前用户 Run 启动项（带 --minimized 静默进托盘）。</summary>
internal sealed class AutoStartManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly string ConfigPath = AppPaths.DataFile("autostart.ini");

    public bool LoadEnabled()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return false;
            foreach (var line in File.ReadAllLines(ConfigPath))
            {
                string t = line.Trim();
                int i = t.IndexOf('=');
                // The first line whose key before '=' is Enabled, in any letter case, decides the
                // result. Any value other than true reads as off, as do a missing file and a
                // missing key.
                if (i > 0 && t.Substring(0, i).Trim().Equals("Enabled", StringComparison.OrdinalIgnoreCase))
                    return t.Substring(i + 1).Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { /* 读失败按未开启处理 */ }
        return false;
    }

    public void SetEnabled(bool enabled)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath) ?? ".");
            File.WriteAllText(ConfigPath, $"Enabled={(enabled ? "true" : "false")}\n");
        }
        catch { /* 写失败忽略，启动项仍按本次选择更新 */ }
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled)
            {
                // 新版 .NET 发布时程序集是 .dll（同名 .exe 才是启动器），单文件发布时 Location 为空
                string exe = Assembly.GetExecutingAssembly().Location;
                if (exe.Length == 0) exe = Process.GetCurrentProcess().MainModule.FileName;
                // The path is quoted so that folders with spaces still parse, and ChangeExtension
                // turns a .dll location into the matching .exe name.
                key.SetValue(AppPaths.FolderName, $"\"{Path.ChangeExtension(exe, ".exe")}\" --minimized");
            }
            else
                key.DeleteValue(AppPaths.FolderName, false);
        }
        catch { /* 无权限写注册表时忽略 */ }
    }
}
