using System.Reflection;

namespace BrinoZo
{
  /// <summary>
  /// Helper class to make version display pretty.
  /// </summary>
  public class PrettyVersion
  {
    /// <summary>
    /// Yields a complete product version string.
    /// </summary>
    /// <param name="appName">Product application name.</param>
    public static string GetPrettyAppNameAndVersion(string appName)
    {
      var result = appName + " v" + GetPrettyVersion();
      // A major version of 0 marks a build that gets the warning suffix appended.
      if (Assembly.GetEntryAssembly().GetName().Version.Major == 0) result += "  - CONFIDENTIAL! DO NOT DISTRIBUTE!";
      return result;
    }

    /// <summary>
    /// Yields a shortened ProductVersion string, without the trailing zeros.
    /// </summary>
    public static string GetPrettyVersion()
    {
      var v = Assembly.GetEntryAssembly().GetName().Version;
      if (v.Major == 0) return v.ToString();
      var version = v.Major + "." + v.Minor;
      if (v.Build != 0) version += "." + v.Build;
      return version;
    }
  }
}
