/*
 * Checks the uninstall command in preview and apply modes, covering registry keys, the install
 * root, a foreign root, a running game, and cleanup of old LocalLow identities. Install makes a
 * temp root that contains BaseState, and List reads a JSON array field as strings.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class UninstallTests
{
    /// <summary>
    /// Casts the array stored at key to strings; the value must be enumerable.
    /// </summary>
    private static string[] List(Harness.Result result, string key) { return ((IEnumerable)result[key]).Cast<string>().ToArray(); }

    private static string Install()
    {
        // A root with a BaseState folder is removed on apply, while the root in
        // ARootWithoutALauncherInstallIsKept has no BaseState and is kept.
        string root = Harness.Temp("installed");
        Directory.CreateDirectory(Path.Combine(root, "BaseState"));
        return root;
    }

    [Fact]
    public void PreviewListsWhatGoesAndRemovesNothing()
    {
        // lang-set ru runs first, so launcher settings are written before the preview lists the
        // HKCU key.
        Harness.Cli(null, null, "--cli", "lang-set", "ru");
        string root = Install();
        Harness.Result preview = Harness.Cli(null, null, "--cli", "uninstall", "--root", root);
        Assert.Equal(false, preview["apply"]);
        // The registry root name comes from VELRIVIA_PT1_HKCU_SOFTWARE, so the expected key is
        // built from that variable.
        Assert.Contains(@"HKCU\" + Environment.GetEnvironmentVariable("VELRIVIA_PT1_HKCU_SOFTWARE") + @"\Velrivia\PublicLauncher", List(preview, "removed"));
        Assert.Contains(root, List(preview, "removed"));
        Assert.True(Directory.Exists(root));
        // A second preview returns the same removed list and the root still exists, so a preview
        // changes nothing.
        Assert.Equal(preview.Json["removed"], Harness.Cli(null, null, "--cli", "uninstall", "--root", root).Json["removed"]);
    }

    [Fact]
    public void ApplyRemovesTheLauncherSettingsAndTheAppsEntry()
    {
        Harness.Cli(null, null, "--cli", "lang-set", "ru");
        AppsEntry.Register();
        string root = Install();
        string apps = @"HKCU\" + AppsEntry.Key;
        Assert.Contains(apps, List(Harness.Cli(null, null, "--cli", "uninstall", "--root", root), "removed"));
        // --uninstall --yes applies the removal: the apps entry is listed and the root is deleted.
        Harness.Result done = Harness.Cli(null, null, "--uninstall", "--yes", "--root", root);
        Assert.Equal(true, done["apply"]);
        Assert.Contains(apps, List(done, "removed"));
        Assert.False(Directory.Exists(root));
        // A new preview after the apply lists neither the apps entry nor the launcher key, so both
        // were removed.
        Harness.Result after = Harness.Cli(null, null, "--cli", "uninstall", "--root", root);
        Assert.DoesNotContain(apps, List(after, "removed"));
        Assert.DoesNotContain(@"HKCU\" + Uninstaller.LauncherKey, List(after, "removed"));
    }

    [Fact]
    public void ARootWithoutALauncherInstallIsKept()
    {
        string root = Harness.Temp("foreign");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "mine");
        // Even with --yes, a root without BaseState is refused as UNINSTALL_ROOT_FOREIGN, listed
        // under kept, and its files stay.
        Harness.Result done = Harness.Cli(null, null, "--cli", "uninstall", "--yes", "--root", root);
        Assert.Equal("UNINSTALL_ROOT_FOREIGN", done["rootRefusal"]);
        Assert.Contains(root, List(done, "kept"));
        Assert.True(File.Exists(Path.Combine(root, "notes.txt")));
    }

    [Fact]
    public void ARunningGameStopsTheUninstall()
    {
        string game = Path.Combine(Harness.Temp("game"), "Velrivia");
        // A copy of /bin/sleep named Velrivia runs for 30 seconds as the game process; uninstall
        // must fail with GAME_RUNNING, exit 1 and keep the root, and finally kills the process.
        File.Copy("/bin/sleep", game);
        Process.Start(new ProcessStartInfo("chmod", "+x \"" + game + "\"") { UseShellExecute = false }).WaitForExit();
        string root = Install();
        using (Process running = Process.Start(new ProcessStartInfo(game, "30") { UseShellExecute = false }))
        {
            try
            {
                Harness.Result refused = Harness.Cli(null, null, "--cli", "uninstall", "--yes", "--root", root);
                Assert.Equal(1, refused.Exit);
                Assert.Equal("GAME_RUNNING", refused["code"]);
                Assert.True(Directory.Exists(root));
            }
            finally { running.Kill(); }
        }
    }

    [Fact]
    public void OnlyOldIdentitiesAreCleanedAfterASession()
    {
        // Both the plain and the underscored company names count as current.
        Assert.True(GameIdentity.IsCurrentCompany(GameIdentity.Company));
        Assert.True(GameIdentity.IsCurrentCompany(GameIdentity.CompanyUnderscored));
        string current = Path.Combine(Harness.LocalLow, GameIdentity.Company, GameIdentity.Product);
        string old = Path.Combine(Harness.LocalLow, "JALDANO.T061", GameIdentity.Product);
        string foreign = Path.Combine(Harness.LocalLow, "OtherVendor", GameIdentity.Product);
        foreach (string dir in new[] { current, old, foreign }) Directory.CreateDirectory(dir);
        // RemoveOld(true) deletes only the old company's folder: the current and other-vendor
        // folders stay, and report.Removed lists the deleted path.
        CleanupReport report = IdentityCleanup.RemoveOld(true);
        Assert.True(Directory.Exists(current));
        Assert.True(Directory.Exists(foreign));
        Assert.False(Directory.Exists(old));
        Assert.Contains(old, report.Removed);
    }
}
