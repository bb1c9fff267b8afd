/*
 * Checks a signed release manifest for the portable Windows base install, chooses and validates a
 * local install folder, and supplies base file bytes from either a local directory or an HTTPS
 * service. Verify opens the envelope with an embedded RSA public key. It then requires the
 * manifest's install proof to match fixed constants and to agree with a recomputed Inventory hash
 * of the file list. Both IBaseFiles sources copy one file from a byte offset into an output
 * stream. The HTTPS source keeps a per-instance range mode that decides between one ranged
 * response and parallel fixed-size slices. Every check fails through Need, which throws an
 * IOException whose message is a short code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
namespace Velrivia.PilotLauncher
{
    /// <summary>
    /// Holds the fixed values a base manifest must match, and the rules for where a base may be
    /// installed.
    /// </summary>
    public static class BaseContract
    {
        public const string CommonRelease = "first-game-base-1621-20261105", PublicKeySha256 = "a85e9483e5aa26742cd98f8146fd0da924f83b99fd7301067866c80f359dc229";
        public const long RequiredContentBytes = 8021519181L, TemporaryReserveBytes = 1073741824L;
        /// <summary>
        /// Built on each access from Policy.ApiPrefix, so it follows that prefix.
        /// </summary>
        public static string ManifestRoute { get { return Policy.ApiPrefix + "/game/base/windows-x64/manifest"; } }
        public static void Need(bool value, string code) { if (!value) throw new IOException(code); }
        /// <summary>
        /// Hashes a canonical text of the file list: files are sorted by ordinal path, and each
        /// becomes "path NUL bytes NUL sha256" plus a newline. Sorting makes the hash independent
        /// of input order, and the invariant culture keeps digits the same on every locale. For
        /// example, a file "Client/a" of 10 bytes gives the line "Client/a\010\0&lt;hash&gt;\n".
        /// </summary>
        public static string Inventory(IEnumerable<ReleaseFile> files)
        {
            var lines = new StringBuilder();
            foreach (ReleaseFile f in files.OrderBy(v => v.path, StringComparer.Ordinal)) lines.Append(f.path).Append('\0').Append(f.bytes.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\0').Append(f.sha256).Append('\n');
            return Policy.Hash(DeliveryContract.Utf8.GetBytes(lines.ToString()));
        }
        /// <summary>
        /// Signature and time checks happen inside VerifiedRelease.Verify. The checks that follow
        /// add base-specific layers, each with its own failure code: role, inventory binding, file
        /// placement and pinned binary hashes.
        /// </summary>
        public static VerifiedRelease Verify(byte[] envelope, DateTime now, bool installed)
        {
            var v = VerifiedRelease.Verify(envelope, "<RSAKeyValue><Modulus>w5MfGlteuztCxCAQIcBp/J44dnnSLDdp4V4WVsmkdAlZejRTFnf0Bf3i18VTJAq9+a1kfDjXEbdbuBk0mgKynRY7n0shVd1fW8cL0Z6dR23ptJJQKdzvFS7te17G7ZmpHts/Tl4yvFVWwtVJ1X+bXER98cDZkNlVbcSLvbaAwC30tAfWGxKlyuMBYjXkIFhUNydFA53zpUYyw1e9QQcuvMO/R5kvz2L72bG8x4k0YmUfme8RPALVOYx2svveknfbUmOQMCQ2A+fGP/Zxw8x4CumFcyvSC/WFobMxCmtaRvAfEI/B1bK2lRDPCWG/4uqS6PBNZ7FUq1L9QwhWVvL/laJcXObKHx8X9EMifCJ5xXnqnJiaydiFh76uG7i4FgFFLqd7s71kmKLwyqhQ/lovYPIokqqLt37wRr75HXCwXcFnp+bmQgUq+lcGFUdHjfEIDo7Md54UF0L/SPjNVfIek7c5fdmdzgt/RxjefD6TB5dSoSmXNHUUKtEEOd3qbsxZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", now, installed);
            ReleaseManifest m = v.Manifest;
            BaseInstallationProof b = m.baseInstallation;
            // The proof must declare a base-only, content-requiring build that forbids gameplay
            // and names this publisher key. A null source envelope hash is tested as an empty
            // string rather than throwing.
            Need(m.clientKind == "velrivia-portable-base" && b != null && b.format == "velrivia-base-install-v1" && b.platform == "windows-x64" && b.commonReleaseId == CommonRelease && b.nativeVersion == "0.62.1621" && b.nativeFormat == "0.62.1598" && b.baseOnly && !b.gameplayAllowed && b.contentRequired && b.factoryRequired && b.publisherKeySha256 == PublicKeySha256 && Policy.HashPattern.IsMatch(b.sourceProgramEnvelopeSha256 ?? ""), "BASE_MANIFEST_ROLE");
            // Count, total size and inventory hash are recomputed from the listed files, so any
            // change to the file list no longer matches the signed proof.
            Need(m.distribution == null && m.qualification == null && b.fileCount == m.files.Count && b.totalBytes == m.files.Sum(f => f.bytes) && b.inventorySha256 == Inventory(m.files), "BASE_INVENTORY_BINDING");
            // Every file must lie under Client/ but outside the StreamingAssets
            // aa/StandaloneWindows64 folder, except for the single path Tools/node.exe.
            Need(m.entryPoint == "Client/Velrivia.exe" && m.files.All(f => (f.path.StartsWith("Client/", StringComparison.Ordinal) && !f.path.StartsWith("Client/Velrivia_Data/StreamingAssets/aa/StandaloneWindows64/", StringComparison.Ordinal)) || f.path == "Tools/node.exe"), "BASE_FILE_ROLE");
            // Both named paths must be present with exactly these SHA-256 values.
            Need(m.files.Any(f => f.path == "Tools/node.exe" && f.sha256 == "c22d1c59a1f767a1ed0178445a027f2257d318c55430fc819d48f269586822b7") && m.files.Any(f => f.path == "Client/GameAssembly.dll" && f.sha256 == "cf7c7ea3a836c0703b520956ee0b5ccc31f31f1f5516464f70375c2bc91b91fa"), "BASE_TRUSTED_BINARIES");
            return v;
        }
        /// <summary>
        /// True when root equals parent or lies below it, compared case-insensitively. The
        /// separator is appended before the prefix test, so "C:\ProgramData2" is not treated as
        /// inside "C:\ProgramData". An empty parent, as GetFolderPath returns for a folder absent
        /// on this machine, never matches.
        /// </summary>
        static bool Within(string root, string parent) { if (string.IsNullOrEmpty(parent)) return false; parent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar); return root.Equals(parent, StringComparison.OrdinalIgnoreCase) || root.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Compares only drive roots, so any folder on the same drive as the system directory
        /// counts.
        /// </summary>
        public static bool SystemVolume(string value) { return Path.GetPathRoot(Path.GetFullPath(value)).Equals(Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Sets a floor of 12 GiB. For example, 5 GiB missing gives 12884901888, while 20 GiB
        /// missing gives 20 GiB. Negative input throws.
        /// </summary>
        public static long RequiredFreeBytes(long missingBaseBytes) { Need(missingBaseBytes >= 0, "BASE_SPACE_INPUT"); return missingBaseBytes <= 12884901888L ? 12884901888L : missingBaseBytes; }
        public static string SuggestedRoot()
        {
            // Picks the ready, fixed NTFS drive with the most free space. On a tie, the drive seen
            // first is kept.
            DriveInfo best = null; foreach (DriveInfo d in DriveInfo.GetDrives()) if (d.IsReady && d.DriveType == DriveType.Fixed && d.DriveFormat == "NTFS" && (best == null || d.AvailableFreeSpace > best.AvailableFreeSpace)) best = d;
            // With no such drive, falls back to Velrivia\Games\Velrivia under the user's local
            // application data.
            return best == null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velrivia", "Games", "Velrivia") : Path.Combine(best.Name, "Games", "Velrivia");
        }
        public static string Root(string value) { return Root(value, false); }
        /// <summary>
        /// Returns a normalized full path with no trailing separator, or throws with the code of
        /// the first rule it breaks.
        /// </summary>
        public static string Root(string value, bool systemVolumeChosen)
        {
            // Rejects relative paths and paths starting with a double backslash before any
            // normalization.
            Need(!string.IsNullOrWhiteSpace(value) && Path.IsPathRooted(value) && !value.StartsWith(@"\\", StringComparison.Ordinal), "BASE_LOCAL_ROOT_REQUIRED");
            string r = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar); DriveInfo d = new DriveInfo(Path.GetPathRoot(r)); Need(d.DriveType == DriveType.Fixed && d.DriveFormat == "NTFS", "BASE_FIXED_NTFS_REQUIRED");
            // A bare drive root trims to something like "D:", which is shorter than "D:\". It is
            // replaced by Games\Velrivia on that drive.
            if (r.Length <= d.Name.Length) r = Path.Combine(d.Name, "Games", "Velrivia");
            // Checked again after the drive-root substitution. The part after the drive name is
            // passed to Policy.RelativePath with forward slashes. Its return value is not used, so
            // here it acts only as a check.
            Need(r.Length > d.Name.Length && !File.Exists(r), "BASE_ROOT_REQUIRED"); Policy.RelativePath(r.Substring(d.Name.Length).Replace('\\', '/'));
            // The last entry resolves through "..", for example C:\ProgramData\..\Users\Public,
            // which Within normalizes to C:\Users\Public.
            foreach (string system in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "..", "Users", "Public") }) Need(!Within(r, system), "BASE_SYSTEM_OR_SHARED_ROOT");
            if (systemVolumeChosen) SystemVolume(r); Policy.Ordinary(r); return r;
        }
    }
    public sealed class LocalBaseFiles : IBaseFiles
    {
        readonly string root;
        /// <summary>
        /// The root is normalized and checked once, and every later CopyAt resolves paths beneath
        /// it.
        /// </summary>
        public LocalBaseFiles(string directory) { root = Path.GetFullPath(directory); Policy.Ordinary(root); BaseContract.Need(Directory.Exists(root), "BASE_SOURCE_MISSING"); }
        public void CopyAt(string releaseId, ReleaseFile file, long offset, Stream output)
        {
            // Policy.Child resolves the manifest path under root before the file is opened.
            string p = Policy.Child(root, file.path); DeliveryContract.OrdinaryFile(p);
            // The file on disk must have exactly the manifest length. An offset equal to that
            // length is allowed and copies nothing. Bytes from the offset to the end are copied in
            // 64 KiB chunks.
            using (FileStream s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read)) { BaseContract.Need(s.Length == file.bytes && offset >= 0 && offset <= s.Length, "BASE_SOURCE_LENGTH"); s.Position = offset; byte[] b = new byte[65536]; int n; while ((n = s.Read(b, 0, b.Length)) != 0) output.Write(b, 0, n); }
        }
    }
    public sealed class HttpsBaseFiles : IBaseFiles
    {
        /// <summary>
        /// boundedRange is three-state: 0 means not yet probed, 1 means download in slices, and -1
        /// means use one ranged response. TspuSlice is 12288 bytes, so a window of 1024 slices is
        /// 12 MiB.
        /// </summary>
        public const int TspuSlice = 12288; const int SliceWorkers = 16, SliceRetries = 3, SliceWindow = 1024; readonly string origin, token; readonly bool localStage; int boundedRange;
        public HttpsBaseFiles(string bearer) : this(Policy.Origin, bearer, false) { }
        public HttpsBaseFiles(string stageOrigin, string bearer, bool stage)
        {
            BaseContract.Need(bearer != null && Regex.IsMatch(bearer, "^[A-Za-z0-9_-]{43}$"), "BASE_AUTH_REQUIRED"); Uri u = new Uri(stageOrigin, UriKind.Absolute); bool stageShape = u.Scheme == "http" && u.Host == "127.0.0.1" && u.Port == 39511 && u.AbsolutePath == "/" && u.Query == "" && u.UserInfo == "" && u.Fragment == ""; BaseContract.Need(stageOrigin == Policy.Origin && u.Scheme == "https" || (stage && stageShape), "BASE_ORIGIN"); origin = stageOrigin.TrimEnd('/'); token = bearer; localStage = stage; boundedRange = localStage || u.Scheme != "https" ? -1 : 0;
        }
        /// <summary>
        /// TLS 1.2 is set process-wide on ServicePointManager. Redirects, proxy and compression are
        /// all off, so byte counts match the raw file. Keep-alive is on only for the local stage.
        /// </summary>
        HttpWebRequest Create(string route) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; var r = (HttpWebRequest)WebRequest.Create(origin + route); r.Method = "GET"; r.AllowAutoRedirect = false; r.Proxy = null; r.Timeout = 30000; r.ReadWriteTimeout = 30000; r.AutomaticDecompression = DecompressionMethods.None; r.Headers[HttpRequestHeader.Authorization] = "Bearer " + token; r.Headers[HttpRequestHeader.AcceptEncoding] = "identity"; r.KeepAlive = localStage; return r; }
        HttpWebResponse Open(string route, long offset, long total)
        {
            // An offset above zero requests an open-ended range from that byte.
            HttpWebRequest r = Create(route); if (offset > 0) r.AddRange(offset); var s = (HttpWebResponse)r.GetResponse();
            try
            {
                BaseContract.Need(string.IsNullOrEmpty(s.ContentEncoding) && s.Headers[HttpResponseHeader.Location] == null, "BASE_REDIRECT_OR_ENCODING"); BaseContract.Need((int)s.StatusCode == (offset > 0 ? 206 : 200), "BASE_HTTP_STATUS");
                // For example, total 1000 and offset 400 require Content-Length 600 and exactly
                // "bytes 400-999/1000".
                if (total >= 0) { BaseContract.Need(s.ContentLength == total - offset, "BASE_HTTP_LENGTH"); if (offset > 0) BaseContract.Need(s.Headers[HttpResponseHeader.ContentRange] == "bytes " + offset + "-" + (total - 1) + "/" + total, "BASE_HTTP_RANGE"); }
                else { BaseContract.Need(s.ContentLength >= 1 && s.ContentLength <= 4194304 && (s.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase), "BASE_MANIFEST_RESPONSE"); }
                return s;
            }
            catch { s.Close(); throw; }
        }
        void ProbeBoundedRange(string route, long total)
        {
            // Probes at most once per instance. A stage instance, or a first file shorter than one
            // slice, settles the mode to -1 without a request, and that choice is kept for later
            // files.
            if (boundedRange != 0 || localStage || total < TspuSlice) { if (boundedRange == 0) boundedRange = -1; return; }
            HttpWebResponse response = null;
            try
            {
                // Asks for bytes 0-12287 and reads only the headers. Slicing is enabled only if
                // the server returns exactly that bounded 206 range.
                HttpWebRequest r = Create(route); r.AddRange(0, TspuSlice - 1); response = (HttpWebResponse)r.GetResponse();
                bool ok = response.StatusCode == HttpStatusCode.PartialContent && response.ContentLength == TspuSlice && string.IsNullOrEmpty(response.ContentEncoding) && response.Headers[HttpResponseHeader.Location] == null && (response.Headers[HttpResponseHeader.ContentRange] ?? "").StartsWith("bytes 0-" + (TspuSlice - 1) + "/", StringComparison.Ordinal);
                boundedRange = ok ? 1 : -1;
            }
            catch (WebException e) { HttpWebResponse failed = e.Response as HttpWebResponse; if (failed != null) failed.Close(); boundedRange = -1; }
            finally { if (response != null) response.Close(); }
        }
        /// <summary>
        /// Makes up to SliceRetries attempts. Any failure in an attempt is recorded and retried,
        /// including a status, length or range mismatch or a short body. Only the last error is
        /// thrown.
        /// </summary>
        byte[] FetchSlice(string route, long start, long end, long total)
        {
            Exception last = null;
            for (int attempt = 0; attempt < SliceRetries; attempt++)
            {
                HttpWebResponse response = null;
                try
                {
                    HttpWebRequest r = Create(route); r.KeepAlive = false; r.AddRange(start, end); response = (HttpWebResponse)r.GetResponse();
                    BaseContract.Need(response.StatusCode == HttpStatusCode.PartialContent && string.IsNullOrEmpty(response.ContentEncoding) && response.Headers[HttpResponseHeader.Location] == null, "BASE_HTTP_STATUS");
                    long count = end - start + 1; BaseContract.Need(response.ContentLength == count, "BASE_HTTP_LENGTH"); BaseContract.Need(response.Headers[HttpResponseHeader.ContentRange] == "bytes " + start + "-" + end + "/" + total, "BASE_HTTP_RANGE");
                    using (Stream content = response.GetResponseStream())
                    {
                        // Reads until the buffer is full or the stream ends. A short body fails
                        // the check below, which starts another attempt.
                        var output = new byte[count]; int offset = 0, read; while (offset < output.Length && (read = content.Read(output, offset, output.Length - offset)) > 0) offset += read;
                        BaseContract.Need(offset == output.Length, "BASE_DOWNLOAD_INTERRUPTED"); return output;
                    }
                }
                catch (Exception attemptError) { last = attemptError; }
                finally { if (response != null) response.Close(); }
            }
            throw last ?? new IOException("BASE_DOWNLOAD_INTERRUPTED");
        }
        void CopySliced(string route, long offset, long total, Stream output)
        {
            // Uses ceiling division. For example, 30000 bytes needed gives (30000+12287)/12288 = 3
            // slices and 3 workers, and the last slice's end is clamped to total-1.
            long needed = total - offset; int count = (int)((needed + TspuSlice - 1) / TspuSlice), workers = Math.Min(SliceWorkers, count);
            byte[][] parts = new byte[count][]; Exception error = null; int next = 0, limit = 0; Thread[] threads = new Thread[workers];
            ThreadStart run = () =>
            {
                for (;;)
                {
                    // Each worker claims the next index atomically. It stops at the window limit
                    // or once any worker has recorded an error, and only the first error is kept.
                    int index = Interlocked.Increment(ref next) - 1; if (index >= limit || error != null) return;
                    // The long cast keeps start correct for offsets beyond int range.
                    long start = offset + (long)index * TspuSlice, end = Math.Min(start + TspuSlice - 1, total - 1);
                    try { parts[index] = FetchSlice(route, start, end, total); }
                    catch (Exception e) { Interlocked.CompareExchange(ref error, e, null); break; }
                }
            };
            // Slices are fetched a window at a time, and each window is written and released
            // before the next starts, so at most SliceWindow slices (12 MiB) are held in memory.
            for (int first = 0; first < count; first = limit)
            {
                // All threads of the previous window have been joined, so resetting next here
                // races with no worker.
                next = first; limit = Math.Min(count, first + SliceWindow);
                for (int worker = 0; worker < workers; worker++) { threads[worker] = new Thread(run); threads[worker].IsBackground = true; threads[worker].Start(); }
                // A recorded error is thrown before any part of its window is written.
                for (int worker = 0; worker < workers; worker++) threads[worker].Join(); if (error != null) throw error;
                // Parts are written in index order, so the output is sequential whatever order the
                // slices finished in.
                for (int index = first; index < limit; index++) { BaseContract.Need(parts[index] != null, "BASE_DOWNLOAD_INTERRUPTED"); output.Write(parts[index], 0, parts[index].Length); parts[index] = null; }
            }
        }
        public byte[] Manifest()
        {
            // Reading is capped at 4 MiB, and the total must equal Content-Length, so a truncated
            // body fails.
            using (HttpWebResponse response = Open(BaseContract.ManifestRoute, 0, -1)) using (Stream stream = response.GetResponseStream()) using (MemoryStream memory = new MemoryStream())
            { byte[] b = new byte[65536]; int n; while ((n = stream.Read(b, 0, b.Length)) != 0) { BaseContract.Need(memory.Length + n <= 4194304, "BASE_MANIFEST_BOUND"); memory.Write(b, 0, n); } BaseContract.Need(memory.Length == response.ContentLength, "BASE_MANIFEST_INTERRUPTED"); return memory.ToArray(); }
        }
        public void CopyAt(string releaseId, ReleaseFile file, long offset, Stream output)
        {
            // Unlike the local source, the offset must be strictly below the file size. Each path
            // segment is escaped separately so the slashes stay as separators.
            BaseContract.Need(Policy.ReleasePattern.IsMatch(releaseId) && offset >= 0 && offset < file.bytes, "BASE_RANGE"); string route = Policy.ApiPrefix + "/game/base/windows-x64/files/" + releaseId + "/" + string.Join("/", file.path.Split('/').Select(Uri.EscapeDataString).ToArray());
            if (!localStage) ProbeBoundedRange(route, file.bytes);
            if (boundedRange == 1 && file.bytes - offset > 0) { CopySliced(route, offset, file.bytes, output); return; }
            // copied starts at offset. Any chunk that would pass file.bytes is rejected before it
            // is written, and the final equality confirms the whole tail arrived.
            using (HttpWebResponse response = Open(route, offset, file.bytes)) using (Stream content = response.GetResponseStream()) { long copied = offset; byte[] b = new byte[65536]; int n; while ((n = content.Read(b, 0, b.Length)) != 0) { BaseContract.Need(copied <= file.bytes - n, "BASE_HTTP_BOUND"); output.Write(b, 0, n); copied += n; } BaseContract.Need(copied == file.bytes, "BASE_DOWNLOAD_INTERRUPTED"); }
        }
    }
    public sealed class BaseInstallState { public string format, releaseId, manifestSha256, inventorySha256; public bool complete, gameplayAllowed; }
    public sealed class BaseInstallResult { public bool installed, reused, gameplayAllowed, contentVerified, hostVerified; public string root, releaseId, manifestSha256; public long bytes; public int files, resumedFiles; }
}
