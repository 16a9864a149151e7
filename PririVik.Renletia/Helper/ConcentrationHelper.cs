/*
 * Maps concentrations between BrinoZo.Concentration and RENLETIA Annotation records in both
 * directions. Reading switches on the annotation's type and writing switches on the
 * concentration's base unit. Molar is the only unit that is rescaled: it is stored as millimolar,
 * while gram per litre and dimensionless values pass through unchanged. Any other type or unit is
 * logged as a warning and kept as a dimensionless raw number, so such a value reads back as
 * Dimless. The original unit text travels in TextValue, and UpdateRenletiaAnnotation writes the
 * same mapping into an existing annotation, but only when its role is target, ligand or
 * denaturant.
 */
using PririVik.Renletia.DataModel;
using System.Diagnostics;
using static PririVik.Renletia.Helper.Logging;
using Types = PririVik.Renletia.DataModel.Types;

namespace PririVik.Renletia.Helper
{
  public static class ConcentrationHelper
  {
    /// <summary>
    /// Converts an <see cref="Annotation">RENLETIA-representation</see> of a <see cref="BrinoZo.Concentration"/> to a <see cref="BrinoZo.Concentration"/> object instance.
    /// </summary>
    public static BrinoZo.Concentration FromRenletiaAnnotation(Annotation ann)
    {
      double baseValue;
      BrinoZo.Concentration.BaseUnits baseUnit;
      // The stored type is read as its enum, so an mM annotation holding 2.5 becomes 0.0025 Molar.
      switch ((Types.AnnotationType.AnnotationTypes)ann.AnnotationType)
      {
        case Types.AnnotationType.AnnotationTypes.mM:
          baseValue = ann.NumericValue / 1000.0;
          baseUnit = BrinoZo.Concentration.BaseUnits.Molar;
          break;
        case Types.AnnotationType.AnnotationTypes.gL:
          baseValue = ann.NumericValue;
          baseUnit = BrinoZo.Concentration.BaseUnits.GramPerLitre;
          break;
        case Types.AnnotationType.AnnotationTypes.dimless:
          baseValue = ann.NumericValue;
          baseUnit = BrinoZo.Concentration.BaseUnits.Dimless;
          break;
        // An unknown type keeps its number unscaled, so a millimolar-like value would not be
        // divided by 1000 here.
        default:
          TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "Cannot convert RENLETIA Annotation into a concentration-value, because its type is either an unknown or an inappropriate unit for concentration! Using Fallback!");
          baseValue = ann.NumericValue;
          baseUnit = BrinoZo.Concentration.BaseUnits.Dimless;
          break;
      }
      string originalUnit = ann.TextValue;
      // Empty text becomes null, so the resulting concentration never carries an empty original
      // unit.
      if (string.IsNullOrEmpty(originalUnit)) originalUnit = null;
      // The concentration is built in base units, so callers see molar values rather than
      // millimolar ones.
      return new BrinoZo.Concentration(baseValue, baseUnit, originalUnit);
    }
    /// <summary>
    /// Converts a <see cref="BrinoZo.Concentration"/> to an <see cref="Annotation">RENLETIA-representation</see> new RENLETIA Annotation instance.
    /// </summary>
    public static Annotation ToRenletiaAnnotation(BrinoZo.Concentration concentration)
    {
      // Only the type, numeric value and text value are set below; the role and any other fields
      // keep what the constructor gives them.
      var ann = new Annotation();
      switch (concentration.BaseUnit)
      {
        case BrinoZo.Concentration.BaseUnits.Dimless:
          ann.AnnotationType = (Types.AnnotationType)Types.AnnotationType.AnnotationTypes.dimless;
          ann.NumericValue = concentration.BaseValue;
          break;
        case BrinoZo.Concentration.BaseUnits.Molar:
          ann.AnnotationType = (Types.AnnotationType)Types.AnnotationType.AnnotationTypes.mM;
          // Molar values are stored in mM: 0.0025 M is saved as 2.5, which FromRenletiaAnnotation
          // divides back by 1000.
          ann.NumericValue = concentration.BaseValue * 1000.0;
          break;
        case BrinoZo.Concentration.BaseUnits.GramPerLitre:
          ann.AnnotationType = (Types.AnnotationType)Types.AnnotationType.AnnotationTypes.gL;
          ann.NumericValue = concentration.BaseValue;
          break;
        // This case is reached only for a base unit not listed above, and the value is stored
        // unscaled as dimensionless, so it reads back as Dimless.
        default:
          TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "Cannot convert a concentration-value into an RENLETIA Annotation, because the concentration unit is not being handled!");
          ann.AnnotationType = (Types.AnnotationType)Types.AnnotationType.AnnotationTypes.dimless;
          ann.NumericValue = concentration.BaseValue;
          break;
      }
      // OriginalUnit is copied as it is, so null stays null and only reads back as null in
      // FromRenletiaAnnotation.
      ann.TextValue = concentration.OriginalUnit;
      return ann;
    }
    /// <summary>
    /// Converts a <see cref="BrinoZo.Concentration"/> to an <see cref="Annotation">RENLETIA-representation</see>, which is updated in the process.
    /// </summary>
    public static void UpdateRenletiaAnnotation(BrinoZo.Concentration concentration, Annotation annotation)
    {
      // An annotation in any other role is left untouched, and only a warning is logged.
      if ((Types.AnnotationRole.AnnotationRoles)annotation.AnnotationRole != Types.AnnotationRole.AnnotationRoles.target
          && (Types.AnnotationRole.AnnotationRoles)annotation.AnnotationRole != Types.AnnotationRole.AnnotationRoles.ligand
          && (Types.AnnotationRole.AnnotationRoles)annotation.AnnotationRole != Types.AnnotationRole.AnnotationRoles.denaturant)
      {
        TheTraceSource.TraceEvent(TraceEventType.Warning, 0,
          "Trying to update an annotation other than ligand or target with concentration!");
        return;
      }

      // Uses the same unit mapping as ToRenletiaAnnotation, so both paths store identical values.
      switch (concentration.BaseUnit)
      {
        case BrinoZo.Concentration.BaseUnits.Dimless:
          annotation.AnnotationType = (Types.AnnotationType)Types.AnnotationType.AnnotationTypes.dimless;
          annotation.NumericValue = concentration.BaseValue;
          break;
        case BrinoZo.Concentration.BaseUnits.Molar:
          annotation.AnnotationType = (Types.AnnotationType)Types.AnnotationType.AnnotationTypes.mM;
          // With the same millimolar scaling, 0.5 M is stored as 500.
          annotation.NumericValue = concentration.BaseValue*1000.0;
          break;
        case BrinoZo.Concentration.BaseUnits.GramPerLitre:
          annotation.AnnotationType = (Types.AnnotationType)Types.AnnotationType.AnnotationTypes.gL;
          annotation.NumericValue = concentration.BaseValue;
          break;
        default:
          TheTraceSource.TraceEvent(TraceEventType.Warning, 0,
            "Cannot convert a concentration-value into an RENLETIA Annotation, because the concentration unit is not being handled!");
          annotation.AnnotationType = (Types.AnnotationType)Types.AnnotationType.AnnotationTypes.dimless;
          annotation.NumericValue = concentration.BaseValue;
          break;
      }
      // TextValue is overwritten even when OriginalUnit is null, which clears any earlier text.
      annotation.TextValue = concentration.OriginalUnit;
    }
  }
}
