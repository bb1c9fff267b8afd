/*
 * Checks delivery of game content, the player data release, the launcher's update channel, and the
 * shop against the test server. Where the test server cannot produce a reply, Harness.Answering
 * serves fixed replies on port 39512 instead. Refusals are expected as an IOException whose
 * message is exactly a code string, which Refused asserts. Several tests share the server's data
 * folder, so any test that moves or adds files there restores or deletes them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Velrivia.PilotLauncher;
using Xunit;

public class DeliveryTests
{
    /// <summary>
    /// Relative install path of content bundles under the install root; served files land here
    /// under their own names.
    /// </summary>
    private const string Folder = "Client/Velrivia_Data/StreamingAssets/aa/StandaloneWindows64/";

    /// <summary>
    /// Asserts the exact refusal code. The generic return only lets callers pass the calls as
    /// Func&lt;T&gt;; its value is always default.
    /// </summary>
    private static T Refused<T>(string code, Func<T> action)
    {
        IOException error = Assert.Throws<IOException>(delegate { action(); });
        Assert.Equal(code, error.Message);
        return default(T);
    }

    [Fact]
    public void ContentIsDownloadedOnceThenKeptAsBuiltin()
    {
        string token = Harness.Token(), root = Harness.Temp("content");
        string[] served = Directory.GetFiles(Path.Combine(Harness.Data, "content"));
        // lastDone starts at -1 so the later check fails if the progress callback never runs.
        long total = served.Sum(f => new FileInfo(f).Length), lastDone = -1;
        Dictionary<string, object> first = ContentRunner.Install(root, token, delegate(long done, long all) { Assert.Equal(total, all); lastDone = done; });
        Assert.Equal(served.Length, first["remoteObjects"]);
        Assert.Equal(0, first["builtinObjects"]);
        Assert.Equal(total, first["transferred"]);
        Assert.Equal(total, lastDone);
        Assert.True(LauncherPaths.ContentComplete(root));
        foreach (string file in served)
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(root, Folder + Path.GetFileName(file))));
        // On the second run, every file is already present and counts as built-in, so nothing is
        // transferred.
        Dictionary<string, object> second = ContentRunner.Install(root, token, null);
        Assert.Equal(0, second["remoteObjects"]);
        Assert.Equal(served.Length, second["builtinObjects"]);
        Assert.Equal(0L, second["transferred"]);
    }

    [Fact]
    public void ContentWhoseHashDiffersIsRefusedAndLeavesNoFile()
    {
        string root = Harness.Temp("corrupt");
        // The manifest lists a hash that the served bytes "hello" do not match.
        Harness.Answering(new Dictionary<string, byte[]>
        {
            { "/game/content/windows-x64/manifest", Harness.Json(new { releaseId = "content-bad", files = new[] { new { path = Folder + "x.bundle", bytes = 5, sha256 = new string('0', 64) } } }) },
            { "/game/content/windows-x64/files/content-bad/" + Folder + "x.bundle", DeliveryContract.Utf8.GetBytes("hello") }
        }, delegate { Refused("CONTENT_HASH", () => ContentRunner.Install(root, "t", null)); });
        // Neither the final file nor its .part download remains, and the install is not marked
        // complete.
        Assert.False(File.Exists(Path.Combine(root, Folder + "x.bundle")));
        Assert.False(File.Exists(Path.Combine(root, Folder + "x.bundle.part")));
        Assert.False(LauncherPaths.ContentComplete(root));
    }

    [Fact]
    public void DataReleaseInstallsAndIsThenCurrent()
    {
        string token = Harness.Token(), root = Harness.Temp("data");
        // The test server's data folder holds the single release file; Check reports its length as
        // Bytes.
        byte[] served = File.ReadAllBytes(Directory.GetFiles(Path.Combine(Harness.Data, "data"))[0]);
        DataOffer before = DataRelease.Check(token, root);
        Assert.False(before.Current);
        Assert.Equal(served.Length, before.Bytes);
        Assert.Equal((long)served.Length, ContentRunner.InstallData(root, token, null)["transferred"]);
        Assert.Equal(served, File.ReadAllBytes(DataRelease.DataFile(root)));
        Assert.True(DataRelease.Check(token, root).Current);
        // Once the installed release is current, a repeat install transfers 0 bytes.
        Assert.Equal(0L, ContentRunner.InstallData(root, token, null)["transferred"]);
    }

    [Fact]
    public void DataInstallRefusals()
    {
        string token = Harness.Token(), root = Harness.Temp("refusals");
        string target = DataRelease.DataFile(root);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // A data file already on disk that did not come from a release is refused and left as it
        // was.
        File.WriteAllText(target, "my own data");
        Refused("PLAYER_DATA_USER_DATA", () => ContentRunner.InstallData(root, token, null));
        Assert.Equal("my own data", File.ReadAllText(target));

        string served = Directory.GetFiles(Path.Combine(Harness.Data, "data"))[0], away = Path.Combine(Harness.Data, "away.dat");
        // Without a served release, Check returns null and install refuses with
        // PLAYER_DATA_RELEASE. The finally block puts the file back for later tests.
        File.Move(served, away);
        try
        {
            Assert.Null(DataRelease.Check(token, root));
            Refused("PLAYER_DATA_RELEASE", () => ContentRunner.InstallData(root, token, null));
        }
        finally { File.Move(away, served); }

        // Removing the user file lets the next install reach the disk space check instead of the
        // user-data refusal.
        File.Delete(target);
        // 1L << 55 is 36,028,797,018,963,968 bytes, larger than the free space, so the install
        // refuses before downloading.
        Harness.Answering(new Dictionary<string, byte[]> { { "/game/data/windows-x64/release", Harness.Json(new { releaseId = "data-huge", bytes = 1L << 55, sha256 = new string('0', 64) }) } },
            delegate { Refused("PLAYER_DATA_DISK_SPACE", () => ContentRunner.InstallData(root, token, null)); });
    }

    /// <summary>
    /// Builds an update zip in the channel folder with one launcher entry whose text is the
    /// version. After unpacking, that text shows which package was applied.
    /// </summary>
    private static string Package(string version)
    {
        string channel = Path.Combine(Harness.Data, "channel"), file = Path.Combine(channel, "update-" + version + ".zip");
        Directory.CreateDirectory(channel);
        using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
        using (StreamWriter writer = new StreamWriter(zip.CreateEntry("VelriviaPublicLauncher.exe").Open())) writer.Write(version);
        return file;
    }

    [Fact]
    public void ChannelOffersOnlyANewerVersionAndSelfUpdateUnpacksIt()
    {
        string channel = Path.Combine(Harness.Data, "channel"), staging = LauncherDirs.Staging;
        // With no channel folder, channel reports unsupported and self-update does nothing.
        if (Directory.Exists(channel)) Directory.Delete(channel, true);
        try
        {
            Assert.Equal(false, Harness.Cli(null, null, "--cli", "channel")["supported"]);
            Assert.Equal(false, Harness.Cli(null, null, "--cli", "self-update")["updated"]);
            // A package with the running version makes the channel supported but offers nothing;
            // only a newer version is offered.
            Package(LauncherEndpoints.Version);
            Harness.Result same = Harness.Cli(null, null, "--cli", "channel");
            Assert.Equal(true, same["supported"]);
            Assert.Equal(false, same["available"]);
            Package("1.1.0-tester.16");
            Harness.Result newer = Harness.Cli(null, null, "--cli", "channel");
            Assert.Equal("1.1.0-tester.16", newer["version"]);
            Assert.EndsWith("/update-1.1.0-tester.16.zip", (string)newer["address"]);
            Harness.Result updated = Harness.Cli(null, null, "--cli", "self-update");
            Assert.Equal(true, updated["updated"]);
            Assert.Equal(staging, updated["address"]);
            Assert.Equal("1.1.0-tester.16", File.ReadAllText(Path.Combine(staging, "VelriviaPublicLauncher.exe")));
            // Unpacking leaves no update-* files in the log folder.
            Assert.Empty(Directory.GetFiles(LauncherDirs.Logs, "update-*"));
        }
        finally { Directory.Delete(channel, true); if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    [Fact]
    public void APackageWhoseHashDiffersIsNotUnpacked()
    {
        byte[] zip = File.ReadAllBytes(Package("9.0.0"));
        // Deleted from the channel folder, so only the fixed-reply server below serves the
        // package.
        File.Delete(Path.Combine(Harness.Data, "channel", "update-9.0.0.zip"));
        // The address carries Policy.ApiPrefix because Answering strips that prefix before
        // matching routes.
        string address = "http://127.0.0.1:39512" + Policy.ApiPrefix + "/launcher/files/update-9.0.0.zip";
        Harness.Answering(new Dictionary<string, byte[]>
        {
            { "/launcher/channel", Harness.Json(new { version = "9.0.0", address, sha256 = new string('0', 64), bytes = zip.Length }) },
            { "/launcher/files/update-9.0.0.zip", zip }
        }, delegate
        {
            ChannelOffer offer = ChannelUpdate.Check();
            Assert.Equal("9.0.0", offer.Version);
            Refused("UPDATE_HASH", () => ChannelUpdate.Apply(offer));
        });
        // A refused package never creates the staging folder.
        Assert.False(Directory.Exists(LauncherDirs.Staging));
        Assert.Empty(Directory.GetFiles(LauncherDirs.Logs, "update-*"));
    }

    [Fact]
    public void VersionOrder()
    {
        // A release ranks above a pre-release of the same version. Numeric identifiers compare as
        // numbers (9 < 15), and an extra identifier ranks after the shorter form.
        Assert.True(ChannelUpdate.Compare("1.2.0", "1.1.0-tester.15") > 0);
        Assert.True(ChannelUpdate.Compare("1.1.0", "1.1.0-tester.15") > 0);
        Assert.True(ChannelUpdate.Compare("1.1.0-tester.9", "1.1.0-tester.15") < 0);
        Assert.True(ChannelUpdate.Compare("1.1.0-tester.15.1", "1.1.0-tester.15") > 0);
        Assert.Equal(0, ChannelUpdate.Compare("1.1.0-tester.15", "1.1.0-tester.15"));
    }

    [Fact]
    public void ShopSellsOnlyWhatTheBalanceCovers()
    {
        string token = Harness.Token();
        Dictionary<string, object> catalog = ChaosShop.Catalog(token);
        // A fresh account holds 500, and the catalog lists three packs.
        Assert.Equal(500, ChaosShop.BalanceOf(catalog));
        Assert.Equal(3, ((System.Collections.ICollection)catalog["packs"]).Count);
        Dictionary<string, object> bought = ChaosShop.Buy(token, "starter");
        Assert.Equal(true, bought["ok"]);
        // Buying "starter" takes the balance from 500 to 380.
        Assert.Equal(380, ChaosShop.BalanceOf(bought));
        // "legend" is refused and the balance stays 380. An unknown pack is refused the same way,
        // and a 43-character token fails at the HTTP level with CHAOS_SHOP_HTTP.
        Dictionary<string, object> refused = ChaosShop.Buy(token, "legend");
        Assert.Equal(false, refused["ok"]);
        Assert.Equal(380, ChaosShop.BalanceOf(ChaosShop.Catalog(token)));
        Assert.Equal(false, ChaosShop.Buy(token, "no-such-pack")["ok"]);
        Refused("CHAOS_SHOP_HTTP", () => ChaosShop.Catalog(new string('a', 43)));
    }

    [Fact]
    public void BalanceMustBeAWholeNumberAndHeadCacheIsDropped()
    {
        // A missing balance, a string, or a fractional decimal all give -1; a whole decimal such
        // as 12.0 gives 12.
        Assert.Equal(-1, ChaosShop.BalanceOf(new Dictionary<string, object>()));
        Assert.Equal(-1, ChaosShop.BalanceOf(new Dictionary<string, object> { { "balance", "500" } }));
        Assert.Equal(-1, ChaosShop.BalanceOf(new Dictionary<string, object> { { "balance", 12.5m } }));
        Assert.Equal(12, ChaosShop.BalanceOf(new Dictionary<string, object> { { "balance", 12.0m } }));
        string root = Harness.Temp("head"), head = Path.Combine(root, "Data", "head.json");
        Directory.CreateDirectory(Path.GetDirectoryName(head));
        File.WriteAllText(head, "{}");
        // Deletes Data/head.json under the root; a null root must not throw.
        ChaosShop.InvalidateHeadCache(root);
        Assert.False(File.Exists(head));
        ChaosShop.InvalidateHeadCache(null);
    }
}
