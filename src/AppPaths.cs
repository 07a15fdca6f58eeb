using System;
using System.Collections.Generic;
using System.IO;

namespace PwmTempMonitor_USB
{
    // Centralized on-disk location for everything this app writes (config .ini files, logs).
    // Older versions used %APPDATA%\PwmTempMonitor-USB; its config files are seeded
    // into the new folder by MigrateLegacy().
    internal static class AppPaths
    {
        public const string FolderName = "GARTETRO_F50_PRO";
        private const string LegacyFolderName = "PwmTempMonitor-USB";
        private static readonly string RoamingAppData =
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // Config files seeded from the legacy folder on first run by MigrateLegacy().
        private static readonly string[] MigrateFiles =
            new string[] { "autostart.ini", "features.ini", "ui.ini" };

        // e.g. %APPDATA%\HKC_F50_PRO\  (roaming: follows the user across machines).
        public static string DataDir { get; } =
            Path.Combine(RoamingAppData, FolderName);

        public static string LegacyDir { get; } =
            Path.Combine(RoamingAppData, LegacyFolderName);

        public static string DataFile(string fileName)
        {
            return Path.Combine(DataDir, fileName);
        }

        // Seed new-location config files from the legacy folder. Only missing DESTINATION
        // files are filled; other legacy files (e.g. logs) are never copied.
        // Returns a human-readable summary when files were copied or failed, or null otherwise
        // (nothing to do / already done).
        public static string MigrateLegacy()
        {
            // Without a legacy folder this returns null and does not create DataDir.
            if (!Directory.Exists(LegacyDir))
            {
                return null;
            }
            List<string> copied = new List<string>();
            List<string> failed = new List<string>();
            foreach (string fileName in MigrateFiles)
            {
                // Each file gets its own try so a locked or access-denied file is only added to
                // failed and the remaining files are still tried.
                try
                {
                    string src = Path.Combine(LegacyDir, fileName);
                    string dst = DataFile(fileName);
                    // Existing destination files are never overwritten, so running this on every
                    // start is harmless once migration is done.
                    if (!File.Exists(src) || File.Exists(dst))
                    {
                        continue; // nothing legacy / new file already in place
                    }
                    // The folder is created only when there is something to copy. It is a no-op if
                    // it already exists.
                    Directory.CreateDirectory(DataDir);
                    // With overwrite false, a destination that appears after the check throws
                    // instead of being replaced, and the file lands in failed.
                    File.Copy(src, dst, false);
                    copied.Add(fileName);
                }
                catch (Exception ex)
                {
                    failed.Add(fileName + "(" + ex.GetType().Name + ")");
                }
            }
            if (copied.Count == 0 && failed.Count == 0)
            {
                return null; // nothing to do — don't nag the user
            }
            // If only failures occurred, the summary starts with the nothing-migrated text
            // followed by the failure list.
            string summary = copied.Count > 0
                ? "已迁移 " + string.Join(", ", copied)
                : "无文件需迁移";
            if (failed.Count > 0)
            {
                summary = summary + "；**失败** " + string.Join(", ", failed);
            }
            return summary;
        }
    }
}
