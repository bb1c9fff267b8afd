using System.IO;
using Velrivia.PilotLauncher;

// Preflight disk budget: the required free bytes against the root's volume, then the
// cache reserve. The reserve is charged only while the current identity is absent; on a
// shared volume it adds to the requirement, otherwise it is checked on the LocalLow volume.
internal static class DiskBudget {
  internal static long CacheReserve(string localLow) {
    return GameIdentity.CurrentPresent(localLow) ? 0 : GameIdentity.FreshCacheReserveBytes;
  }
  internal static long Free(string path) {
    return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
  }
  internal static bool SameVolume(string a, string b) {
    return string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)),
                         System.StringComparison.OrdinalIgnoreCase);
  }
  internal static void Check(string root) {
    string localLow = PlayerHost.LocalLowRoot();
    long reserve = CacheReserve(localLow);
    long target = BaseContract.RequiredFreeBytes(0);
    long free = Free(root);
    // The base requirement is checked on the root's volume first, whether or not a reserve
    // applies.
    if (free < target) throw new IOException("BASE_DISK_SPACE");
    if (reserve == 0) return;
    if (SameVolume(root, localLow)) {
      // On one volume both come out of the same free space, e.g. a target plus the 9 GiB reserve
      // must both fit.
      if (free < target + reserve) throw new IOException("CACHE_DISK_SPACE");
    } else if (Free(localLow) < reserve) throw new IOException("CACHE_DISK_SPACE");
  }
}
