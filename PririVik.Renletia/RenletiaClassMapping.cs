using System;

namespace PririVik.Renletia
{
  /// <summary>
  /// Provides declaration of the name a <see cref="RenletiaBase"/> deriving class  maps onto.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class RenletiaClassMappingAttribute : Attribute
  {
    public readonly string TableName;
    /// <summary>
    /// Minor version of the table layout, compared against the property's ExistsSinceMinorVersion.
    /// </summary>
    public readonly int MinorVersion;

    public static class MappingVersions
    {
      public const int v201505 = 0;
    }

    public RenletiaClassMappingAttribute(string tableName, int minorVersion = 0)
    {
      MinorVersion = minorVersion;
      TableName = tableName;
    }
  }
}
