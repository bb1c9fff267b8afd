/*
 * Installs a verified base release into a target folder and can resume a partial install. Install
 * verifies the envelope, holds an exclusive lock file under BaseState, and records the attempt.
 * For each manifest file it appends any missing tail from the IBaseFiles source, then checks
 * length and Policy.HashFile. complete.json is written only after every file passes and a second
 * tree scan succeeds. VerifyTree fails a BaseContract.Need check on any entry not named by the
 * manifest, the state files, the copy marker or the launcher code manifest. The stored state
 * records must match the same release, envelope hash and inventory on every run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Velrivia.PilotLauncher
{
    /// <summary>
    /// FinishedBytes and CurrentFile are public progress fields set during Install; FinishedBytes
    /// is never reset, so it accumulates across calls on one instance.
    /// </summary>
    public sealed class BaseDeliveryStore
    {
        /// <summary>
        /// Exact content required in VELRIVIA_TEST_COPY.txt; an existing marker with any other text
        /// stops Install with BASE_COPY_MARKER.
        /// </summary>
        internal const string CopyMarker = "Velrivia TEST BASE installation\nPurpose: verified data-only game files; no native start or account progress.\nStatus: KEEP until owner acceptance; no automatic cleanup.\n";
        private readonly string root;
        public long FinishedBytes;
        public string CurrentFile;

        public BaseDeliveryStore(string target) : this(target, false) { }
        public BaseDeliveryStore(string target, bool systemVolumeChosen)
        {
            // Every path below is built from the root BaseContract.Root returns for target.
            root = BaseContract.Root(target, systemVolumeChosen);
        }
        private string State(string name) { return Policy.Child(root, "BaseState/" + name); }
        /// <summary>
        /// Re-reads the launcher code manifest and keeps non-empty paths with no leading slash,
        /// "..", or colon. Any failure returns the paths gathered so far.
        /// </summary>
        private static IEnumerable<string> LauncherCodeFiles()
        {
            List<string> files = new List<string>();
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "code", "code-manifest.json");
                if (!File.Exists(path)) return files;
                var root = DeliveryContract.Json.DeserializeObject(File.ReadAllText(path, DeliveryContract.Utf8)) as Dictionary<string, object>;
                if (root == null) return files;
                object value;
                if (!root.TryGetValue("files", out value) || !(value is System.Collections.IEnumerable)) return files;
                foreach (object item in (System.Collections.IEnumerable)value)
                {
                    var map = item as Dictionary<string, object>;
                    object p;
                    if (map == null || !map.TryGetValue("path", out p) || !(p is string)) continue;
                    string relative = ((string)p).Replace('\\', '/');
                    if (relative.Length != 0 && !relative.StartsWith("/") && !relative.Contains("..") && !relative.Contains(":")) files.Add(relative);
                }
            }
            catch (Exception) { }
            return files;
        }
        /// <summary>
        /// Each read passes OrdinaryFile first and is capped at 4194304 bytes.
        /// </summary>
        private static byte[] Read(string file) { DeliveryContract.OrdinaryFile(file); return DeliveryContract.Read(file, 4194304); }
        private static void New(string file, byte[] bytes) { DeliveryContract.PutNew(file, bytes); }
        // Проверяем всё дерево установки на неизвестные файлы и папки.
        private void VerifyTree(VerifiedRelease release)
        {
            // Allowed files are the manifest paths, three BaseState files, the copy marker,
            // complete.json once it exists, and the launcher code files.
            HashSet<string> allowed = new HashSet<string>(release.Manifest.files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
            allowed.UnionWith(new[] { "BaseState/attempt.json", "BaseState/release.envelope.json", "BaseState/update.lock" });
            allowed.Add("VELRIVIA_TEST_COPY.txt");
            bool completeState = File.Exists(State("complete.json"));
            if (completeState) allowed.Add("BaseState/complete.json");
            // After completion, these folders are skipped whole, so data written under them is not
            // inspected.
            HashSet<string> localAllowed = new HashSet<string>(new[] { "Data", "Host", "Client/Velrivia_Data/StreamingAssets/aa/StandaloneWindows64" }, StringComparer.OrdinalIgnoreCase);
            foreach (string path in LauncherCodeFiles()) allowed.Add(path);
            HashSet<string> anchors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string allowedPath in allowed)
            {
                string anchor = allowedPath;
                // Every ancestor of an allowed path becomes an allowed directory; a/b/c.dat adds
                // a/b and a.
                while (anchor.Contains("/")) { anchor = anchor.Substring(0, anchor.LastIndexOf('/')); anchors.Add(anchor); }
            }
            // Depth-first walk with an explicit stack, limited to 60000 entries.
            Stack<string> stack = new Stack<string>(); stack.Push(root); int count = 0;
            while (stack.Count > 0)
                foreach (string item in Directory.EnumerateFileSystemEntries(stack.Pop()))
                {
                    BaseContract.Need(++count <= 60000, "BASE_TREE_BOUND");
                    Policy.Ordinary(item);
                    string relative = item.Substring(root.Length + 1).Replace('\\', '/');
                    if (completeState && Directory.Exists(item) && localAllowed.Contains(relative)) continue;
                    if (Directory.Exists(item)) { BaseContract.Need(anchors.Contains(relative), "BASE_UNKNOWN_DIRECTORY"); stack.Push(item); }
                    else { BaseContract.Need(allowed.Contains(relative), "BASE_UNKNOWN_FILE"); if (!item.Equals(State("update.lock"), StringComparison.OrdinalIgnoreCase)) DeliveryContract.OrdinaryFile(item); }
                }
        }
        private BaseInstallState StateValue(string file)
        {
            var state = DeliveryContract.Json.Deserialize<BaseInstallState>(DeliveryContract.Utf8.GetString(Read(file)));
            return state;
        }
        /// <summary>
        /// A record must name the same release, envelope hash and inventory hash, carry the
        /// expected complete flag, and have gameplayAllowed false.
        /// </summary>
        private void Matches(BaseInstallState s, VerifiedRelease r, bool complete)
        {
            BaseContract.Need(s != null && s.format == "velrivia-base-state-v1" && s.releaseId == r.Manifest.releaseId && s.manifestSha256 == r.EnvelopeHash && s.inventorySha256 == r.Manifest.baseInstallation.inventorySha256 && s.complete == complete && !s.gameplayAllowed, "BASE_STATE_MISMATCH");
        }
        public BaseInstallResult Install(byte[] envelope, IBaseFiles source, DateTime now, Action<int, int> progress)
        {
            // Verification comes before any disk change, so a rejected envelope leaves the target
            // untouched.
            VerifiedRelease verified = BaseContract.Verify(envelope, now, false);
            ReleaseManifest manifest = verified.Manifest;
            Policy.Ordinary(root);
            // An existing target is accepted only if it is empty or already has BaseState, so an
            // unrelated folder fails with BASE_TARGET_NOT_EMPTY.
            if (Directory.Exists(root)) BaseContract.Need(Directory.Exists(Policy.Child(root, "BaseState")) || !Directory.EnumerateFileSystemEntries(root).Any(), "BASE_TARGET_NOT_EMPTY");
            Directory.CreateDirectory(root); Directory.CreateDirectory(Policy.Child(root, "BaseState"));
            string lockFile = State("update.lock");
            if (File.Exists(lockFile)) DeliveryContract.OrdinaryFile(lockFile);
            // FileShare.None makes a concurrent Install fail to open the lock, which is held until
            // this method returns.
            using (new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string copy = Policy.Child(root, "VELRIVIA_TEST_COPY.txt");
                if (File.Exists(copy)) BaseContract.Need(DeliveryContract.Utf8.GetString(Read(copy)) == CopyMarker, "BASE_COPY_MARKER"); else New(copy, DeliveryContract.Utf8.GetBytes(CopyMarker));
                if (File.Exists(State("attempt.json")))
                {
                    Matches(StateValue(State("attempt.json")), verified, false);
                    BaseContract.Need(Policy.Hash(Read(State("release.envelope.json"))) == verified.EnvelopeHash, "BASE_STORED_ENVELOPE");
                }
                else
                {
                    // On a fresh attempt BaseState may hold only update.lock; anything else stops
                    // the install for review.
                    BaseContract.Need(Directory.EnumerateFileSystemEntries(Policy.Child(root, "BaseState")).Count() == 1, "BASE_PARTIAL_STATE_REVIEW");
                    New(State("release.envelope.json"), envelope);
                    // attempt.json leaves complete false, which is what the resume path checks
                    // through Matches.
                    New(State("attempt.json"), DeliveryContract.Utf8.GetBytes(DeliveryContract.Json.Serialize(new BaseInstallState { format = "velrivia-base-state-v1", releaseId = manifest.releaseId, manifestSha256 = verified.EnvelopeHash, inventorySha256 = manifest.baseInstallation.inventorySha256 })));
                }
                // This first scan finds stray files before any download; the scan after copying
                // confirms nothing new appeared.
                VerifyTree(verified);
                // Поверхность запуска уже могла полностью обновиться раньше прихода базы.
                // complete.json фиксирует, что эти точно учтённые файлы в базовой фазе
                // остаются собственностью запуска. Их хэш по-прежнему входит в
                // envelope; проверки базы остаются фатальными.
                bool completeExists = File.Exists(State("complete.json"));
                if (completeExists) Matches(StateValue(State("complete.json")), verified, true);
                // Used only when complete.json exists: those launcher-owned paths then skip space
                // counting, copying and hashing.
                HashSet<string> localSurface = new HashSet<string>(LauncherCodeFiles(), StringComparer.OrdinalIgnoreCase);
                // Counts only each file's missing tail: a 10,000-byte file with 4,000 bytes
                // present adds 6,000, and an existing file longer than the manifest fails.
                long remaining = 0; foreach (ReleaseFile file in manifest.files) if (!completeExists || !localSurface.Contains(file.path)) { string ex = Policy.Child(root, file.path); long b = File.Exists(ex) ? new FileInfo(ex).Length : 0; BaseContract.Need(b <= file.bytes, "BASE_EXISTING_LENGTH"); remaining += file.bytes - b; }
                BaseContract.Need(new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace >= BaseContract.RequiredFreeBytes(remaining), "BASE_DISK_SPACE");
                int done = 0, resumed = 0;
                foreach (ReleaseFile file in manifest.files)
                {
                    // Skipped files still add to FinishedBytes and progress, so the totals match
                    // the manifest.
                    if (completeExists && localSurface.Contains(file.path)) { FinishedBytes += file.bytes; if (progress != null) progress(++done, manifest.files.Count); continue; }
                    // Once complete, folders and full-length files must already exist; a gap is an
                    // error rather than a re-download.
                    string p = Policy.Child(root, file.path); BaseContract.Need(!completeExists || Directory.Exists(Path.GetDirectoryName(p)), "BASE_COMPLETE_DIRECTORY_MISSING"); if (!completeExists) Directory.CreateDirectory(Path.GetDirectoryName(p));
                    Policy.Ordinary(p); long have = 0;
                    if (File.Exists(p)) { DeliveryContract.OrdinaryFile(p); have = new FileInfo(p).Length; BaseContract.Need(have <= file.bytes, "BASE_EXISTING_LENGTH"); }
                    BaseContract.Need(!completeExists || have == file.bytes, "BASE_COMPLETE_FILE_MISSING");
                    CurrentFile = p;
                    if (have != file.bytes || !File.Exists(p))
                    {
                        BaseContract.Need(!completeExists, "BASE_COMPLETE_IMMUTABLE");
                        // Resumes at offset have through CopyAt. A length change since the check
                        // fails BASE_FILE_CHANGED, and Flush(true) runs even on failure, so
                        // appended bytes are kept for the next resume.
                        using (FileStream destination = new FileStream(p, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                        { BaseContract.Need(destination.Length == have, "BASE_FILE_CHANGED"); destination.Position = have; try { if (file.bytes > have) source.CopyAt(manifest.releaseId, file, have, destination); } finally { destination.Flush(true); } }
                        // Counts files that already held partial bytes before this run.
                        if (have > 0) resumed++;
                    }
                    // Every file, whether reused or copied, must match its manifest length and
                    // hash before it counts as finished.
                    BaseContract.Need(new FileInfo(p).Length == file.bytes && Policy.HashFile(p) == file.sha256, "BASE_FILE_HASH");
                    FinishedBytes += file.bytes; CurrentFile = null;
                    if (progress != null) progress(++done, manifest.files.Count);
                }
                VerifyTree(verified);
                // Written only on a first full pass; a reused install keeps its existing record.
                if (!completeExists) New(State("complete.json"), DeliveryContract.Utf8.GetBytes(DeliveryContract.Json.Serialize(new BaseInstallState { format = "velrivia-base-state-v1", releaseId = manifest.releaseId, manifestSha256 = verified.EnvelopeHash, inventorySha256 = manifest.baseInstallation.inventorySha256, complete = true })));
                // bytes and files describe the whole manifest, not only what this run copied.
                return new BaseInstallResult { installed = true, reused = completeExists, gameplayAllowed = false, root = root, releaseId = manifest.releaseId, manifestSha256 = verified.EnvelopeHash, bytes = manifest.files.Sum(f => f.bytes), files = manifest.files.Count, resumedFiles = resumed };
            }
        }
    }
}
