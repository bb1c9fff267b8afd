/*
 * Builds a CleanupReport of everything to remove, and deletes it when options.Apply is set. Run
 * refuses while the game or another launcher instance is running (unless SkipProcessCheck), then
 * collects the install root, identity data, the launcher's log files and update packages, staging,
 * and two HKCU keys. A preview fills the same lists and reports the tallied size. UninstallDialog
 * shows such a preview with the saved-login checkbox, Json and Summary render a report, and
 * AppsEntry writes the per-user Apps entry that starts this executable with --uninstall.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Velrivia.PilotLauncher;

/// <summary>
/// Removes the game folder, the game's LocalLow data and registry keys, the launcher's logs,
/// update packages, staging and settings. A preview tallies the same list and removes nothing.
/// </summary>
internal static class Uninstaller
{
    /// <summary>
    /// The launcher's settings key under the current user, removed by Run.
    /// </summary>
    internal static string LauncherKey { get { return HkcuScope.Software + @"\Velrivia\PublicLauncher"; } }

    internal static CleanupReport Run(UninstallOptions options)
    {
        // Running ignores the current process, so the launcher doing the uninstall does not block
        // itself.
        if (!options.SkipProcessCheck)
        {
            if (Running("Velrivia")) throw new IOException("GAME_RUNNING");
            if (Running("VelriviaPublicLauncher")) throw new IOException("LAUNCHER_RUNNING");
        }
        CleanupReport report = new CleanupReport { Apply = options.Apply };
        SafeDelete.Tally tally = new SafeDelete.Tally();
        // An explicit root takes precedence; otherwise the saved root is used.
        Root(report, String.IsNullOrEmpty(options.Root) ? LauncherPaths.SavedRoot() : options.Root, tally);
        IdentityCleanup.Collect(report, true, tally);
        // Closed first, so no new launcher.log is written behind the removal.
        if (options.Apply) LauncherLog.Close();
        string logs = LauncherDirs.Logs;
        // A Logs folder that is a link is skipped entirely; otherwise only the files listed below
        // are taken and the folder itself stays.
        if (Directory.Exists(logs) && !SafeDelete.IsLink(logs))
        {
            List<string> names = new List<string> { "launcher.log" };
            // With Keep of 3 the names are launcher.log and launcher.log.1 through launcher.log.3;
            // other files in Logs are left alone.
            for (int index = 1; index <= LauncherLog.Keep; index++) names.Add("launcher.log." + index.ToString(CultureInfo.InvariantCulture));
            foreach (string file in Directory.GetFiles(logs))
            {
                string name = Path.GetFileName(file);
                if (names.Contains(name) || UpdateHygiene.IsPackage(name)) IdentityCleanup.Item(report, file, tally);
            }
        }
        if (Directory.Exists(LauncherDirs.Staging)) IdentityCleanup.Item(report, LauncherDirs.Staging, tally);
        Key(report, LauncherKey);
        Key(report, AppsEntry.Key);
        // The credential is touched only when chosen and applying, so a preview always leaves
        // CredentialsRemoved false.
        if (options.Credentials && options.Apply)
        {
            try { report.CredentialsRemoved = SelectedCloudPilotWindowsCredentialBackendV1.Delete(); }
            catch (Exception error) { report.Errors.Add("Windows Credential Manager: " + error.GetType().Name); }
        }
        // Only a preview reports the tallied size here; an applied run does not set Bytes in this
        // method.
        if (!options.Apply) report.Bytes = tally.Bytes;
        return report;
    }

    /// <summary>
    /// ok is true only when no errors were recorded.
    /// </summary>
    internal static object Json(CleanupReport report)
    {
        return new
        {
            ok = report.Errors.Count == 0, apply = report.Apply, root = report.Root, rootRefusal = report.RootRefusal,
            bytes = report.Bytes, credentialsRemoved = report.CredentialsRemoved,
            removed = report.Removed, kept = report.Kept, errors = report.Errors
        };
    }

    internal static string Summary(CleanupReport report)
    {
        List<string> lines = new List<string>();
        // Bytes become megabytes by dividing by 1048576, e.g. 157286400 bytes shows as 150.0.
        lines.Add((report.Apply ? "Удалено: " : "Будет удалено: ") + report.Removed.Count.ToString(CultureInfo.CurrentCulture) + " (" + (report.Bytes / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " МБ).");
        // The message distinguishes the two refusal codes that Root sets.
        if (report.RootRefusal != null) lines.Add("Папка " + report.Root + " оставлена: " + (report.RootRefusal == "UNINSTALL_ROOT_LINK" ? "это ссылка." : "в ней нет установки лаунчера."));
        if (report.CredentialsRemoved) lines.Add("Сохранённый вход удалён из Windows.");
        // At most the first five errors are listed, while the count shows how many there were.
        if (report.Errors.Count > 0) lines.Add((report.Apply ? "Не удалось удалить (" : "Не удалось проверить (") + report.Errors.Count.ToString(CultureInfo.CurrentCulture) + "): " + String.Join("; ", report.Errors.GetRange(0, Math.Min(5, report.Errors.Count)).ToArray()));
        return String.Join("\n", lines.ToArray());
    }

    /// <summary>
    /// True as soon as a process with this name other than the current one is found.
    /// </summary>
    private static bool Running(string name)
    {
        int self = Process.GetCurrentProcess().Id;
        foreach (Process process in Process.GetProcessesByName(name))
        {
            using (process) if (process.Id != self) return true;
        }
        return false;
    }

    // Only a folder that holds this launcher's install is removed whole.
    private static void Root(CleanupReport report, string root, SafeDelete.Tally tally)
    {
        // No saved or given root means no root removal; a root that does not exist is recorded but
        // neither kept nor removed.
        if (String.IsNullOrEmpty(root)) return;
        report.Root = Path.GetFullPath(root);
        if (!Directory.Exists(report.Root)) return;
        // Policy.Ordinary throwing IOException marks the root as a link.
        try { Policy.Ordinary(report.Root); }
        catch (IOException) { report.RootRefusal = "UNINSTALL_ROOT_LINK"; }
        // A folder counts as an install only with a BaseState folder or the VELRIVIA_TEST_COPY.txt
        // marker; anything else is foreign.
        if (report.RootRefusal == null && !Directory.Exists(Path.Combine(report.Root, "BaseState")) && !File.Exists(Path.Combine(report.Root, "VELRIVIA_TEST_COPY.txt")))
            report.RootRefusal = "UNINSTALL_ROOT_FOREIGN";
        // A refused root is listed as kept and nothing inside it is collected.
        if (report.RootRefusal != null) { report.Kept.Add(report.Root); return; }
        IdentityCleanup.Item(report, report.Root, tally);
    }

    private static void Key(CleanupReport report, string name)
    {
        try
        {
            // The key is opened only to test that it exists and is closed before deletion; a
            // missing key adds nothing to the report.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(name)) if (key == null) return;
            // A preview still lists the key as removed, matching what applying would do.
            if (report.Apply) Registry.CurrentUser.DeleteSubKeyTree(name, false);
            report.Removed.Add(@"HKCU\" + name);
        }
        catch (Exception error) { report.Errors.Add(@"HKCU\" + name + ": " + error.GetType().Name); }
    }
}

/// <summary>
/// Shows what the uninstaller would remove; OK confirms.
/// </summary>
internal sealed class UninstallDialog : Form
{
    /// <summary>
    /// Its state is read through Credentials after the dialog closes.
    /// </summary>
    private readonly CheckBox credentials = new CheckBox();

    internal bool Credentials { get { return credentials.Checked; } }

    internal UninstallDialog(CleanupReport report)
    {
        Text = "Удалить игру и данные"; ClientSize = new Size(560, 420); FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen; MaximizeBox = false; MinimizeBox = false;
        Label intro = new Label { Text = Uninstaller.Summary(report) + "\nЧто будет удалено:", Left = 16, Top = 12, Width = 528, Height = 58 };
        // Removed paths come first, then kept ones with a prefix, one per line.
        List<string> lines = new List<string>(report.Removed);
        foreach (string kept in report.Kept) lines.Add("Останется: " + kept);
        TextBox list = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = String.Join("\r\n", lines.ToArray()), Left = 16, Top = 74, Width = 528, Height = 260 };
        credentials.Text = "Удалить и сохранённый вход (пароль в Windows)"; credentials.SetBounds(16, 342, 528, 24);
        Button ok = new Button { Text = "Удалить", DialogResult = DialogResult.OK, Left = 292, Top = 374, Width = 120, Height = 32 };
        Button cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Left = 424, Top = 374, Width = 120, Height = 32 };
        // Escape or the close button maps to Cancel, so only the OK button confirms.
        CancelButton = cancel;
        Controls.AddRange(new Control[] { intro, list, credentials, ok, cancel });
    }
}

/// <summary>
/// The per-user "Apps" entry whose uninstall button runs this launcher with --uninstall.
/// </summary>
internal static class AppsEntry
{
    internal static string Key { get { return HkcuScope.Software + @"\Microsoft\Windows\CurrentVersion\Uninstall\VelriviaPublicLauncher"; } }

    /// <summary>
    /// Failures are only logged, so a registry error never stops the launcher.
    /// </summary>
    internal static void Register()
    {
        try
        {
            string exe = Application.ExecutablePath;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue("DisplayName", "Velrivia Launcher", RegistryValueKind.String);
                key.SetValue("DisplayVersion", LauncherEndpoints.Version, RegistryValueKind.String);
                key.SetValue("Publisher", "Velrivia", RegistryValueKind.String);
                key.SetValue("InstallLocation", LauncherDirs.Base, RegistryValueKind.String);
                key.SetValue("DisplayIcon", exe, RegistryValueKind.String);
                // The executable path is quoted so a path containing spaces still starts
                // correctly.
                key.SetValue("UninstallString", "\"" + exe + "\" --uninstall", RegistryValueKind.String);
                // These flags leave only the uninstall action for this entry in Apps.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
        catch (Exception error) { LauncherLog.Line("apps entry " + error.GetType().Name); }
    }
}
