/*
 * Prepares the launcher's surroundings before any delivery work. LauncherEndpoints reads an
 * optional launcher.json beside the executable, validates the server origin and API prefix, and
 * pushes them into Policy and the credential target. LauncherLog appends size-capped, rotated log
 * lines. LauncherPaths keeps per-user settings under one registry key and reads completion flag
 * files. CodePlacement copies the files listed in the code folder's manifest into an install root,
 * skipping crash handlers and confirming each copy by length and Policy.HashFile through
 * FileVerify. Load should run before anything reads Policy.Origin, and Line writes nothing until
 * Open has set the log path.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

// O servidor real e sempre HTTPS. Este ficheiro local só pode substituir o
// destino para um tester loopback HTTP:39511 ou para a porta de preparação
// indicada no ambiente.
static class LauncherEndpoints
{
    internal const string Version = "1.1.0-tester.15";
    /// <summary>
    /// Defaults used when launcher.json is absent or omits a value; Load replaces them only after
    /// every check passes.
    /// </summary>
    internal static string Origin = "https://test.game-server.example";
    internal static string Prefix = "/api/v1/mac-import";
    internal static bool Loopback;

    /// <summary>
    /// Without launcher.json the defaults are applied unchanged. Otherwise the file must parse to a
    /// JSON object, and any broken rule throws IOException before Origin, Prefix or Loopback
    /// change, so a bad file leaves the defaults in place but aborts the caller.
    /// </summary>
    internal static void Load()
    {
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json");
        if (!File.Exists(file)) { Apply(); return; }
        var root = Velrivia.PilotLauncher.DeliveryContract.Json.DeserializeObject(File.ReadAllText(file, Velrivia.PilotLauncher.DeliveryContract.Utf8))
            as Dictionary<string, object>;
        if (root == null) throw new IOException("launcher.json не прочитан.");
        // A missing or non-string origin falls back to the current Origin. A missing prefix key
        // keeps Prefix, but a prefix present with a non-string value becomes null and is rejected
        // below.
        object origin, prefix; string rawOrigin = root.TryGetValue("origin", out origin) ? origin as string : null;
        string rawPrefix = root.TryGetValue("prefix", out prefix) ? prefix as string : Prefix;
        if (string.IsNullOrEmpty(rawOrigin)) rawOrigin = Origin;
        Uri uri; if (!Uri.TryCreate(rawOrigin, UriKind.Absolute, out uri) || uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/")
            throw new IOException("Адрес сервера в launcher.json должен быть https://хост или http://127.0.0.1:39511.");
        string port = Environment.GetEnvironmentVariable("VELRIVIA_PT1_STAGE_PORT");
        int stagePort;
        bool environmentLoopback = !string.IsNullOrEmpty(port)
            && int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out stagePort)
            && stagePort >= 1024 && stagePort <= 65535 && uri.Port == stagePort;
        bool local = uri.Scheme == "http" && uri.Host == "127.0.0.1" && (uri.Port == 39511 || environmentLoopback);
        if (uri.Scheme != "https" && !local) throw new IOException("Локальный http принимается только как http://127.0.0.1:39511 в launcher.json.");
        // The prefix must be /api/v1/ followed by one segment of letters, digits, underscore or
        // hyphen, such as "/api/v1/mac-import", with no trailing slash.
        if (rawPrefix == null || !Regex.IsMatch(rawPrefix, "^/api/v1/[A-Za-z0-9_-]+$")) throw new IOException("Префикс API в launcher.json не подходит.");
        Origin = uri.GetLeftPart(UriPartial.Authority); Prefix = rawPrefix; Loopback = local; Apply();
    }
    /// <summary>
    /// Copies the current values into Policy and derives the credential target string from origin
    /// and prefix, so a different origin or prefix yields a different target.
    /// </summary>
    private static void Apply()
    {
        Velrivia.PilotLauncher.Policy.Origin = Origin; Velrivia.PilotLauncher.Policy.ApiPrefix = Prefix;
        SelectedCloudPilotWindowsCredentialBackendV1.Target =
            "Velrivia:public-tester:" + Origin + Prefix + ":v1";
    }
}

// Ограниченный журнал запуска: файл не больше пяти мегабайт, при переполнении
// ротация с тремя старыми копиями.
static class LauncherLog
{
    internal const long MaxBytes = 5 * 1024 * 1024;
    internal const int Keep = 3;
    private static readonly object Gate = new object();
    private static string file;
    /// <summary>
    /// Counts bytes since Open or the last rotation, so Line avoids a FileInfo lookup on every
    /// write.
    /// </summary>
    private static long size;

    /// <summary>
    /// Creates Logs beside the executable, rotates an already oversized file before first use, and
    /// seeds size from whatever file remains.
    /// </summary>
    internal static void Open()
    {
        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        Directory.CreateDirectory(dir);
        lock (Gate)
        {
            file = Path.Combine(dir, "launcher.log");
            Rotate(file, MaxBytes, Keep);
            try { size = File.Exists(file) ? new FileInfo(file).Length : 0; } catch (IOException) { size = 0; }
        }
    }
    /// <summary>
    /// After Close, Line returns without writing; Open can set the path again.
    /// </summary>
    internal static void Close() { lock (Gate) { file = null; } }
    // Строки с паролями и токенами заменяются на [redacted].
    internal static void Line(string text)
    {
        if (file == null || string.IsNullOrEmpty(text)) return;
        // The whole line is replaced, not only the match, and the test ignores case. Text
        // containing "Password" or "Bearer " is therefore logged as [redacted].
        if (Regex.IsMatch(text, @"(?i)password|sessionToken|authorization|bearer ")) text = "[redacted]";
        lock (Gate)
        {
            // Checked again under the lock, since Close may have run after the unlocked check.
            if (file == null) return;
            try
            {
                // Rotation is checked before each write, so the current file can exceed MaxBytes
                // by at most one line.
                if (size >= MaxBytes) { Rotate(file, MaxBytes, Keep); size = File.Exists(file) ? new FileInfo(file).Length : 0; }
                string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + text + "\r\n";
                File.AppendAllText(file, line, Velrivia.PilotLauncher.DeliveryContract.Utf8);
                size += Velrivia.PilotLauncher.DeliveryContract.Utf8.GetByteCount(line);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    // Rotate log: N -> N+1 ... 1, current -> 1, the oldest is removed.
    internal static bool Rotate(string path, long maximum, int keep)
    {
        // An IO or access failure partway keeps any moves already done and reports false.
        try
        {
            // Returns false without changes when keep is below 1, the file is missing, or it is
            // under maximum. With 5 MiB, a 5,242,879-byte file stays and a 5,242,880-byte file
            // rotates.
            if (keep < 1 || !File.Exists(path) || new FileInfo(path).Length < maximum) return false;
            string oldest = path + "." + keep.ToString(CultureInfo.InvariantCulture);
            // With keep 3: delete .3, move .2 to .3, then .1 to .2, then current to .1. Going from
            // high to low means no move lands on an existing file.
            if (File.Exists(oldest)) File.Delete(oldest);
            for (int index = keep - 1; index >= 1; index--)
            {
                string older = path + "." + index.ToString(CultureInfo.InvariantCulture);
                if (File.Exists(older)) File.Move(older, path + "." + (index + 1).ToString(CultureInfo.InvariantCulture));
            }
            File.Move(path, path + ".1");
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
/// <summary>
/// Per-user settings under the registry key taken from Uninstaller.LauncherKey. Readers return null
/// or false on any exception; SaveIdentityStarted and SaveRoot let exceptions propagate, while the
/// other writers swallow them.
/// </summary>
static class LauncherPaths
{
    // Registry key shared with the uninstaller.
    internal static string RegistryKey { get { return Uninstaller.LauncherKey; } }
    // Account identity for which an installation was started; null when it cannot be read.
    internal static string IdentityStarted()
    {
        try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKey)) return key == null ? null : key.GetValue("IdentityStarted") as string; }
        catch (Exception) { return null; }
    }
    // Records the account identity for which an installation was started.
    internal static void SaveIdentityStarted(string company)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey))
            key.SetValue("IdentityStarted", company, RegistryValueKind.String);
    }
    // The last accepted installation folder.
    internal static string SavedRoot()
    {
        try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKey)) return key == null ? null : key.GetValue("InstallRoot") as string; }
        catch (Exception) { return null; }
    }
    internal static void SaveRoot(string root)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey))
            key.SetValue("InstallRoot", root, RegistryValueKind.String);
    }
    // Explicit consent to store the local login. Stored as 1/0; default is 0.
    internal static bool Remembered()
    {
        // Only a stored DWORD 1 counts: a string "1" or any other number reads as false.
        try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKey)) return key != null && object.Equals(key.GetValue("RememberSelectedLogin", 0), 1); }
        catch (Exception) { return false; }
    }
    internal static void SaveRemember(bool on)
    {
        try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey)) key.SetValue("RememberSelectedLogin", on ? 1 : 0, RegistryValueKind.DWord); }
        catch (Exception) { }
    }
    // Last selected language (only "ru"/"en" pass); it is not trusted beyond that.
    internal static string SavedLanguage()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKey))
            {
                if (key == null) return null;
                string value = key.GetValue("Language") as string;
                return value == "ru" || value == "en" ? value : null;
            }
        }
        catch (Exception) { return null; }
    }
    internal static void SaveLanguage(string language)
    {
        // Other values are dropped rather than stored, matching what SavedLanguage accepts.
        if (language != "ru" && language != "en") return;
        try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey)) key.SetValue("Language", language, RegistryValueKind.String); }
        catch (Exception) { }
    }
    /// <summary>
    /// Both completion checks use FlagFile, so a file counts only when it parses to an object whose
    /// complete field is JSON true.
    /// </summary>
    internal static bool BaseComplete(string root) { return FlagFile(Path.Combine(root, "BaseState", "complete.json")); }
    internal static bool ContentComplete(string root)
    {
        string directory = Path.Combine(root, "Data", "ContentStore");
        if (!Directory.Exists(directory)) return false;
        // Any matching name, such as complete.json or complete-x.json, can satisfy this; one valid
        // flag among invalid ones is enough.
        foreach (string file in Directory.GetFiles(directory, "complete*.json"))
            if (FlagFile(file)) return true;
        return false;
    }
    private static bool FlagFile(string file)
    {
        try
        {
            // Files over 1 MiB are refused before reading, and any parse or IO error yields false.
            if (!File.Exists(file) || new FileInfo(file).Length > 1048576) return false;
            var value = Velrivia.PilotLauncher.DeliveryContract.Json.DeserializeObject(
                File.ReadAllText(file, Velrivia.PilotLauncher.DeliveryContract.Utf8)) as Dictionary<string, object>;
            object monitor;
            // A string "true" or a number 1 does not count; only a boolean true does.
            return value != null && value.TryGetValue("complete", out monitor) && monitor is bool && (bool)monitor;
        }
        catch (Exception) { return false; }
    }
    // Meldet die im Client vorhandenen Crash-Handler; sie werden weder gelöscht
    // noch ersetzt.
    internal static string[] CrashHandlers(string root)
    {
        List<string> residue = new List<string>();
        foreach (string file in new[] { "crashpad_handler.exe", "UnityCrashHandler64.exe" })
        {
            string client = Path.Combine(root, "Client", file);
            // Entries are root-relative with forward slashes; an empty array means neither handler
            // exists.
            if (File.Exists(client)) residue.Add("Client/" + file);
        }
        return residue.ToArray();
    }
}
/// <summary>
/// Cheap checks for copied files: a size-and-timestamp comparison, and a hash check memoized per
/// full path.
/// </summary>
static class FileVerify
{
    private static readonly Dictionary<string, Memo> Memoized = new Dictionary<string, Memo>(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new object();
    private struct Memo { public long Length; public long Ticks; public string Hash; }

    /// <summary>
    /// True only when both files exist, bytes is non-negative, both lengths equal bytes, and their
    /// UTC write times match to the tick. A -1 size therefore forces the slower hash path.
    /// </summary>
    internal static bool SameStamp(string dest, string source, long bytes)
    {
        try
        {
            if (!File.Exists(dest) || !File.Exists(source) || bytes < 0) return false;
            var d = new FileInfo(dest);
            var s = new FileInfo(source);
            return d.Length == bytes && s.Length == bytes && d.LastWriteTimeUtc.Ticks == s.LastWriteTimeUtc.Ticks;
        }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Gives dest the source's write time so the next SameStamp can succeed; a failure only costs a
    /// re-hash later.
    /// </summary>
    internal static void AlignStamp(string dest, string source)
    {
        try { File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(source)); } catch (Exception) { }
    }
    // Хэш файла запоминается по полному пути, размеру и дате изменения.
    internal static bool HashIs(string path, string expected)
    {
        try
        {
            if (!File.Exists(path) || string.IsNullOrEmpty(expected)) return false;
            FileInfo info = new FileInfo(path);
            string key = info.FullName;
            lock (Gate)
            {
                Memo memo;
                // A hit needs the same length and write ticks. Only matching hashes are stored, so
                // a hit with a different expected value returns false without rehashing.
                if (Memoized.TryGetValue(key, out memo) && memo.Length == info.Length && memo.Ticks == info.LastWriteTimeUtc.Ticks)
                    return string.Equals(memo.Hash, expected, StringComparison.OrdinalIgnoreCase);
            }
            // Hashing runs outside the lock, so checks of other files are not serialized behind
            // it.
            if (!string.Equals(Velrivia.PilotLauncher.Policy.HashFile(path), expected, StringComparison.OrdinalIgnoreCase)) return false;
            lock (Gate) { Memoized[key] = new Memo { Length = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Hash = expected }; }
            return true;
        }
        catch (Exception) { return false; }
    }
}
/// <summary>
/// Result of reading or applying the code manifest; the arrays start empty, so callers can read
/// Length without null checks.
/// </summary>
sealed class CodeState
{
    internal bool NativePresent;
    internal bool FencePresent;
    internal string[] Missing = new string[0];
    internal string[] CrashHandlers = new string[0];
}
// Раскладывает файлы кода запуска из папки code по её манифесту в папку установки.
static class CodePlacement
{
    /// <summary>
    /// Last parsed manifest, reused while its path, length and write time stay the same.
    /// </summary>
    private static Dictionary<string, object> cachedMap;
    private static string cachedPath;
    private static long cachedLength;
    private static long cachedTicks;
    internal static string ManifestPath() { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "code", "code-manifest.json"); }
    /// <summary>
    /// Reports manifest flags without touching the install. native must be JSON true, and missing
    /// keeps only the string entries. An absent manifest reports itself as the only missing item.
    /// </summary>
    internal static CodeState Read()
    {
        CodeState state = new CodeState();
        var map = Load();
        if (map == null) { state.Missing = new[] { "code-manifest.json" }; return state; }
        object value; state.NativePresent = map.TryGetValue("native", out value) && value is bool && (bool)value;
        state.Missing = Strings(map, "missing");
        return state;
    }
    // Файл с совпавшими размером и датой пропускается; иначе совпадение подтверждается хэшем.
    internal static CodeState Apply(string root)
    {
        CodeState state = Read();
        // Read up front so an early return still reports existing handlers; refreshed after
        // copying.
        state.CrashHandlers = Directory.Exists(root) ? LauncherPaths.CrashHandlers(root) : new string[0];
        var map = Load();
        if (map == null) return state;
        object list; if (!map.TryGetValue("files", out list)) return state;
        string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "code");
        foreach (object raw in Items(list))
        {
            // Entries that are not objects, or lack a string path or sha256, are skipped silently.
            var item = raw as Dictionary<string, object>; if (item == null) continue;
            object pathValue, hashValue, bytesValue;
            item.TryGetValue("path", out pathValue);
            item.TryGetValue("sha256", out hashValue);
            item.TryGetValue("bytes", out bytesValue);
            string relative = pathValue as string;
            string hash = hashValue as string;
            if (relative == null || hash == null) continue;
            string normalized = relative.Replace('\\', '/');
            // Entries ending in /crashpad_handler.exe or /UnityCrashHandler64.exe are skipped, so
            // those handlers are neither copied nor replaced.
            if (normalized.EndsWith("/crashpad_handler.exe", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith("/UnityCrashHandler64.exe", StringComparison.OrdinalIgnoreCase)) continue;
            string src = Path.Combine(source, normalized.Replace('/', Path.DirectorySeparatorChar));
            string dst = Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            // A missing or non-numeric bytes value becomes -1, then the source length if the
            // source exists. For example, no bytes value and a 2048-byte source gives 2048.
            long expected = AsLong(bytesValue); if (expected < 0 && File.Exists(src)) expected = new FileInfo(src).Length;
            if (FileVerify.SameStamp(dst, src, expected)) continue;
            // A destination that already hashes correctly but carries another timestamp is kept
            // and only re-stamped, avoiding a copy.
            if (File.Exists(dst) && FileVerify.HashIs(dst, hash)) { FileVerify.AlignStamp(dst, src); continue; }
            // Overwrites the destination; a missing source throws here and ends Apply.
            File.Copy(src, dst, true);
            // A length or hash mismatch throws CODE_HASH and stops the remaining entries. The
            // copy is removed first: File.Copy keeps the source's date, so a copy left in place
            // would pass the size-and-date shortcut unverified on the next run.
            if ((expected >= 0 && new FileInfo(dst).Length != expected)
                || !string.Equals(Velrivia.PilotLauncher.Policy.HashFile(dst), hash, StringComparison.OrdinalIgnoreCase)) { File.Delete(dst); throw new IOException("CODE_HASH"); }
            // Re-stamping lets the next run take the SameStamp shortcut for this file.
            FileVerify.AlignStamp(dst, src);
        }
        // Only reports whether a non-empty file exists at this path; nothing here creates it.
        string fence = Path.Combine(root, "Tools", "Windows062-full.dll");
        state.FencePresent = File.Exists(fence) && new FileInfo(fence).Length > 0;
        state.CrashHandlers = LauncherPaths.CrashHandlers(root);
        // Logged on each Apply with root-relative names such as Client/crashpad_handler.exe.
        if (state.CrashHandlers.Length > 0) LauncherLog.Line("BASE contains crash handlers left in place: " + string.Join(", ", state.CrashHandlers));
        return state;
    }
    /// <summary>
    /// Returns null and clears the cache when the manifest is absent. A file that parses to
    /// something other than an object caches null, so the next call reads it again.
    /// </summary>
    private static Dictionary<string, object> Load()
    {
        string path = ManifestPath();
        if (!File.Exists(path)) { cachedMap = null; cachedPath = null; return null; }
        FileInfo info = new FileInfo(path);
        if (cachedMap != null && cachedPath == path && cachedLength == info.Length && cachedTicks == info.LastWriteTimeUtc.Ticks) return cachedMap;
        cachedMap = Velrivia.PilotLauncher.DeliveryContract.Json.DeserializeObject(File.ReadAllText(path, Velrivia.PilotLauncher.DeliveryContract.Utf8)) as Dictionary<string, object>;
        cachedPath = path; cachedLength = info.Length; cachedTicks = info.LastWriteTimeUtc.Ticks;
        return cachedMap;
    }
    /// <summary>
    /// Strings are excluded because they enumerate as characters; non-enumerable values give an
    /// empty sequence.
    /// </summary>
    private static System.Collections.IEnumerable Items(object value) { return !(value is string) && value is System.Collections.IEnumerable ? (System.Collections.IEnumerable)value : new object[0]; }
    private static string[] Strings(Dictionary<string, object> map, string key)
    {
        object value; if (!map.TryGetValue(key, out value)) return new string[0];
        List<string> s = new List<string>(); foreach (object item in Items(value)) if (item is string) s.Add((string)item); return s.ToArray();
    }
    /// <summary>
    /// Returns -1 for null or unconvertible values, which Apply treats as an unknown size.
    /// </summary>
    private static long AsLong(object value) { try { return value == null ? -1 : Convert.ToInt64(value, CultureInfo.InvariantCulture); } catch (Exception) { return -1; } }
}
