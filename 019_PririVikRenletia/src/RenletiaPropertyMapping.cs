using System;

namespace PririVik.Renletia
{
  /// <summary>
  /// Provides declaration of the column a property maps onto.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class RenletiaPropertyMapping : Attribute
  {
    public readonly string ColumnName;
    public readonly RenletiaDataTypes DataType;
    public readonly bool IsNullable;
    public readonly bool BelongsToTemplate;
    /// <summary>
    /// Minor version from which this column exists; 0 means it has always existed.
    /// </summary>
    public readonly int ExistsSinceMinorVersion;
    /// <summary>
    /// An empty string means no default value is given.
    /// </summary>
    public readonly string DdlDefaultValue;

    public RenletiaPropertyMapping(
      string columnName,
      RenletiaDataTypes sqlLiteType,
      bool isNullable,
      bool belongsToTemplate,
      int existsSinceMinorVersion = 0,
      string ddlDefaultValue = "")
    {
      ColumnName = columnName;
      DataType = sqlLiteType;
      IsNullable = isNullable;
      BelongsToTemplate = belongsToTemplate;
      ExistsSinceMinorVersion = existsSinceMinorVersion;
      DdlDefaultValue = ddlDefaultValue;
    }
  }
}
