/*
 * Checks the settings helpers against the real user data folder and the current user's registry:
 * the autostart ini and Run value, the driver check, feature values carried into HidComm's static
 * frame fields, close-behaviour parsing and legacy-file migration. Every data file a test touches
 * is saved by DataFileBackup and restored afterwards. The autostart test also puts back any Run
 * value that existed before it ran.
 */
using System.IO;
using Microsoft.Win32;
using PwmTempMonitor_USB;
using Xunit;

public class SettingsTests
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Returns the value the app writes under Run, or null when the key or value is absent.
    /// </summary>
    private static string? RunEntry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(AppPaths.FolderName) as string;
    }

    [Fact]
    public void AutoStart_SwitchedOnThenOff_IniAndRunEntryFollow()
    {
        using var backup = new DataFileBackup(AppPaths.DataFile("autostart.ini"));
        string? before = RunEntry();
        var autoStart = new AutoStartManager();
        try
        {
            autoStart.SetEnabled(true);
            Assert.True(autoStart.LoadEnabled());
            Assert.Contains("--minimized", RunEntry());
            // The entry must name the .exe launcher, which SetEnabled derives from the assembly
            // location.
            Assert.Contains("GARTETRO_F50_Pro_Temp_Ctrl.exe", RunEntry());

            autoStart.SetEnabled(false);
            Assert.False(autoStart.LoadEnabled());
            // Turning autostart off deletes the value rather than leaving it empty.
            Assert.Null(RunEntry());
        }
        finally
        {
            // A value that existed before is written back; if there was none, SetEnabled(false)
            // has already removed the one the test added.
            if (before != null)
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
                key.SetValue(AppPaths.FolderName, before);
            }
        }
    }

    [Fact]
    public void PawnIo_IsReportedMissingHere_WithWhatWasChecked()
    {
        // Expects a machine where neither the service key nor any file in the install folder is
        // present.
        Assert.False(PawnIoHelper.IsInstalled());
        string diag = PawnIoHelper.GetDiagnostic();
        Assert.Contains(@"SYSTEM\CurrentControlSet\Services\PawnIO", diag);
        // Spaces are stripped so the install-folder part ends in PawnIO: regardless of spacing
        // around the colon.
        Assert.Contains("PawnIO:", diag.Replace(" ", ""));
        Assert.Contains("缺失", diag);
    }

    [Fact]
    public void FeatureSettings_SaveAndLoad_DriveTheStateFrameFields()
    {
        string path = AppPaths.DataFile("features.ini");
        using var backup = new DataFileBackup(path);

        new FeatureSettings { SmartPower = false, DelayOff = true, DelayOffSec = 60 }.Save();
        // Zeroing these first shows that Load itself sets the static frame fields: SmartPower off
        // and DelayOff on give flags 0x02.
        HidComm.FeatureFlags = 0;
        HidComm.DelayOffSec = 0;
        var loaded = FeatureSettings.Load();
        Assert.False(loaded.SmartPower);
        Assert.True(loaded.DelayOff);
        Assert.Equal(60, loaded.DelayOffSec);
        Assert.Equal(0x02, HidComm.FeatureFlags);
        Assert.Equal(60, HidComm.DelayOffSec);

        // yes is accepted as true for SmartPower, giving flags 0x01 because DelayOff is absent,
        // while DelayOffSec=45 is expected to read back as 10.
        File.WriteAllText(path, "SmartPower=yes\nDelayOffSec=45\n");
        loaded = FeatureSettings.Load();
        Assert.True(loaded.SmartPower);
        Assert.Equal(10, loaded.DelayOffSec);
        Assert.Equal(0x01, HidComm.FeatureFlags);
        Assert.Equal(10, HidComm.DelayOffSec);
    }

    [Fact]
    public void UiSettings_CloseBehaviour_RoundTrips_UnknownReadsAsAsk()
    {
        string path = AppPaths.DataFile("ui.ini");
        using var backup = new DataFileBackup(path);

        new UiSettings { OnClose = UiSettings.CloseAction.Minimize }.Save();
        Assert.Equal(UiSettings.CloseAction.Minimize, UiSettings.Load().OnClose);
        new UiSettings { OnClose = UiSettings.CloseAction.Exit }.Save();
        Assert.Equal(UiSettings.CloseAction.Exit, UiSettings.Load().OnClose);

        // An unrecognised value falls back to Ask.
        File.WriteAllText(path, "OnClose=Hide\n");
        Assert.Equal(UiSettings.CloseAction.Ask, UiSettings.Load().OnClose);
    }

    [Fact]
    public void MigrateLegacy_CopiesOnlyMissingFiles_NullWhenNothingToDo()
    {
        // Remembers whether the legacy folder existed, so the test deletes only a folder it
        // created itself.
        bool legacyExisted = Directory.Exists(AppPaths.LegacyDir);
        using var features = new DataFileBackup(AppPaths.DataFile("features.ini"));
        using var ui = new DataFileBackup(AppPaths.DataFile("ui.ini"));
        using var autoStart = new DataFileBackup(AppPaths.DataFile("autostart.ini"));
        string legacyFeatures = Path.Combine(AppPaths.LegacyDir, "features.ini");
        string legacyUi = Path.Combine(AppPaths.LegacyDir, "ui.ini");
        using var oldFeatures = new DataFileBackup(legacyFeatures);
        using var oldUi = new DataFileBackup(legacyUi);
        try
        {
            // Setup: the legacy folder holds features.ini and ui.ini, while the data folder lacks
            // features.ini and autostart.ini but has its own ui.ini. Migration should copy only
            // features.ini and leave the existing ui.ini untouched.
            Directory.CreateDirectory(AppPaths.LegacyDir);
            Directory.CreateDirectory(AppPaths.DataDir);
            File.Delete(AppPaths.DataFile("autostart.ini"));
            File.WriteAllText(legacyFeatures, "SmartPower=true\n");
            File.WriteAllText(legacyUi, "OnClose=Exit\n");
            File.Delete(AppPaths.DataFile("features.ini"));
            File.WriteAllText(AppPaths.DataFile("ui.ini"), "OnClose=Minimize\n");

            string? summary = AppPaths.MigrateLegacy();

            Assert.NotNull(summary);
            Assert.Contains("features.ini", summary);
            Assert.DoesNotContain("ui.ini", summary);
            Assert.Equal("SmartPower=true\n", File.ReadAllText(AppPaths.DataFile("features.ini")));
            Assert.Equal("OnClose=Minimize\n", File.ReadAllText(AppPaths.DataFile("ui.ini")));
            // autostart.ini has no legacy copy, so migration must not create it.
            Assert.False(File.Exists(AppPaths.DataFile("autostart.ini")));
            // A second run finds nothing missing to copy and returns null.
            Assert.Null(AppPaths.MigrateLegacy());
        }
        finally
        {
            if (!legacyExisted)
            {
                File.Delete(legacyFeatures);
                File.Delete(legacyUi);
            }
        }
        // Runs before the using backups are disposed, so the legacy-file backups later find no
        // file to restore or delete.
        if (!legacyExisted) Directory.Delete(AppPaths.LegacyDir, true);
    }
}
