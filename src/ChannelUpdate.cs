using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Velrivia.PilotLauncher;

internal sealed class ChannelOffer
{
    internal string Version, Address, MirrorAddress, Sha256;
    internal long Bytes;
}

/// <summary>
/// The launcher's own update channel. A package is unpacked into staging only after its length
/// and SHA-256 match the offer; the channel never replaces the running launcher itself.
/// </summary>
internal static class ChannelUpdate
{
    // The channel answer, or null when the server publishes none (404).
    internal static Dictionary<string, object> Fetch()
    {
        int status;
        Dictionary<string, object> map = LauncherHttp.Json("GET", "/launcher/channel", null, null, "UPDATE_HTTP", out status);
        if (status == 404) return null;
        if (status != 200) throw new IOException("UPDATE_HTTP");
        return map;
    }

    // An offer only for a version newer than this launcher.
    internal static ChannelOffer Check()
    {
        Dictionary<string, object> map = Fetch();
        if (map == null) return null;
        object version, address, mirror, sha256, bytes;
        map.TryGetValue("version", out version); map.TryGetValue("address", out address); map.TryGetValue("mirrorAddress", out mirror);
        map.TryGetValue("sha256", out sha256); map.TryGetValue("bytes", out bytes);
        ChannelOffer offer = new ChannelOffer { Version = version as string, Address = address as string, MirrorAddress = mirror as string, Sha256 = sha256 as string, Bytes = ContentRunner.Whole(bytes) };
        UpdateHygiene.PackageName(offer.Version);
        if (!Allowed(offer.Address) || (offer.MirrorAddress != null && !Allowed(offer.MirrorAddress)) || !Policy.HashPattern.IsMatch(offer.Sha256 ?? "") || offer.Bytes < 1 || offer.Bytes > Policy.MaxFileBytes) throw new IOException("UPDATE_OFFER");
        return Compare(offer.Version, LauncherEndpoints.Version) > 0 ? offer : null;
    }

    // Downloads into Logs, checks, unpacks into staging and returns the staging path.
    internal static string Apply(ChannelOffer offer)
    {
        Directory.CreateDirectory(LauncherDirs.Logs);
        string part = Path.Combine(LauncherDirs.Logs, UpdateHygiene.PackageName(offer.Version) + ".part");
        try
        {
            try { LauncherHttp.Download(offer.Address, null, part, offer.Bytes, "UPDATE_HTTP", null); }
            catch (IOException) { if (String.IsNullOrEmpty(offer.MirrorAddress)) throw; LauncherHttp.Download(offer.MirrorAddress, null, part, offer.Bytes, "UPDATE_HTTP", null); }
            if (new FileInfo(part).Length != offer.Bytes || Policy.HashFile(part) != offer.Sha256) throw new IOException("UPDATE_HASH");
            string staging = LauncherDirs.Staging;
            // A staging folder that could not be removed is never unpacked over.
            UpdateHygiene.RemoveStaging(staging);
            if (Directory.Exists(staging)) throw new IOException("UPDATE_STAGING");
            ZipFile.ExtractToDirectory(part, staging);
            return staging;
        }
        finally { try { if (File.Exists(part)) File.Delete(part); } catch (Exception) { } }
    }

    // Packages come over https, or from the accepted loopback origin itself.
    private static bool Allowed(string address)
    {
        return address != null && (address.StartsWith("https://", StringComparison.Ordinal) || (LauncherEndpoints.Loopback && address.StartsWith(Policy.Origin + "/", StringComparison.Ordinal)));
    }

    /// <summary>
    /// 1.2.0 > 1.1.0 > 1.1.0-tester.15 > 1.1.0-tester.9: the dotted core first, then a release
    /// above its pre-releases, then the pre-release parts one by one.
    /// </summary>
    internal static int Compare(string left, string right)
    {
        int leftDash = left.IndexOf('-'), rightDash = right.IndexOf('-');
        string[] a = (leftDash < 0 ? left : left.Substring(0, leftDash)).Split('.'), b = (rightDash < 0 ? right : right.Substring(0, rightDash)).Split('.');
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++) { int c = Part(i < a.Length ? a[i] : "0", i < b.Length ? b[i] : "0"); if (c != 0) return c; }
        if (leftDash < 0 || rightDash < 0) return (leftDash < 0 ? 1 : 0) - (rightDash < 0 ? 1 : 0);
        a = left.Substring(leftDash + 1).Split('.'); b = right.Substring(rightDash + 1).Split('.');
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) { int c = Part(a[i], b[i]); if (c != 0) return c; }
        return a.Length.CompareTo(b.Length);
    }

    private static int Part(string a, string b)
    {
        long x, y;
        bool numericA = long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out x), numericB = long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out y);
        if (numericA && numericB) return x.CompareTo(y);
        if (numericA != numericB) return numericA ? -1 : 1;
        return String.CompareOrdinal(a, b);
    }
}
