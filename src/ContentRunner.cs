/*
 * Installs two server-published payloads under a game root: the addressables content listed in a
 * release manifest, and the single game data file of the current data release. Install validates
 * every manifest entry through Entry before fetching anything. It then skips files already on disk
 * with a matching length and hash, and passes the rest to Fetch, which verifies a .part file
 * before moving it over the target. InstallData compares the existing data file with the offer
 * from DataRelease.Offer and refuses to replace a file whose hash is not an admitted static one.
 * DataRelease.Check makes the same offer request but only marks whether the local file is already
 * current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Velrivia.PilotLauncher;

/// <summary>
/// One data release as offered by the server; Current is filled in only by DataRelease.Check and
/// keeps its default false when the offer comes straight from Offer.
/// </summary>
internal sealed class DataOffer
{
    internal string ReleaseId, Sha256;
    internal long Bytes;
    internal bool Current;
}

/// <summary>
/// Content (the addressables folder) and the game data release. Every download goes to a .part
/// file and is moved in only after its length and SHA-256 match.
/// </summary>
internal static class ContentRunner
{
    /// <summary>
    /// Entry requires every manifest path to begin with this prefix, compared ordinally; the
    /// trailing slash stops a sibling folder whose name merely starts the same way from passing.
    /// </summary>
    private const string Folder = "Client/Velrivia_Data/StreamingAssets/aa/StandaloneWindows64/";

    /// <summary>
    /// Returns the bytes actually downloaded, the counts of downloaded and already-present files,
    /// and the elapsed milliseconds. progress gets cumulative bytes against the manifest total, and
    /// skipped files count toward it.
    /// </summary>
    internal static Dictionary<string, object> Install(string root, string token, Action<long, long> progress)
    {
        Stopwatch clock = Stopwatch.StartNew();
        int status;
        Dictionary<string, object> manifest = LauncherHttp.Json("GET", "/game/content/windows-x64/manifest", token, null, "CONTENT_HTTP", out status);
        if (status != 200) throw new IOException("CONTENT_HTTP");
        object value;
        string releaseId = manifest.TryGetValue("releaseId", out value) ? value as string : null;
        // The releaseId must match ReleasePattern and files must be a collection; a string is also
        // enumerable (as characters), so it is excluded explicitly.
        if (!Policy.ReleasePattern.IsMatch(releaseId ?? "") || !manifest.TryGetValue("files", out value) || !(value is IEnumerable) || value is string) throw new IOException("CONTENT_MANIFEST");
        List<ReleaseFile> files = new List<ReleaseFile>();
        // Entry throws on the first bad entry, so a manifest with any invalid item downloads
        // nothing.
        foreach (object item in (IEnumerable)value) files.Add(Entry(item as Dictionary<string, object>));
        // The total is fixed before any transfer so progress always has the same denominator.
        long total = files.Sum(f => f.bytes), done = 0, transferred = 0;
        int remote = 0, builtin = 0;
        foreach (ReleaseFile file in files)
        {
            string target = Policy.Child(root, file.path);
            // The cheap length test runs before hashing; a present file with the right size and
            // hash is counted as built in and not fetched.
            if (File.Exists(target) && new FileInfo(target).Length == file.bytes && FileVerify.HashIs(target, file.sha256)) builtin++;
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // before holds the bytes finished ahead of this file, because the callback runs
                // later while done changes: with 5000 done and 1000 copied it reports 6000 of
                // total.
                long before = done;
                // Each path segment is escaped on its own so the slashes stay separators, e.g. "a
                // b/c" becomes "a%20b/c".
                string route = "/game/content/windows-x64/files/" + releaseId + "/" + String.Join("/", file.path.Split('/').Select(Uri.EscapeDataString).ToArray());
                Fetch(LauncherHttp.Address(route), token, target, file.bytes, file.sha256, "CONTENT_HTTP", "CONTENT_HASH", delegate(long copied) { if (progress != null) progress(before + copied, total); });
                remote++;
                transferred += file.bytes;
            }
            done += file.bytes;
            if (progress != null) progress(done, total);
        }
        // Written last, so LauncherPaths.ContentComplete turns true only after every file matched.
        string complete = Policy.Child(root, "Data/ContentStore/complete-" + releaseId + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(complete));
        // The marker records the release id, the file count and the total bytes of the manifest.
        File.WriteAllText(complete, DeliveryContract.Json.Serialize(new { complete = true, releaseId, files = files.Count, bytes = total }), DeliveryContract.Utf8);
        return new Dictionary<string, object> { { "transferred", transferred }, { "remoteObjects", remote }, { "builtinObjects", builtin }, { "elapsedMs", clock.ElapsedMilliseconds } };
    }

    /// <summary>
    /// A missing release (404 from Offer) is an error here, since there is nothing to install. The
    /// receipt reports 0 transferred when the file already matches, otherwise the full release
    /// size.
    /// </summary>
    internal static Dictionary<string, object> InstallData(string root, string token, Action<long, long> progress)
    {
        DataOffer offer = DataRelease.Offer(token);
        if (offer == null) throw new IOException("PLAYER_DATA_RELEASE");
        string target = DataRelease.DataFile(root);
        if (File.Exists(target))
        {
            string hash = Policy.HashFile(target);
            if (hash == offer.Sha256 && new FileInfo(target).Length == offer.Bytes) return Receipt(offer, 0);
            // Only the shipped static data may be replaced; anything else is the user's and stays.
            if (!PlayerHost.AdmittedStatic1653Hash(hash)) throw new IOException("PLAYER_DATA_USER_DATA");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // Free space is checked against the whole release size before anything is written.
        if (DiskBudget.Free(target) < offer.Bytes) throw new IOException("PLAYER_DATA_DISK_SPACE");
        string route = "/game/data/windows-x64/files/" + offer.ReleaseId;
        // Unlike Install, progress here counts only this one file against its own size.
        Fetch(LauncherHttp.Address(route), token, target, offer.Bytes, offer.Sha256, "PLAYER_DATA_HTTP", "PLAYER_DATA_HASH", delegate(long copied) { if (progress != null) progress(copied, offer.Bytes); });
        return Receipt(offer, offer.Bytes);
    }

    private static Dictionary<string, object> Receipt(DataOffer offer, long transferred)
    {
        return new Dictionary<string, object> { { "transferred", transferred }, { "releaseId", offer.ReleaseId } };
    }

    /// <summary>
    /// Downloads into target plus ".part", requires the exact length and SHA-256, then puts the
    /// file in place. The finally removes a leftover .part after any failure; after a successful
    /// move it is already gone, and a failed delete is swallowed so it cannot hide the original
    /// exception.
    /// </summary>
    private static void Fetch(string address, string token, string target, long bytes, string sha256, string httpCode, string hashCode, Action<long> progress)
    {
        string part = target + ".part";
        try
        {
            LauncherHttp.Download(address, token, part, bytes, httpCode, progress);
            if (new FileInfo(part).Length != bytes || Policy.HashFile(part) != sha256) throw new IOException(hashCode);
            // File.Move will not overwrite an existing file, so the old one is deleted first; its
            // attributes are reset because a read-only file cannot be deleted.
            if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
            File.Move(part, target);
        }
        finally { try { if (File.Exists(part)) File.Delete(part); } catch (Exception) { } }
    }

    /// <summary>
    /// A null map (an item that is not a JSON object) or a missing key fails as CONTENT_MANIFEST.
    /// Zero-byte files pass the size check here.
    /// </summary>
    private static ReleaseFile Entry(Dictionary<string, object> map)
    {
        object path, sha256, bytes;
        if (map == null || !map.TryGetValue("path", out path) || !map.TryGetValue("sha256", out sha256) || !map.TryGetValue("bytes", out bytes)) throw new IOException("CONTENT_MANIFEST");
        ReleaseFile file = new ReleaseFile { path = path as string, sha256 = sha256 as string, bytes = Whole(bytes) };
        // Content may only land in the addressables folder that the signed base leaves out.
        if (file.path == null || !file.path.StartsWith(Folder, StringComparison.Ordinal) || !Policy.HashPattern.IsMatch(file.sha256 ?? "") || file.bytes < 0 || file.bytes > Policy.MaxFileBytes) throw new IOException("CONTENT_MANIFEST");
        Policy.RelativePath(file.path);
        return file;
    }

    /// <summary>
    /// Converts a JSON number to long; null, a string, or a value Convert rejects gives -1, which
    /// the callers' range checks then refuse. A fractional 12.7 is rounded to 13.
    /// </summary>
    internal static long Whole(object value)
    {
        try { return value == null || value is string ? -1 : Convert.ToInt64(value, CultureInfo.InvariantCulture); } catch (Exception) { return -1; }
    }
}

/// <summary>
/// The game data release: the static data file that PlayerHost.InstallStaticData reads.
/// </summary>
internal static class DataRelease
{
    /// <summary>
    /// Fetches the same offer as Offer and sets Current only when the data file exists with the
    /// offered length and hash; nothing is downloaded.
    /// </summary>
    internal static DataOffer Check(string token, string root)
    {
        DataOffer offer = Offer(token);
        if (offer == null) return null;
        string file = DataFile(root);
        offer.Current = File.Exists(file) && new FileInfo(file).Length == offer.Bytes && FileVerify.HashIs(file, offer.Sha256);
        return offer;
    }

    // null when the server has no release (404).
    internal static DataOffer Offer(string token)
    {
        int status;
        Dictionary<string, object> map = LauncherHttp.Json("GET", "/game/data/windows-x64/release", token, null, "PLAYER_DATA_HTTP", out status);
        if (status == 404) return null;
        if (status != 200) throw new IOException("PLAYER_DATA_HTTP");
        object releaseId, bytes, sha256;
        map.TryGetValue("releaseId", out releaseId); map.TryGetValue("bytes", out bytes); map.TryGetValue("sha256", out sha256);
        DataOffer offer = new DataOffer { ReleaseId = releaseId as string, Bytes = ContentRunner.Whole(bytes), Sha256 = sha256 as string };
        // A size of 0 is accepted, while the -1 that Whole returns for a missing or non-numeric
        // size is rejected.
        if (!Policy.ReleasePattern.IsMatch(offer.ReleaseId ?? "") || !Policy.HashPattern.IsMatch(offer.Sha256 ?? "") || offer.Bytes < 0) throw new IOException("PLAYER_DATA_RELEASE");
        return offer;
    }

    internal static string DataFile(string root) { return Policy.Child(root, "LocalLow/OVK.T062/Obvaren/static_data/static-data.0.62.1653.dat"); }
}
