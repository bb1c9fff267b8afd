/*
 * Checks an optional Russian language pack that ships beside the launcher, copies its files into
 * the game's per-user i18n folder and picks the language argument for the game. It also runs an
 * external Node script that inspects or imports an existing local game cache. Language work flows
 * from Resolve to Read and then from Apply to Copy. Resolve keeps a cached result keyed on the
 * files on disk, and Read keeps a stamp file so the pack need not be rehashed. Copy stages .part
 * files and keeps a receipt so files need not be recopied. The import side starts one child
 * process per call and turns the last JSON line of its output into a result object.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO.Compression;
using System.Web.Script.Serialization;
using Velrivia.PilotLauncher;

internal static class LanguagePack {
	/// <summary>
	/// Holds the last argument chosen by Resolve, or the one reset by Apply when copying fails; it
	/// stays "en_US" until Resolve runs.
	/// </summary>
	internal static string Argument = "en_US";
	/// <summary>
	/// Set after the first refusal is logged, so a broken pack is reported once per process however
	/// often Resolve runs.
	/// </summary>
	private static bool logged;
	private static readonly object CacheGate = new object();
	/// <summary>
	/// The validated plan and the MakeKey string taken when it was stored; both are read and
	/// written only under CacheGate.
	/// </summary>
	private static LangResult cachedPlan; private static string cachedKey;
	internal static bool Available { get { return Resolve().Available; } }
	internal static string RussianLabel() { return Resolve().Available ? "Русский" : "Русский (недоступен)"; }
	/// <summary>
	/// Index 0 selects Russian and 1 selects English; Russian is chosen only when the pack is
	/// usable and the saved choice is not "en".
	/// </summary>
	internal static int SelectedIndex() {
		LangResult plan = Resolve();
		return plan.Available && LauncherPaths.SavedLanguage() != "en" ? 0 : 1;
	}
	/// <summary>
	/// Callers should use the returned plan: on a copy failure its Argument falls back to "en_US"
	/// and Copied drops to 0, while Skipped keeps whatever count was reached.
	/// </summary>
	internal static LangResult Apply() {
		LangResult plan = Resolve();
		if (!plan.UseRussian) return plan;
		try { Copy(plan); }
		catch (Exception) { plan.Argument = "en_US"; plan.Copied = 0; Argument = plan.Argument; LauncherLog.Line("lang pack copy"); }
		return plan;
	}
	internal static LangResult Resolve() {
		// The cached plan is reused only if a freshly computed key still matches, so any change in
		// the size or timestamp of pack.json or of a listed file forces a new Read. Callers always
		// get a clone, so they cannot alter the cache.
		LangResult cached = null; lock (CacheGate) { if (cachedPlan != null && cachedKey == MakeKey(cachedPlan)) cached = ClonePlan(cachedPlan); }
		if (cached == null) {
			cached = new LangResult();
			// Read records its own reason and returns on known problems; these handlers cover
			// exceptions that escape it, such as those from file checks in its loop, and keep any
			// reason already set.
			try { Read(cached); } catch (UnauthorizedAccessException) { cached.Available = false; cached.Reason = "io"; } catch (IOException) { cached.Available = false; cached.Reason = "io"; } catch (Exception) { cached.Available = false; if (cached.Reason == null) cached.Reason = "json"; }
			lock (CacheGate) { cachedPlan = ClonePlan(cached); cachedKey = MakeKey(cached); }
		}
		// один лог причины отказа: пакет отсутствует — штатная ситуация, не журналируется
		if (!cached.Available && cached.Reason != "absent") LogInvalid(cached.Reason ?? "json");
		LangResult plan = ClonePlan(cached);
		// UseRussian, Argument and the null Files depend on the saved language, so they are set on
		// each call's clone and never on the cached copy.
		plan.UseRussian = plan.Available && LauncherPaths.SavedLanguage() != "en";
		// Russian is delivered through the "uk_UA" slot, which Read requires pack.json to declare.
		plan.Argument = plan.UseRussian ? "uk_UA" : "en_US";
		if (!plan.UseRussian) plan.Files = null; // сравнение копии для en не нужно
		Argument = plan.Argument;
		return plan;
	}
	/// <summary>
	/// Reason stays null on success and otherwise names the first check that failed; Available is
	/// set only at the end, after the stamp or every file hash agrees.
	/// </summary>
	private static void Read(LangResult plan) {
		string langRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang", "ru");
		string json = Path.Combine(langRoot, "pack.json");
		try {
			// Policy.Ordinary is applied to the folder and to pack.json before anything is read;
			// its access and IO exceptions count as "io".
			if (Directory.Exists(langRoot) || File.Exists(langRoot)) Policy.Ordinary(langRoot);
			if (!File.Exists(json)) { plan.Reason = "absent"; return; }
			Policy.Ordinary(json);
		} catch (UnauthorizedAccessException) { plan.Reason = "io"; return; } catch (IOException) { plan.Reason = "io"; return; }
		Dictionary<string, object> map;
		FileInfo info;
		try {
			info = new FileInfo(json);
			// pack.json must be between 2 bytes and 4 MiB (4194304 bytes); anything outside that
			// range is refused as "json" without being read.
			if (info.Length < 2 || info.Length > 4194304L) { plan.Reason = "json"; return; }
			string text = File.ReadAllText(json, DeliveryContract.Utf8);
			map = DeliveryContract.Json.DeserializeObject(text) as Dictionary<string, object>;
		} catch (UnauthorizedAccessException) { plan.Reason = "io"; return; } catch (IOException) { plan.Reason = "io"; return; } catch (Exception) { plan.Reason = "json"; return; }
		if (map == null) { plan.Reason = "json"; return; }
		if (!String.Equals(Text(map, "format"), "velrivia-lang-pack-v1", StringComparison.Ordinal)) { plan.Reason = "format"; return; }
		if (!String.Equals(Text(map, "language"), "ru", StringComparison.Ordinal)) { plan.Reason = "language"; return; }
		if (!String.Equals(Text(map, "slot"), "uk_UA", StringComparison.Ordinal)) { plan.Reason = "slot"; return; }
		string version = Text(map, "version");
		if (String.IsNullOrEmpty(version) || version.Length > 80) { plan.Reason = "version"; return; }
		object filesValue;
		// A string under "files" is refused, while other non-list values yield no entries through
		// Items.
		if (!map.TryGetValue("files", out filesValue) || filesValue is string) { plan.Reason = "files"; return; }
		// The trailing separator makes the prefix test exact, so "...\lang\ru\" does not admit a
		// sibling path such as "...\lang\rux\a".
		string boundary = Path.GetFullPath(langRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// The list is on the plan before any file is checked, so a pack refused for one file
		// still keys the cache on that file and a repair of it is seen.
		List<LangFile> files = new List<LangFile>(); plan.Files = files;
		foreach (object item in Items(filesValue)) {
			Dictionary<string, object> row = item as Dictionary<string, object>;
			if (row == null) { plan.Reason = "files"; return; }
			string name = Text(row, "name");
			// Duplicates are found ignoring case, so a pack listing both "A.txt" and "a.txt" is
			// refused as "name".
			if (!Plain(name) || !seen.Add(name)) { plan.Reason = "name"; return; }
			string source = Path.GetFullPath(Path.Combine(langRoot, name));
			LangFile entry = new LangFile { Name = name, Source = source }; files.Add(entry);
			if (!source.StartsWith(boundary, StringComparison.OrdinalIgnoreCase) || !File.Exists(source)) { plan.Reason = "name"; return; }
			// A missing or non-numeric size becomes -1 through AsLong and so fails the size check.
			long size = AsLong(row.ContainsKey("size") ? row["size"] : null);
			FileInfo fileInfo = new FileInfo(source);
			if (size < 0 || fileInfo.Length != size) { plan.Reason = "size"; return; }
			// The hash is lower-cased before the pattern test, so an upper-case digest in
			// pack.json is accepted and stored in lower case.
			string hash = Text(row, "sha256"); if (hash != null) hash = hash.ToLowerInvariant();
			if (hash == null || !Policy.HashPattern.IsMatch(hash)) { plan.Reason = "hash"; return; }
			entry.Size = size; entry.Sha256 = hash;
		}
		// Hashing is skipped only when the stamp matches; on a mismatch every file is hashed and,
		// if all pass, a new stamp is written.
		if (StampMatches(json, info, files)) {
			plan.Available = true;
			plan.Reason = null;
			return;
		}
		// снимок целостности файлов: повторные входы в игру не хэшируют каждый байт
		foreach (LangFile file in files) if (!String.Equals(Policy.HashFile(file.Source), file.Sha256, StringComparison.OrdinalIgnoreCase)) { plan.Reason = "hash"; return; }
		// A failed stamp write is silent; its only cost is a full rehash on the next Read.
		WriteStamp(json, info, files);
		plan.Available = true;
		plan.Reason = null;
	}
	private static void Copy(LangResult plan) {
		string destDir;
		// Exceptions from preparing the folder are marked "io" and rethrown to Apply, which then
		// falls back to English.
		try { destDir = Path.Combine(PlayerHost.LocalLowRoot(), GameIdentity.CompanyUnderscored, "Outvokrs", "i18n"); Directory.CreateDirectory(destDir); Policy.Ordinary(destDir); }
		catch (UnauthorizedAccessException) { plan.Reason = "io"; throw; } catch (IOException) { plan.Reason = "io"; throw; }
		List<string[]> staged = new List<string[]>();
		try {
			foreach (LangFile file in plan.Files) {
				string final = Path.Combine(destDir, file.Name);
				if (File.Exists(final)) {
					FileInfo local = new FileInfo(final);
					// A file already in place is kept without hashing when its receipt line
					// matches, or when its length and write time equal the source's. Failing that,
					// a file of the right length is hashed, and if the hash is correct it gets a
					// fresh receipt.
					bool vouched = ReceiptMatches(destDir, file, local)
						|| (local.Length == file.Size
							&& local.LastWriteTimeUtc.Ticks == new FileInfo(file.Source).LastWriteTimeUtc.Ticks);
					if (vouched) { plan.Skipped++; continue; }
					if (local.Length == file.Size && FileVerify.HashIs(final, file.Sha256)) {
						WriteReceipt(destDir, file, local);
						plan.Skipped++; continue;
					}
				}
				// New content goes first to a .part file and is checked by size and hash, so a bad
				// copy never replaces an installed file.
				string part = Path.Combine(destDir, file.Name + ".part");
				File.Copy(file.Source, part, true);
				if (new FileInfo(part).Length != file.Size || !String.Equals(Policy.HashFile(part), file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("hash");
				staged.Add(new string[] { part, final, file.Source });
			}
			// Files are swapped in only after every file in the plan has been staged, so a failure
			// while staging leaves all installed files untouched.
			foreach (string[] pair in staged) {
				// Attributes such as read-only are cleared on the installed file before
				// File.Replace overwrites it.
				if (File.Exists(pair[1])) { File.SetAttributes(pair[1], FileAttributes.Normal); File.Replace(pair[0], pair[1], null); }
				else File.Move(pair[0], pair[1]);
				FileVerify.AlignStamp(pair[1], pair[2]);
				plan.Copied++;
			}
			// Receipts are rewritten for every installed file, skipped ones included, so the next
			// launch sees their current size and write time.
			foreach (LangFile file in plan.Files) { string inst = Path.Combine(destDir, file.Name); if (File.Exists(inst)) WriteReceipt(destDir, file, new FileInfo(inst)); }
		} catch (Exception) { foreach (string[] pair in staged) DeleteQuiet(pair[0]); throw; }
	}
	private static string ReceiptFile(string destDir) { return Path.Combine(destDir, "lang.receipt"); }
	/// <summary>
	/// A receipt line reads name:size:writeTicks:sha256 and must match the installed file exactly.
	/// Any read error returns false, so Copy falls back to its slower checks.
	/// </summary>
	private static bool ReceiptMatches(string destDir, LangFile file, FileInfo target) {
		try {
			string receipt = ReceiptFile(destDir);
			if (!File.Exists(receipt) || target == null || target.Length != file.Size) return false;
			string mark = file.Name + ":" + file.Size.ToString(CultureInfo.InvariantCulture) + ":" + target.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + ":" + file.Sha256;
			string[] lines = File.ReadAllText(receipt, DeliveryContract.Utf8).Replace("\r\n", "\n").Split(new char[] { '\n' });
			foreach (string line in lines) if (String.Equals(line, mark, StringComparison.Ordinal)) return true;
			return false;
		} catch (Exception) { return false; }
	}
	/// <summary>
	/// Keeps one line per file name: lines starting with "name:" are dropped and the new record is
	/// appended. Because Plain bans ':' in names, the prefix "a.txt:" cannot match another file's
	/// line.
	/// </summary>
	private static void WriteReceipt(string destDir, LangFile file, FileInfo target) {
		if (file == null || target == null || String.IsNullOrEmpty(file.Sha256)) return;
		string receipt = ReceiptFile(destDir);
		string prefix = file.Name + ":";
		string partial = receipt + ".part";
		string record = file.Name + ":" + target.Length.ToString(CultureInfo.InvariantCulture) + ":" + target.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + ":" + file.Sha256;
		List<string> lines = new List<string>();
		try {
			// A receipt over 64 KiB, or one that cannot be read, is discarded, and the new file
			// holds only this record.
			if (File.Exists(receipt) && new FileInfo(receipt).Length <= 65536L) {
				string[] old = File.ReadAllText(receipt, DeliveryContract.Utf8).Replace("\r\n", "\n").Split(new char[] { '\n' });
				foreach (string line in old) if (line.Length > 0 && !line.StartsWith(prefix, StringComparison.Ordinal)) lines.Add(line);
			}
		} catch (Exception) {}
		lines.Add(record);
		try {
			// Text is written to receipt.part and then swapped in, so an interrupted write damages
			// only the .part file.
			File.WriteAllText(partial, String.Join("\n", lines.ToArray()) + "\n", DeliveryContract.Utf8);
			if (File.Exists(receipt)) File.Replace(partial, receipt, null); else File.Move(partial, receipt);
		} catch (Exception) { DeleteQuiet(partial); }
	}
	/// <summary>
	/// The stamp holds a header line, then "jsonLength:jsonTicks", then one
	/// "name:size:ticks:sha256" line per file in pack order. Lines are matched to files by
	/// position, blank lines are skipped and the counts must be equal. With two files, three file
	/// lines fail at the third, and one file line fails the final count check.
	/// </summary>
	private static bool StampMatches(string jsonPath, FileInfo json, List<LangFile> files) {
		string stamp = jsonPath + ".ok";
		try {
			if (!File.Exists(stamp) || new FileInfo(stamp).Length > 65536L) return false;
			string[] lines = File.ReadAllText(stamp, DeliveryContract.Utf8).Replace("\r\n", "\n").Split(new char[] { '\n' });
			if (lines.Length < 2 || lines[0] != "velrivia-lang-ok-v1") return false;
			string jsonMark = json.Length.ToString(CultureInfo.InvariantCulture) + ":" + json.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
			if (lines[1] != jsonMark) return false;
			int index = 0;
			for (int i = 2; i < lines.Length; i++) {
				if (lines[i].Length == 0) continue;
				if (index >= files.Count) return false;
				LangFile file = files[index++];
				FileInfo local = new FileInfo(file.Source);
				// Ticks come from the source file as it is now, so touching a pack file
				// invalidates the stamp even when its size is unchanged.
				string mark = file.Name + ":" + file.Size.ToString(CultureInfo.InvariantCulture) + ":" + local.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + ":" + file.Sha256;
				if (!String.Equals(lines[i], mark, StringComparison.Ordinal)) return false;
			}
			return index == files.Count;
		} catch (Exception) { return false; }
	}
	private static void WriteStamp(string jsonPath, FileInfo json, List<LangFile> files) {
		StringBuilder sb = new StringBuilder();
		sb.Append("velrivia-lang-ok-v1\n");
		sb.Append(json.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(json.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\n');
		foreach (LangFile file in files) {
			FileInfo local = new FileInfo(file.Source);
			sb.Append(file.Name).Append(':').Append(file.Size.ToString(CultureInfo.InvariantCulture)).Append(':').Append(local.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)).Append(':').Append(file.Sha256).Append('\n');
		}
		string stamp = jsonPath + ".ok"; string part = stamp + ".part";
		try { File.WriteAllText(part, sb.ToString(), DeliveryContract.Utf8); if (File.Exists(stamp)) File.Replace(part, stamp, null); else File.Move(part, stamp); }
		catch (Exception) { DeleteQuiet(part); }
	}
	/// <summary>
	/// Only Available, Reason and Files are copied; the list is new, but its LangFile entries are
	/// shared with the source.
	/// </summary>
	private static LangResult ClonePlan(LangResult source) {
		LangResult clone = new LangResult { Available = source.Available, Reason = source.Reason };
		if (source.Files != null) { clone.Files = new List<LangFile>(source.Files.Count); foreach (LangFile file in source.Files) clone.Files.Add(file); }
		return clone;
	}
	/// <summary>
	/// The key combines the path, size and write ticks of pack.json, the availability flag and each
	/// listed file's current size and ticks. A file that cannot be read adds size -1 and ticks 0,
	/// and with no pack.json the key is "absent:" plus the folder.
	/// </summary>
	private static string MakeKey(LangResult plan) {
		string langRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang", "ru");
		string json = Path.Combine(langRoot, "pack.json");
		if (!File.Exists(json)) return "absent:" + langRoot;
		FileInfo info = new FileInfo(json);
		StringBuilder sb = new StringBuilder();
		sb.Append(json).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('|').Append(plan.Available ? "1" : "0");
		if (plan.Files != null) foreach (LangFile file in plan.Files) {
			long size = -1; long ticks = 0;
			try { FileInfo local = new FileInfo(file.Source); size = local.Length; ticks = local.LastWriteTimeUtc.Ticks; } catch (Exception) {}
			sb.Append('|').Append(file.Name).Append(':').Append(size).Append(':').Append(ticks).Append(':').Append(file.Sha256);
		}
		return sb.ToString();
	}

	private static void LogInvalid(string reason) { if (logged) return; logged = true; LauncherLog.Line("lang pack invalid " + reason); }
	/// <summary>
	/// Allows only a bare file name of 1 to 180 characters that is not "." or ".." and holds no
	/// control characters, path separators, colon or wildcard and reserved characters.
	/// </summary>
	private static bool Plain(string name) {
		if (String.IsNullOrEmpty(name) || name.Length > 180 || name == "." || name == "..") return false;
		foreach (char value in name) if (value < 32 || value == '/' || value == '\\' || value == ':' || value == '*' || value == '?' || value == '"' || value == '<' || value == '>' || value == '|') return false;
		return true;
	}
	/// <summary>
	/// Null, a string or a non-enumerable value yields an empty sequence instead of an error.
	/// </summary>
	private static IEnumerable Items(object value) { if (value == null || value is string || !(value is IEnumerable)) return new object[0]; return (IEnumerable)value; }
	private static string Text(Dictionary<string, object> map, string key) { object value; if (map == null || !map.TryGetValue(key, out value)) return null; return value as string; }
	/// <summary>
	/// Returns -1 for null or for values that do not convert, and every size check treats that as
	/// invalid.
	/// </summary>
	private static long AsLong(object value) { try { return value == null ? -1 : Convert.ToInt64(value, CultureInfo.InvariantCulture); } catch (Exception) { return -1; } }
	private static void DeleteQuiet(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) {} }
}

/// <summary>
/// Holds one resolution result. Reason holds short codes such as "absent", "io", "json", "name",
/// "size" or "hash" and is null when the pack is usable; Copy counts Copied and Skipped.
/// </summary>
internal sealed class LangResult {
	internal bool Available, UseRussian;
	internal string Reason, Argument;
	internal List<LangFile> Files;
	internal int Copied, Skipped;
}

/// <summary>
/// Holds one pack entry: Source is the full path under lang\ru, and Size and Sha256 are filled only
/// after the entry passes its checks in Read.
/// </summary>
internal sealed class LangFile {
	internal string Name, Source, Sha256;
	internal long Size;
}

/// <summary>
/// Holds fields parsed from the inspect command's JSON output, with Raw keeping the JSON line
/// itself; missing numbers read as 0 and missing flags as false.
/// </summary>
internal sealed class OriginalInspect {
	internal bool Ok;
	internal bool Found;
	internal bool NeedsOriginalClosed;
	internal string Raw;
	internal string Code;
	internal string Directory;
	internal string PlayerName;
	internal string LastModifiedIso;
	internal int Level, VipLevel, HeroesCount, AnimasCount;
	internal long Gems, Gold, Energy, UncommittedEventsBytes;
}

internal sealed class OriginalImportResult {
	internal bool Ok;
	internal string Raw;
	internal string Code;
	internal string PlayerName;
	internal int Revision, Level, HeroesCount;
}

/// <summary>
/// Each call locates the tool, runs it once and converts its reply; Inspect allows 60 seconds and
/// Import allows 120.
/// </summary>
internal static class OriginalCacheImport {
	private const int InspectMs = 60000;
	private const int ImportMs = 120000;
	/// <summary>
	/// True when node.exe and import-original.js are both found in one of the searched folders.
	/// </summary>
	internal static bool Available() {
		string node, script;
		return Locate(out node, out script);
	}
	internal static OriginalInspect Inspect(string optionalDir) {
		List<string> args = new List<string> { "inspect" };
		if (!String.IsNullOrEmpty(optionalDir)) args.Add(optionalDir);
		Dictionary<string, object> map;
		string raw;
		Run(args.ToArray(), null, InspectMs, out map, out raw);
		OriginalInspect result = new OriginalInspect { Raw = raw };
		Fill(result, map);
		return result;
	}
	internal static OriginalImportResult Import(string token, string optionalDir, string gameRoot) {
		// The token is checked before the tool is located, and it is sent on standard input rather
		// than on the command line.
		if (String.IsNullOrEmpty(token)) throw new IOException("LOGIN_REQUIRED");
		List<string> args = new List<string> { "import", "--origin", LauncherEndpoints.Origin, "--prefix", LauncherEndpoints.Prefix };
		if (!String.IsNullOrEmpty(optionalDir)) { args.Add("--dir"); args.Add(optionalDir); }
		// The game root is passed only when that directory exists.
		if (!String.IsNullOrEmpty(gameRoot) && Directory.Exists(gameRoot)) { args.Add("--game-root"); args.Add(gameRoot); }
		Dictionary<string, object> map;
		string raw;
		Run(args.ToArray(), token + "\n", ImportMs, out map, out raw);
		OriginalImportResult result = new OriginalImportResult { Raw = raw };
		Fill(result, map);
		return result;
	}
	private static bool Locate(out string node, out string script) {
		node = null; script = null;
		// Bundled tools under code\Tools come first, and the Tools folder of the saved game root
		// is tried next.
		string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "code", "Tools");
		if (Pair(bundled, out node, out script)) return true;
		string saved = LauncherPaths.SavedRoot();
		if (!String.IsNullOrEmpty(saved) && Pair(Path.Combine(saved, "Tools"), out node, out script)) return true;
		return false;
	}
	private static bool Pair(string dir, out string node, out string script) {
		node = Path.Combine(dir, "node.exe");
		script = Path.Combine(dir, "import-original.js");
		return File.Exists(node) && File.Exists(script);
	}
	private static void Run(string[] args, string stdin, int timeoutMs, out Dictionary<string, object> map, out string raw) {
		string node, script;
		if (!Locate(out node, out script)) throw new IOException("IMPORT_TOOL_MISSING");
		StringBuilder arguments = new StringBuilder();
		// Every argument goes through Quote, and --no-warnings comes before the script path so
		// node itself takes it.
		arguments.Append("--no-warnings ").Append(Quote(script));
		for (int i = 0; i < args.Length; i++) arguments.Append(' ').Append(Quote(args[i]));
		ProcessStartInfo info = new ProcessStartInfo(node, arguments.ToString()) {
			WorkingDirectory = Path.GetDirectoryName(script),
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			StandardOutputEncoding = DeliveryContract.Utf8,
			StandardErrorEncoding = DeliveryContract.Utf8
		};
		using (Process child = Process.Start(info)) {
			if (child == null) throw new IOException("IMPORT_TOOL_START");
			StringBuilder output = new StringBuilder();
			StringBuilder error = new StringBuilder();
			// Both streams are drained on background threads during the wait, so a child that
			// fills its output pipe cannot stall before exiting.
			Thread outputReader = new Thread(() => { try { output.Append(child.StandardOutput.ReadToEnd()); } catch (Exception) { } });
			Thread errorReader = new Thread(() => { try { error.Append(child.StandardError.ReadToEnd()); } catch (Exception) { } });
			outputReader.IsBackground = true; errorReader.IsBackground = true; outputReader.Start(); errorReader.Start();
			try {
				if (!String.IsNullOrEmpty(stdin)) {
					byte[] bytes = DeliveryContract.Utf8.GetBytes(stdin);
					child.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
				}
			} finally { try { child.StandardInput.Close(); } catch (Exception) { } }
			// On timeout the child is killed, given up to 5 seconds to exit, and IMPORT_TIMEOUT is
			// thrown.
			if (!child.WaitForExit(timeoutMs)) {
				try { child.Kill(); } catch (Exception) { }
				try { child.WaitForExit(5000); } catch (Exception) { }
				throw new IOException("IMPORT_TIMEOUT");
			}
			// Each reader thread gets up to 2 seconds to finish; only the length of stderr is
			// logged, never its text.
			outputReader.Join(2000); errorReader.Join(2000);
			if (error.Length > 0) LauncherLog.Line("import-original stderr bytes " + error.Length);
			string stdout = output.ToString();
			// The reply is the last non-empty output line that parses as a JSON object; if there
			// is none, a fixed IMPORT_PARSE failure is used for both map and raw.
			raw = LastLine(stdout);
			map = Parse(raw);
			if (map == null) {
				map = new Dictionary<string, object> { { "ok", false }, { "code", "IMPORT_PARSE" } };
				raw = "{\"ok\":false,\"code\":\"IMPORT_PARSE\"}";
			}
		}
	}
	private static void Fill(OriginalInspect result, Dictionary<string, object> map) {
		result.Ok = Flag(map, "ok");
		result.Found = Flag(map, "found");
		result.NeedsOriginalClosed = Flag(map, "needsOriginalClosed");
		result.Code = Text(map, "code");
		result.Directory = Text(map, "directory");
		result.PlayerName = Text(map, "playerName");
		result.LastModifiedIso = Text(map, "lastModifiedIso");
		result.Level = AsInt(map, "level");
		result.VipLevel = AsInt(map, "vipLevel");
		result.HeroesCount = AsInt(map, "heroesCount");
		result.AnimasCount = AsInt(map, "animasCount");
		result.Gems = AsLong(map, "gems");
		result.Gold = AsLong(map, "gold");
		result.Energy = AsLong(map, "energy");
		result.UncommittedEventsBytes = AsLong(map, "uncommittedEventsBytes");
		// A failure without its own code is reported as IMPORT_FAILED, so callers always get a
		// code when Ok is false.
		if (!result.Ok && String.IsNullOrEmpty(result.Code)) result.Code = "IMPORT_FAILED";
	}
	private static void Fill(OriginalImportResult result, Dictionary<string, object> map) {
		result.Ok = Flag(map, "ok");
		result.Code = Text(map, "code");
		result.PlayerName = Text(map, "playerName");
		result.Revision = AsInt(map, "revision");
		result.Level = AsInt(map, "level");
		result.HeroesCount = AsInt(map, "heroesCount");
		if (!result.Ok && String.IsNullOrEmpty(result.Code)) result.Code = "IMPORT_FAILED";
	}
	private static Dictionary<string, object> Parse(string line) {
		if (String.IsNullOrEmpty(line)) return null;
		try { return DeliveryContract.Json.DeserializeObject(line) as Dictionary<string, object>; }
		catch (Exception) { return null; }
	}
	private static string LastLine(string stdout) {
		if (String.IsNullOrEmpty(stdout)) return null;
		string[] lines = stdout.Replace("\r\n", "\n").Split(new char[] { '\n' });
		for (int i = lines.Length - 1; i >= 0; i--) {
			string value = lines[i].Trim();
			if (value.Length != 0 && Parse(value) != null) return value;
		}
		return null;
	}
	/// <summary>
	/// Double quotes are removed and trailing backslashes doubled so the closing quote is not
	/// escaped: C:\x\ becomes "C:\x\\" and ab"c becomes "abc".
	/// </summary>
	private static string Quote(string value) {
		if (value == null) value = String.Empty;
		string stripped = value.Replace("\"", String.Empty);
		int trailing = stripped.Length - stripped.TrimEnd('\\').Length;
		return "\"" + stripped + new string('\\', trailing) + "\"";
	}
	/// <summary>
	/// Only a JSON true counts; a string "true" or a number gives false.
	/// </summary>
	private static bool Flag(Dictionary<string, object> map, string key) { object value; return map != null && map.TryGetValue(key, out value) && value is bool && (bool)value; }
	private static string Text(Dictionary<string, object> map, string key) { object value; if (map == null || !map.TryGetValue(key, out value)) return null; return value as string; }
	/// <summary>
	/// Values outside the int range overflow the checked cast and become 0.
	/// </summary>
	private static int AsInt(Dictionary<string, object> map, string key) { try { return checked((int)AsLong(map, key)); } catch (Exception) { return 0; } }
	/// <summary>
	/// Missing, null or unconvertible values give 0, unlike the -1 that LanguagePack uses.
	/// </summary>
	private static long AsLong(Dictionary<string, object> map, string key) {
		object value;
		if (map == null || !map.TryGetValue(key, out value) || value == null) return 0;
		try { return Convert.ToInt64(value, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
	}
}
