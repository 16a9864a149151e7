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
    /// <summary>
    /// Not used as a search criterion, so no index is created for it.
    /// </summary>
    public readonly bool IsNonQueryable;

    public RenletiaPropertyMapping(
      string columnName,
      RenletiaDataTypes sqlLiteType,
      bool isNullable = true,
      bool belongsToTemplate = true,
      int existsSinceMinorVersion = 0,
      string defaultValue = "",
      bool isNonQueryable = false,
      bool isConsolidable = true)
    {
      ColumnName = columnName;
      DataType = sqlLiteType;
      IsNullable = isNullable;
      // A value that is not consolidable (an outcome rather than a setting) is not carried into template copies.
      BelongsToTemplate = belongsToTemplate && isConsolidable;
      ExistsSinceMinorVersion = existsSinceMinorVersion;
      DdlDefaultValue = defaultValue;
      IsNonQueryable = isNonQueryable;
    }
  }
}
