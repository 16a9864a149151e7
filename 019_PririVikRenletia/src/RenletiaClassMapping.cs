using System;

namespace PririVik.Renletia
{
  /// <summary>
  /// Provides declaration of the name a <see cref="RenletiaBase"/> deriving class  maps onto.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class RenletiaClassMapping : Attribute
  {
    public readonly string TableName;
    /// <summary>
    /// Minor version of the table layout, compared against the property's ExistsSinceMinorVersion.
    /// </summary>
    public readonly int MinorVersion;

    public RenletiaClassMapping(string tableName, int minorVersion)
    {
      MinorVersion = minorVersion;
      TableName = tableName;
    }
  }
}
