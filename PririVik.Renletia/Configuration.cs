using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using System.Data.SQLite;

namespace PririVik.Renletia
{
  /// <summary>
  /// Provides the initialization of this RENLETIA library for applications using it.
  /// </summary>
  public static class Configuration
  { 
    #region AddingAccessToEmbeddedResourcesOfThisRENLETIALibrary

    /// <summary>
    /// This method will initialize the RENLETIA mechanics within the application, e.g. it makes SQLite load its native library early.
    /// Call this method in the context of your application usage of RENLETIA at least once!
    /// </summary>
    public static void Initialize()
    {
      // Just short after the application starts we check for SQLSystemDll attempting to workaround to a possible crash later.
      // Don't remove this.
      using (new SQLiteConnection("Data Source=:memory:"))
      {}
    }
    #endregion
  }
}
