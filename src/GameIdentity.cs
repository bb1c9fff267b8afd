using System.IO;
using System.Text.RegularExpressions;

// Company and game identity. The current identity is JALDANO.T062/Obvaren. Matching accepts
// exactly the JALDANO.T<three-digit> vendor shape (dotted or underscored); any other vendor
// name is never touched.
internal static class GameIdentity {
  internal const string Company = "JALDANO.T062";
  internal const string Product = "Obvaren";
  // Space reserved for a fresh game cache while the current identity is absent (9 GiB).
  internal const long FreshCacheReserveBytes = 9663676416L;
  // Unity's underscored vendor spelling.
  internal static string CompanyUnderscored { get { return Company.Replace('.', '_'); } }
  // The one product registry key: HKCU\Software\JALDANO.T062\Obvaren.
  internal static string RegistryKey { get { return @"Software\" + Company + @"\" + Product; } }

  private static readonly Regex CompanyPattern = new Regex(
    @"\AJALDANO[._]T[0-9]{3}\z",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  private static readonly Regex UnityCachePattern = new Regex(
    @"\A(JALDANO[._]T[0-9]{3})_Obvaren\z",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  internal static bool IsVelriviaCompany(string name) {
    return name != null && CompanyPattern.IsMatch(name);
  }
  internal static bool IsCurrentCompany(string name) {
    // The underscored spelling is turned into the dotted one before comparing, so "jaldano_t062"
    // matches and "JALDANO.T061" does not.
    return IsVelriviaCompany(name)
        && string.Equals(name.Replace('_', '.'), Company, System.StringComparison.OrdinalIgnoreCase);
  }
  internal static bool IsProduct(string name) {
    // A null name never matches.
    return string.Equals(name, Product, System.StringComparison.OrdinalIgnoreCase);
  }
  // The vendor spelling of a Unity <Company_Product> cache folder, or null.
  internal static string UnityCacheCompany(string name) {
    // A null name is matched as empty and yields null; group 1 keeps the vendor spelling as found
    // on disk.
    Match match = UnityCachePattern.Match(name ?? "");
    return match.Success ? match.Groups[1].Value : null;
  }
  // Every LocalLow and Unity location the current identity uses.
  internal static string[] CurrentDirectories(string localLow) {
    // Both the dotted and the underscored vendor spellings are listed for the data folder and for
    // the Unity cache folder.
    return new string[] {
      Path.Combine(localLow, Company, Product),
      Path.Combine(localLow, CompanyUnderscored, Product),
      Path.Combine(localLow, "Unity", CompanyUnderscored + "_" + Product),
      Path.Combine(localLow, "Unity", Company + "_" + Product) };
  }
  internal static bool CurrentPresent(string localLow) {
    foreach (string candidate in CurrentDirectories(localLow)) {
      if (Directory.Exists(candidate)) return true;
    }
    return false;
  }
}
