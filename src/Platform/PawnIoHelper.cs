/*
 * Decides whether the temperature driver is installed from two independent signs: a service key
 * under HKLM and a non-empty folder under Program Files. Each sign is also reported on its own for
 * diagnostics. Either check treats any error, such as denied access, as absent.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace PwmTempMonitor_USB
{
    /// <summary>PawnIO 驱动（LibreHardwareMonitor 读取温度所需）安装检测。</summary>
    internal static class PawnIoHelper
    {
        private const string ServiceKeyPath = @"SYSTEM\CurrentControlSet\Services\PawnIO";

        private static string InstallDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PawnIO");

        /// <summary>服务项或安装目录下的文件任一存在即视为已安装。</summary>
        public static bool IsInstalled() => HasServiceKey() || HasInstalledFiles();

        /// <summary>逐项说明检测结果，供 diag.log 与自检弹窗。</summary>
        public static string GetDiagnostic() =>
            $"服务项 HKLM\\{ServiceKeyPath}: {(HasServiceKey() ? "存在" : "缺失")}; " +
            $"安装目录 {InstallDir}: {(HasInstalledFiles() ? "存在" : "缺失")}";

        private static bool HasServiceKey()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(ServiceKeyPath);
                return key != null;
            }
            catch { return false; }
        }

        private static bool HasInstalledFiles()
        {
            // An existing but empty folder counts as absent, and Any stops enumerating at the
            // first file.
            try { return Directory.Exists(InstallDir) && Directory.EnumerateFiles(InstallDir).Any(); }
            catch { return false; }
        }
    }
}
