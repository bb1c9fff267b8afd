/*
 * Checks runtime CLI commands: pruning attempt folders, copying and selecting a language pack, and
 * the install checks. Pack rebuilds a lang/ru pack beside the test binaries; its manifest lists
 * one file with its size and a hash. The language tests restore or delete what they change in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velrivia.PilotLauncher;
using Xunit;

public class RuntimeTests
{
    [Fact]
    public void PruneAttemptsKeepsTheNewestThree()
    {
        string root = Harness.Temp("prune");
        List<string> attempts = new List<string>();
        // Makes five attempt folders, each 10 minutes older than the one before: index 0 is now
        // and index 4 is 40 minutes ago, so the first three in list order are the newest.
        for (int index = 0; index < 5; index++)
        {
            string dir = Path.Combine(root, "Data", "Attempts", Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow.AddMinutes(-10 * index));
            attempts.Add(dir);
        }
        Harness.Result result = Harness.Cli(null, null, "--cli", "prune-attempts", root);
        Assert.Equal(0, result.Exit);
        Assert.Equal(3, result["kept"]);
        Assert.Equal(2, result["removed"]);
        // Existence follows creation order, so the three newest folders remain and the two oldest
        // are gone.
        Assert.Equal(new[] { true, true, true, false, false }, attempts.Select(Directory.Exists).ToArray());
        // A relative root is refused with INSTALL_INCOMPLETE.
        Assert.Equal("INSTALL_INCOMPLETE", Harness.Cli(null, null, "--cli", "prune-attempts", "relative/dir")["code"]);
    }

    private static string Pack(string hash)
    {
        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang", "ru");
        // Deletes any earlier pack first, so no file from another run stays in the folder.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        byte[] text = DeliveryContract.Utf8.GetBytes("menu.play=Играть\n");
        File.WriteAllBytes(Path.Combine(dir, "ui.txt"), text);
        // With hash null the listed sha256 is Policy.Hash of the real bytes; a given hash replaces
        // it. The slot uk_UA is what shows up below as the -language switch.
        File.WriteAllBytes(Path.Combine(dir, "pack.json"), Harness.Json(new { format = "velrivia-lang-pack-v1", language = "ru", slot = "uk_UA", version = "1", files = new[] { new { name = "ui.txt", size = text.Length, sha256 = hash ?? Policy.Hash(text) } } }));
        return dir;
    }

    [Fact]
    public void LanguagePackIsCopiedOnceAndFollowsTheChosenLanguage()
    {
        string dir = Pack(null);
        try
        {
            Harness.Result first = Harness.Cli(null, null, "--cli", "lang-apply");
            Assert.Equal(true, first["available"]);
            Assert.Equal("ru", first["effective"]);
            Assert.Equal(1, first["copied"]);
            Assert.Contains("-language uk_UA", (string)first["switches"]);
            // The first apply copies ui.txt into the i18n folder under LocalLow; the second apply
            // finds the file already there and skips it.
            Assert.True(File.Exists(Path.Combine(Harness.LocalLow, GameIdentity.CompanyUnderscored, "Outvokrs", "i18n", "ui.txt")));
            Harness.Result second = Harness.Cli(null, null, "--cli", "lang-apply");
            Assert.Equal(0, second["copied"]);
            Assert.Equal(1, second["skipped"]);
            // After lang-set en, apply reports en as effective; lang-set de is rejected with
            // CLI_COMMAND.
            Assert.Equal("en", Harness.Cli(null, null, "--cli", "lang-set", "en")["language"]);
            Harness.Result english = Harness.Cli(null, null, "--cli", "lang-apply");
            Assert.Equal("en", english["effective"]);
            Assert.Equal("CLI_COMMAND", Harness.Cli(null, null, "--cli", "lang-set", "de")["code"]);
        }
        finally { Harness.Cli(null, null, "--cli", "lang-set", "ru"); Directory.Delete(dir, true); }
    }

    [Fact]
    public void LanguagePackWithABadHashStaysEnglish()
    {
        string dir = Pack(new string('0', 64));
        try
        {
            // The listed hash is not the one computed from the file, so the pack is unavailable
            // with reason hash, the effective language falls back to en, and the label marks the
            // pack unavailable.
            Harness.Result result = Harness.Cli(null, null, "--cli", "lang-apply");
            Assert.Equal(false, result["available"]);
            Assert.Equal("hash", result["reason"]);
            Assert.Equal("en", result["effective"]);
            Assert.Equal("Русский (недоступен)", result["lang"]);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void InstallationStopsAtTheNtfsCheckOnThisMachine()
    {
        Harness.Result status = Harness.Cli(null, null, "--cli", "install-status");
        Assert.Equal(true, status["ok"]);
        // 12884901888 is 12 × 1024³ bytes.
        Assert.Equal(12884901888L, Convert.ToInt64(status["required"]));
        Dictionary<string, string> login = Harness.Login(Harness.Account());
        string root = Harness.Temp("ntfs");
        // All four commands stop at the NTFS check for the temp root and return the same code.
        foreach (string command in new[] { "install", "install-status", "data-update", "prepare-runtime" })
            Assert.Equal("BASE_FIXED_NTFS_REQUIRED", Harness.Cli(null, login, "--cli", command, root)["code"]);
    }
}
