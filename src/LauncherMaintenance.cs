using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

// Launcher self-maintenance: logs and staging leave only by fixed launcher-generated
// names, stale names only after an age, and removal never follows links or junctions.
internal static class SafeDelete {
  /// <summary>
  /// Mirrors BY_HANDLE_FILE_INFORMATION; the field order and widths must stay as they are.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct Info {
    public uint attributes;
    public System.Runtime.InteropServices.ComTypes.FILETIME created, accessed, written;
    public uint volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
  }
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
    IntPtr security, uint disposition, uint flags, IntPtr template);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);
  private static bool Query(string file, out Info info) {
    info = new Info();
    // Access 0 reads metadata only, share 7 allows read, write and delete, and 3 is OPEN_EXISTING;
    // the reparse flag opens a link itself and the backup flag is needed to open a directory.
    using (SafeFileHandle handle = CreateFileW(file, 0, 7, IntPtr.Zero, 3,
                                               0x02200000 /* reparse | backup */,
                                               IntPtr.Zero)) {
      return !handle.IsInvalid && GetFileInformationByHandle(handle, out info);
    }
  }
  // The number of hard links to the file; 1 when it cannot be queried.
  internal static uint Links(string file) {
    // Treating an unqueryable file as having one link means RemoveFile counts its bytes as freed.
    Info info; return Query(file, out info) ? info.links : 1;
  }
  // A reparse point (symbolic link or junction) is never followed.
  internal static bool IsLink(FileSystemInfo info) {
    return (info.Attributes & FileAttributes.ReparsePoint) != 0;
  }
  internal static bool IsLink(string path) {
    // Attributes that cannot be read count as "not a link".
    try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
    catch (Exception) { return false; }
  }
  internal static long Remove(string path) {
    // A missing path frees nothing and returns 0.
    if (File.Exists(path)) return RemoveFile(new FileInfo(path));
    if (Directory.Exists(path)) return RemoveTree(new DirectoryInfo(path));
    return 0;
  }
  // (volume, index) directory entries already counted for this report. A file with
  // several hard links is charged once, on the last of its names seen here.
  internal sealed class Tally {
    private readonly Dictionary<string, uint> seen = new Dictionary<string, uint>(StringComparer.Ordinal);
    internal long Bytes;
    internal void Add(string path) {
      if (File.Exists(path)) Leaf(new FileInfo(path));
      else if (Directory.Exists(path)) Tree(new DirectoryInfo(path));
    }
    private void Tree(DirectoryInfo dir) {
      // Linked directories add nothing, matching RemoveTree, which frees 0 bytes for a link.
      if (IsLink(dir)) return;
      foreach (FileSystemInfo child in dir.EnumerateFileSystemInfos()) {
        DirectoryInfo sub = child as DirectoryInfo;
        if (sub != null) Tree(sub); else Leaf((FileInfo)child);
      }
    }
    private void Leaf(FileInfo file) {
      if (IsLink(file)) return;
      Info info;
      // A file that cannot be queried or has a single link is charged at once.
      if (!Query(file.FullName, out info) || info.links <= 1) { Bytes += file.Length; return; }
      string key = info.volume.ToString("x8") + ":" + info.indexHigh.ToString("x8")
                 + info.indexLow.ToString("x8");
      // A missing key leaves links at 0, so the first sighting stores 1. For example, a file with
      // 3 links is charged on its third name and never charged if only two of its names are in the
      // tally.
      uint links; seen.TryGetValue(key, out links); seen[key] = ++links;
      // Charged only when every link of the file has been seen in the tally.
      if (links == info.links) Bytes += file.Length;
    }
  }
  private static long RemoveTree(DirectoryInfo dir) {
    // A directory link names storage outside this tree. Remove only the link itself;
    // never recurse through it.
    if (IsLink(dir)) { dir.Delete(false); return 0; }
    long bytes = 0;
    foreach (FileSystemInfo child in dir.EnumerateFileSystemInfos()) {
      DirectoryInfo sub = child as DirectoryInfo;
      bytes += sub != null ? RemoveTree(sub) : RemoveFile((FileInfo)child);
    }
    // Delete refuses a read-only directory, so that attribute is cleared first.
    if ((dir.Attributes & FileAttributes.ReadOnly) != 0) dir.Attributes &= ~FileAttributes.ReadOnly;
    dir.Delete(false);
    return bytes;
  }
  private static long RemoveFile(FileInfo file) {
    // Only a file that is neither a link nor shared by other hard links counts as freed.
    long bytes = 0;
    // Links is read before Delete. When names are removed one by one, the last remaining name sees
    // one link and is the one counted.
    if (!IsLink(file)) { if (Links(file.FullName) <= 1) bytes = file.Length;
      if ((file.Attributes & FileAttributes.ReadOnly) != 0) file.Attributes &= ~FileAttributes.ReadOnly;
    }
    file.Delete();
    return bytes;
  }
}
// The launcher's own directory: its Logs and update staging folders.
internal static class LauncherDirs {
  internal static string Base {
    get { return Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)); }
  }
  internal static string Logs { get { return Path.Combine(Base, "Logs"); } }
  internal static string Staging { get { return Path.Combine(Base, "_update_staging"); } }
}
// Every path the launcher removes by a fixed, generated name. Package names are rebuilt
// from the version string, so an absolute or traversal name cannot occur; every failure
// keeps the file or directory.
internal static class UpdateHygiene {
  private static readonly Regex PackagePattern =
    new Regex(@"\Aupdate-[A-Za-z0-9._-]{1,80}\.zip(\.part)?\z",
              RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  private static readonly Regex HelperPattern =
    new Regex(@"\Aovk-launcher-update-[0-9]{1,10}\.cmd\z",
              RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  internal static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

  internal static string PackageName(string version) {
    // Every character outside the set becomes '-', e.g. "1.2 beta/3" gives
    // "update-1.2-beta-3.zip". The length limit matches PackagePattern, and ".." is refused so the
    // name cannot step out of Logs.
    string base_ = Regex.Replace(version ?? "", @"[^A-Za-z0-9._-]", "-");
    if (base_.Length == 0 || base_.Length > 80 || base_.Contains("..")) throw new IOException("UPDATE_OFFER");
    return "update-" + base_ + ".zip";
  }
  internal static bool IsPackage(string name) { return PackagePattern.IsMatch(name ?? ""); }
  internal static bool IsHelper(string name) { return HelperPattern.IsMatch(name ?? ""); }

  // Removes only generated update packages in Logs. Returns how many were removed;
  // failures are diagnostics, never game failures.
  internal static int RemovePackages(string logs) { return RemovePackages(logs, DateTime.MaxValue); }
  // Only packages last written before the given time: a live download keeps a fresh
  // write time, so age keeps deletion from touching anything in use.
  internal static int RemovePackages(string logs, DateTime writtenBefore) {
    int removed = 0;
    try {
      // A linked Logs directory is never entered.
      if (!Directory.Exists(logs) || SafeDelete.IsLink(logs)) return 0;
      foreach (string file in Directory.GetFiles(logs)) {
        if (!IsPackage(Path.GetFileName(file))) continue;
        // Compared as UTC, so callers must pass a UTC cutoff.
        if (File.GetLastWriteTimeUtc(file) >= writtenBefore) continue;  // too fresh to prove unused
        // A package is counted only when Remove returns without throwing.
        try { SafeDelete.Remove(file); removed++; }
        catch (Exception ex) { LauncherLog.Line("update package keep " + ex.GetType().Name); }
      }
    } catch (Exception ex) { LauncherLog.Line("update packages " + ex.GetType().Name); }
    return removed;
  }
  // Removes the staging directory if it exists; a failure keeps it.
  internal static bool RemoveStaging(string staging) {
    try {
      if (!Directory.Exists(staging)) return false;
      SafeDelete.Remove(staging);
      return true;
    } catch (Exception ex) { LauncherLog.Line("update staging keep " + ex.GetType().Name); return false; }
  }
  // Stale packages, staging and helper scripts only once they are older than StaleAfter.
  internal static void CleanStale(string baseDir, string temp, DateTime nowUtc) {
    RemovePackages(Path.Combine(baseDir, "Logs"), nowUtc - StaleAfter);
    string staging = Path.Combine(baseDir, "_update_staging");
    // Staging age is taken from the directory's own write time and must be strictly greater than
    // StaleAfter.
    try { if (Directory.Exists(staging) && nowUtc - Directory.GetLastWriteTimeUtc(staging) > StaleAfter) RemoveStaging(staging); }
    catch (Exception) { }
    try {
      if (!Directory.Exists(temp)) return;
      foreach (string cmd in Directory.GetFiles(temp, "jaldano-launcher-update-*.cmd")) {
        if (!IsHelper(Path.GetFileName(cmd))) continue;
        if (nowUtc - File.GetLastWriteTimeUtc(cmd) <= StaleAfter) continue;
        try { SafeDelete.Remove(cmd); } catch (Exception) { }
      }
    } catch (Exception) { }
  }
}
// One fixed launcher record states which identity has started; only that exact value
// may authorize old-identity maintenance at startup.
internal static class IdentityCleanup {
  // Enumerates stale identities under LocalLow (the <Company>\<Product> data subtree,
  // never the <Company> parent unless it is left empty), Unity cache spellings and the
  // product subkeys of matching vendors in HKCU\Software. Vendor matching accepts any
  // JALDANO.T<3 digits> company; the product is exactly Obvaren.
  internal static void Collect(CleanupReport report, bool includeCurrent, SafeDelete.Tally tally) {
    string localLow = PlayerHost.LocalLowRoot();
    if (Directory.Exists(localLow)) {
      foreach (DirectoryInfo company in new DirectoryInfo(localLow).GetDirectories()) {
        // Matching companies and products only; the parent is removed only when empty.
        if (!GameIdentity.IsVelriviaCompany(company.Name)) continue;
        // Without includeCurrent, the current vendor is skipped in either spelling.
        if (!includeCurrent && GameIdentity.IsCurrentCompany(company.Name)) continue;
        // A linked vendor directory is reported as kept and never entered.
        if (SafeDelete.IsLink(company)) { report.Kept.Add(company.FullName + " (ссылка)"); continue; }
        foreach (DirectoryInfo product in company.GetDirectories()) {
          // Only the Obvaren subdirectory is removed; other products under the same vendor stay.
          if (GameIdentity.IsProduct(product.Name)) Item(report, product.FullName, tally);
        }
        // Only in apply mode, and only after its product directory has been handled.
        if (report.Apply) RemoveIfEmpty(company, report);
      }
      string unityCache = Path.Combine(localLow, "Unity");
      // A linked Unity directory is not enumerated.
      if (Directory.Exists(unityCache) && !SafeDelete.IsLink(unityCache)) {
        foreach (DirectoryInfo cache in new DirectoryInfo(unityCache).GetDirectories()) {
          string vendor = GameIdentity.UnityCacheCompany(cache.Name);
          if (vendor == null) continue;
          if (!includeCurrent && GameIdentity.IsCurrentCompany(vendor)) continue;
          Item(report, cache.FullName, tally);
        }
      }
    }
    string registryRoot = HkcuScope.Software;
    // The key is opened writable only in apply mode, so a preview never has write access.
    using (RegistryKey software = Registry.CurrentUser.OpenSubKey(registryRoot, report.Apply)) {
      if (software == null) return;
      foreach (string vendor in software.GetSubKeyNames()) {
        if (!GameIdentity.IsVelriviaCompany(vendor)) continue;
        if (!includeCurrent && GameIdentity.IsCurrentCompany(vendor)) continue;
        try {
          bool empty;
          using (RegistryKey company = software.OpenSubKey(vendor, report.Apply)) {
            if (company == null) continue;
            foreach (string product in company.GetSubKeyNames()) {
              if (!GameIdentity.IsProduct(product)) continue;
              if (report.Apply) company.DeleteSubKeyTree(product, false);  // never Software\<vendor>
              report.Removed.Add(@"HKCU\" + registryRoot + @"\" + vendor + @"\" + product);
            }
            // Measured after the product deletions, while the key is still open; a vendor key
            // holding values or other subkeys stays.
            empty = company.SubKeyCount == 0 && company.ValueCount == 0;
          }
          if (report.Apply && empty) software.DeleteSubKey(vendor, false);
        } catch (Exception ex) { report.Errors.Add(@"HKCU\" + registryRoot + @"\" + vendor + ": " + ex.GetType().Name); }
      }
    }
  }
  internal static void Item(CleanupReport report, string path, SafeDelete.Tally tally) {
    // A path is recorded as removed only after Remove or the tally succeeds; any failure goes to
    // Errors instead.
    try { if (report.Apply) report.Bytes += SafeDelete.Remove(path); else tally.Add(path); report.Removed.Add(path); }
    catch (Exception ex) { report.Errors.Add(path + ": " + ex.GetType().Name); }
  }
  // Parent vendor directories are removed only while they stay empty.
  private static void RemoveIfEmpty(DirectoryInfo dir, CleanupReport report) {
    try {
      // Refresh is needed because this DirectoryInfo was taken before its product subdirectory was
      // removed.
      dir.Refresh();
      if (dir.Exists && dir.GetFileSystemInfos().Length == 0) dir.Delete(false);
    } catch (Exception ex) { report.Errors.Add(dir.FullName + ": " + ex.GetType().Name); }
  }
  // Old identities only; a preview reports the tallied bytes instead of removing.
  internal static CleanupReport RemoveOld(bool apply) {
    CleanupReport report = new CleanupReport { Apply = apply };
    SafeDelete.Tally tally = new SafeDelete.Tally();
    Collect(report, false, tally);
    // In apply mode, Bytes was already summed by Item from the actual removals.
    if (!apply) report.Bytes = tally.Bytes;
    return report;
  }
  internal static void AfterCleanSession() {
    try {
      // The record is saved before the removal, so a cleanup that fails or is interrupted is
      // retried by AtStartup.
      LauncherPaths.SaveIdentityStarted(GameIdentity.Company);
      Log(RemoveOld(true));
    } catch (Exception ex) { LauncherLog.Line("old identities " + ex.GetType().Name); }
  }
  internal static void AtStartup() {
    try {
      // An exact ordinal match is required; a missing or different record skips the cleanup.
      if (!string.Equals(LauncherPaths.IdentityStarted(), GameIdentity.Company, StringComparison.Ordinal)) return;
      Log(RemoveOld(true));
    } catch (Exception ex) { LauncherLog.Line("old identities " + ex.GetType().Name); }
  }
  private static void Log(CleanupReport report) {
    // Nothing is logged when nothing was found and nothing failed.
    if (report.Removed.Count == 0 && report.Errors.Count == 0) return;
    LauncherLog.Line("old identities removed " + report.Removed.Count + " freed " + report.Bytes
                     + " errors " + report.Errors.Count);
    // Errors are only counted above, not listed.
    foreach (string path in report.Removed) LauncherLog.Line("removed " + path);
  }
}
