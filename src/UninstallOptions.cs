// Parsed --uninstall request and the per-root cleanup report.
using System.Collections.Generic;

internal sealed class UninstallOptions {
  internal bool Apply;
  internal bool Credentials;
  // Skips the running-process check.
  internal bool SkipProcessCheck;
  internal string Root;
}

/// <summary>
/// When Apply is false this is a preview: Removed lists what would go and Bytes is the tallied
/// estimate. Otherwise Bytes is what removal actually freed.
/// </summary>
internal sealed class CleanupReport {
  internal bool Apply;
  internal bool CredentialsRemoved;
  internal string Root;
  internal string RootRefusal;
  internal long Bytes;
  internal readonly List<string> Removed = new List<string>();
  /// <summary>
  /// Entries left in place on purpose, such as linked vendor directories.
  /// </summary>
  internal readonly List<string> Kept = new List<string>();
  internal readonly List<string> Errors = new List<string>();
}
