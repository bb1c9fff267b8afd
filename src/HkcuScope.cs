using System;
using System.Text.RegularExpressions;

// The launcher's Software root. Absent the variable, or when it does not match the
// test scope shape, the launcher uses HKCU\Software as is.
internal static class HkcuScope {
  internal static string Software {
    get {
      string scope = Environment.GetEnvironmentVariable("VELRIVIA_PT1_HKCU_SOFTWARE");
      // Only Software\VelriviaPt1Test\ followed by 1 to 64 letters, digits or hyphens is accepted,
      // so the variable cannot move the root to another part of HKCU.
      if (scope == null || !Regex.IsMatch(scope, @"\ASoftware\\VelriviaPt1Test\\[A-Za-z0-9-]{1,64}\z")) return "Software";
      return scope;
    }
  }
}
