/*
 * Holds a concentration as a value in one of three base units (dimensionless, molar, grams per
 * litre), together with the unit it was entered in, and converts, parses, formats, compares and
 * scales it. Parse and FromUserValues pick a unit from the static table by the longest matching
 * name suffix. They multiply the number by that unit's factor and store the product as the base
 * value, and GetPrettyValue divides it back for display. A default-constructed instance has no
 * unit info and no initialized flag, and the properties map that state to Dimless, NaN and an
 * empty unit name. Equality, hashing and the tie check in ordering round the base value to five
 * significant digits before comparing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace BrinoZo
{
    /// <summary>
    /// Concentration supporting multiple units of measure.
    /// </summary>
    public struct Concentration : IEquatable<Concentration>, IComparable<Concentration>, IComparable
    {
        /// <summary>
        /// Declaration order matters to CompareTo, which orders instances of different base units
        /// by this enum: Dimless, then Molar, then GramPerLitre. The Description texts are the
        /// names of the factor-1.0 table entries for each base unit.
        /// </summary>
        public enum BaseUnits
        {
            [Description("")]
            Dimless,
            [Description("M")]
            Molar,
            [Description("g/l")]
            GramPerLitre,
        }

        /// <summary>
        /// Null only in a default-constructed instance, because every constructor call sets it from
        /// the table; the getters fall back to Dimless and an empty name when it is null.
        /// </summary>
        private readonly ConcentrationUnitInfo _originalUnitInfo;
        /// <summary>
        /// Always held in the base unit, e.g. 2.45 µM is kept as 2.45e-6; the original unit only
        /// affects display.
        /// </summary>
        private readonly double _baseValue;
        /// <summary>
        /// False only for default(Concentration), whose raw value is 0; BaseValue and IsUndefined
        /// treat that state as NaN and undefined rather than zero.
        /// </summary>
        private readonly bool _initialized;

        /// <summary>
        /// One immutable row of the unit table, shared by every Concentration value that refers to
        /// it.
        /// </summary>
        private class ConcentrationUnitInfo
        {
            public readonly string Name;
            public readonly BaseUnits BaseUnit;
            public readonly double ConversionFactor;

            /// <summary>
            /// Creates a new unit info instance
            /// </summary>
            /// <param name="name">Name of the unit (to be displayed)</param>
            /// <param name="baseUnit">Type of the base unit</param>
            /// <param name="conversionFactor">Factor to convert from the user-unit to base-unit, i.e. baseValue = factor * userValue. Must be >10e-18 and may not be infinity or NaN</param>
            public ConcentrationUnitInfo(string name, BaseUnits baseUnit, double conversionFactor)
            {
                if (name == null)
                    throw new ArgumentNullException("name");
                if (double.IsNaN(conversionFactor))
                    throw new ArgumentException("Can't be NaN", "conversionFactor");
                if (double.IsInfinity(conversionFactor))
                    throw new ArgumentException("Can't be infinity", "conversionFactor");
                // Keeps the division in GetPrettyValue away from near-zero divisors; the smallest
                // factor in the table, 1e-15 for fM, is well above the 1e-17 limit.
                if (System.Math.Abs(conversionFactor) < 10e-18)
                    throw new ArgumentException("Can't be zero, nor smaller than 10e-18", "conversionFactor");

                Name = name;
                BaseUnit = baseUnit;
                ConversionFactor = conversionFactor;
            }
        }

        /// <summary>
        /// Kept as its own field so GetPrettyValue can fall back to it for a default instance
        /// without unit info; it is also the table's last entry.
        /// </summary>
        private static readonly ConcentrationUnitInfo DimlessConcentrationUnitInfo = new ConcentrationUnitInfo("", BaseUnits.Dimless, 1.0);

        /// <summary>
        /// Names are matched case-sensitively, so both litre spellings and both µ and u prefixes
        /// appear as separate entries. Order matters: the constructor takes the first factor-1.0
        /// entry per base unit (M, g/l, the empty name), so mg/ml is never a default even though
        /// its factor is also 1.0. The empty-named dimensionless entry is a suffix of every string,
        /// so GetUnitInfo matches it whenever Dimless is allowed.
        /// </summary>
        private static readonly IReadOnlyList<ConcentrationUnitInfo> _knownUnitInfos = 
            new List<ConcentrationUnitInfo>
            {
                new ConcentrationUnitInfo("M", BaseUnits.Molar, 1.0),
                new ConcentrationUnitInfo("mM", BaseUnits.Molar, 1e-3),
                new ConcentrationUnitInfo("µM", BaseUnits.Molar, 1e-6),
                new ConcentrationUnitInfo("uM", BaseUnits.Molar, 1e-6),
                new ConcentrationUnitInfo("nM", BaseUnits.Molar, 1e-9),
                new ConcentrationUnitInfo("pM", BaseUnits.Molar, 1e-12),
                new ConcentrationUnitInfo("fM", BaseUnits.Molar, 1e-15),
                new ConcentrationUnitInfo("g/l", BaseUnits.GramPerLitre, 1.0),
                new ConcentrationUnitInfo("g/L", BaseUnits.GramPerLitre, 1.0),
                new ConcentrationUnitInfo("mg/ml", BaseUnits.GramPerLitre, 1.0),
                new ConcentrationUnitInfo("mg/mL", BaseUnits.GramPerLitre, 1.0),
                new ConcentrationUnitInfo("µg/ml", BaseUnits.GramPerLitre, 1e-3),
                new ConcentrationUnitInfo("µg/mL", BaseUnits.GramPerLitre, 1e-3),
                new ConcentrationUnitInfo("ug/ml", BaseUnits.GramPerLitre, 1e-3),
                new ConcentrationUnitInfo("ug/mL", BaseUnits.GramPerLitre, 1e-3),
                DimlessConcentrationUnitInfo,
            };

        /// <summary>
        /// Initialized and Dimless with a NaN value, so IsUndefined is true; Parse, FromUserValues
        /// and the arithmetic operators return this on failure.
        /// </summary>
        public static readonly Concentration Undefined = new Concentration(double.NaN, BaseUnits.Dimless);

        #region Constructor

        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="baseValue">The base value (preferably!) in the appropriate base-unit</param>
        /// <param name="baseUnit">The base unit</param>
        /// <param name="originalUnit">If specified, than this originalUnit will be the original value for display purposes; it must be compatible with the baseUnit, e.g. mM is okay for Molar</param>
        public Concentration(double baseValue, BaseUnits baseUnit, string originalUnit = null)
        {
            _baseValue = baseValue;
            _initialized = true;
            
            if (originalUnit == null)
            {
                // Without a named unit, the first factor-1.0 entry for the base unit is used, e.g.
                // Molar gets M and GramPerLitre gets g/l.
                _originalUnitInfo = _knownUnitInfos.First(ku => ku.BaseUnit == baseUnit && ku.ConversionFactor == 1.0);
            }
            else
            {
                // The name must be an exact, case-sensitive table entry; First throws
                // InvalidOperationException for any other name, including one that differs only in
                // case.
                _originalUnitInfo = _knownUnitInfos.First(ku => ku.Name.Equals(originalUnit, StringComparison.InvariantCulture));
                
                // baseValue is not rescaled here, so callers must already pass it in the base
                // unit, as Parse and FromUserValues do by multiplying by the unit's factor.
                if (_originalUnitInfo.BaseUnit != baseUnit)
                    throw new ArgumentOutOfRangeException("originalUnit", String.Format("The originalUnit '{0}' is not compatible to a BaseUnit  '{1}'", originalUnit, baseUnit));
            }
        }
        #endregion

        /// <summary>
        /// Returns the unit of measure
        /// </summary>
        public BaseUnits BaseUnit
        {
            get 
            { 
                // default(Concentration) has no unit info and so reads as dimensionless.
                if(_originalUnitInfo == null)
                    return BaseUnits.Dimless;

                return _originalUnitInfo.BaseUnit;
            }
        }

        /// <summary>
        /// Returns the value in the base unit; see also GetPrettyValue();
        /// </summary>
        public double BaseValue
        {
            get 
            {
                // Makes a default instance read as NaN instead of its stored 0.
                if (!_initialized)
                    return double.NaN;

                return _baseValue;
            }
        }

        /// <summary>
        /// Units with a different scale factor than 1, e.g. µM are be store relative to their base unit, e.g. M
        /// This property returns the original value as read from a file or entered by a user, e.g. 2.45 [µM]
        /// </summary>
        public double OriginalValue
        {
            // Same as GetPrettyValue(null): the base value divided by the original unit's factor.
            get { return GetPrettyValue(); }
        }

        /// <summary>
        /// If this instance was created with a non-base unit, than this unit gets stored and is accessible here.
        /// This is to store a user's typed in value as he entered it again.
        /// </summary>
        public string OriginalUnit
        {
            get
            {
                if (_originalUnitInfo == null)
                    return String.Empty;

                return _originalUnitInfo.Name;
            }
        }

        public string PrettyValueAndUnit
        {
            get { return GetPrettyValueAndUnit(3); }
        }

        /// <summary>
        /// Picks the molar prefix that puts the value in [1, 1000). For example, 2.5e-7 is below
        /// 1e-6 but not below 1e-9, so nM is chosen and the text is 250 nM. Values below 1e-15
        /// (including zero and negatives) or of 1000 and more keep the original unit, and a NaN
        /// fails every comparison and also reaches the last line.
        /// </summary>
        public string PrettyValueAndSensibleUnit
        {
            get
            {
                if (BaseValue < System.Math.Pow(10, -15))
                {
                    return GetPrettyValueAndUnit(3);
                }

                if (BaseValue < System.Math.Pow(10, -12))
                {
                    return GetPrettyValueAndUnit(3, "fM");
                }

                if (BaseValue < System.Math.Pow(10, -9))
                {
                    return GetPrettyValueAndUnit(3, "pM");
                }

                if (BaseValue < System.Math.Pow(10, -6))
                {
                    return GetPrettyValueAndUnit(3, "nM");
                }

                if (BaseValue < System.Math.Pow(10, -3))
                {
                    return GetPrettyValueAndUnit(3, "µM");
                }

                if (BaseValue < System.Math.Pow(10, 0))
                {
                    return GetPrettyValueAndUnit(3, "mM");
                }

                if (BaseValue < System.Math.Pow(10, 3))
                {
                    return GetPrettyValueAndUnit(3, "M");
                }

                return GetPrettyValueAndUnit(3);
            }
        }

        public string GetPrettyValueAndUnit(byte numberOfSignificantDigits, string prettyConcentrationUnit = null)
        {
            // Only 2 to 6 significant digits are accepted.
            if (numberOfSignificantDigits < 2 || numberOfSignificantDigits > 6)
                throw new ArgumentOutOfRangeException("numberOfSignificantDigits");
            
            // Undefined values are shown as a placeholder chosen by base unit, so the numeric
            // formatting below never sees NaN.
            if (IsUndefined)
            {
                switch (BaseUnit)
                {
                    case BaseUnits.Dimless:
                        return "unknown";
                    case BaseUnits.Molar:
                        return "???mM";
                    case BaseUnits.GramPerLitre:
                        return "???mg/ml";
                    default:
                        return "unknown";
                }
            }

            // Uses the G format in invariant culture and joins number and unit with a thin space
            // (U+2009), e.g. 0.000123456 in M with three digits gives 0.000123 M. A value with
            // more integer digits than allowed switches to exponent form, e.g. 1234 gives
            // 1.23E+03. A requested unit replaces the original one in both the number and the
            // label.
            return GetPrettyValue(prettyConcentrationUnit).ToString("G" + numberOfSignificantDigits, CultureInfo.InvariantCulture) + "\u2009" + (prettyConcentrationUnit ?? OriginalUnit);
        }

        /// <summary>
        /// Returns the value in the specified unit.
        /// If unit is null, than original value is returned.
        /// The unit assigned at creation is only for convenient access internally regarding display and parsing (see OriginalValue).
        /// </summary>
        public double GetPrettyValue(string prettyConcentrationUnit = null)
        {
            // Checks the raw field, not BaseValue, so a default instance (raw 0) continues and
            // yields NaN further down through BaseValue.
            if (double.IsNaN(_baseValue))
                return _baseValue;

            ConcentrationUnitInfo unitInfoToUse;

            // The original unit is used when no unit is requested or the requested name equals it,
            // which skips the table lookup.
            if (prettyConcentrationUnit == null || OriginalUnit.Equals(prettyConcentrationUnit, StringComparison.InvariantCulture))
            {
                // The Dimless fallback covers a default instance without unit info; its factor of
                // 1.0 leaves the value unchanged.
                unitInfoToUse = _originalUnitInfo ?? DimlessConcentrationUnitInfo;
            }
            else
            {
                // Unlike the constructor, an unknown name is reported here as
                // ArgumentOutOfRangeException rather than by First.
                unitInfoToUse = _knownUnitInfos.FirstOrDefault(ku => ku.Name.Equals(prettyConcentrationUnit));

                if (unitInfoToUse == null)
                    throw new ArgumentOutOfRangeException("prettyConcentrationUnit", String.Format("Requested value for an unknown unit '{0}'", prettyConcentrationUnit));

                if (unitInfoToUse.BaseUnit != BaseUnit)
                    throw new ArgumentOutOfRangeException("prettyConcentrationUnit", String.Format("Requested value for a unit '{0}' which is incompatible to the BaseUnit '{1}'", prettyConcentrationUnit, BaseUnit));
            }

            // Divides by the chosen factor, e.g. a base value of 2.45e-6 read in µM (factor 1e-6)
            // gives 2.45.
            return (BaseValue / unitInfoToUse.ConversionFactor);
        }

        /// <summary>
        /// Lists every table name, including both spellings of a unit and the empty dimensionless
        /// name.
        /// </summary>
        public static IEnumerable<string> GetAllKnownUnits()
        {
            return _knownUnitInfos.Select(ku => ku.Name);
        }
        
        public static IEnumerable<string> GetAllKnownUnits(BaseUnits baseUnit)
        {
            return _knownUnitInfos.Where(ku => ku.BaseUnit == baseUnit).Select(ku => ku.Name);
        }
       
        /// <summary>
        /// Exact, case-sensitive name match; the empty string counts as valid because the
        /// dimensionless unit has that name.
        /// </summary>
        public static bool IsValidConcentrationUnit(string concentrationUnitString)
        {
            if (concentrationUnitString == null)
                return false;

            return _knownUnitInfos.Any(ku => ku.Name.Equals(concentrationUnitString, StringComparison.InvariantCulture));
        }

        /// <summary>
        /// Null and unknown names both raise ArgumentOutOfRangeException.
        /// </summary>
        public static BaseUnits GetBaseUnit(string concentrationUnitString)
        {
            if (concentrationUnitString == null)
                throw new ArgumentOutOfRangeException("concentrationUnitString");

            var unitInfo = _knownUnitInfos.FirstOrDefault(ku => ku.Name.Equals(concentrationUnitString, StringComparison.InvariantCulture));
            if (unitInfo == null)
                throw new ArgumentOutOfRangeException("concentrationUnitString");

            return unitInfo.BaseUnit;
        }

        public static Concentration Parse(string stringToBeParsed, ICollection<BaseUnits> allowedBaseUnits = null)
        {
            if (stringToBeParsed == null)
                throw new ArgumentNullException("stringToBeParsed");

            // Null stands for every base unit, listed from the enum.
            if (allowedBaseUnits == null)
                allowedBaseUnits = Enum.GetValues(typeof(BaseUnits)).Cast<BaseUnits>().ToList();

            // An empty list could never match any unit, so it is rejected instead of yielding
            // Undefined.
            if (!allowedBaseUnits.Any())
                throw new ArgumentOutOfRangeException("allowedBaseUnits", "Should not pass empty list! Pass either null or a non-empty list instead!");
            
            //Find sensible unit
            stringToBeParsed = stringToBeParsed.Trim();
            // The longest allowed unit name that ends the text wins, e.g. for 2.45 µM both M and
            // µM end it and µM is taken. When Dimless is allowed, the empty name always matches,
            // so a bare number is parsed as a dimensionless value.
            var unitInfo = GetUnitInfo(stringToBeParsed, allowedBaseUnits);

            // Only reached when Dimless is not allowed and no allowed unit ends the text.
            if (unitInfo == null)
                return Undefined;
            
            //Strip unit, so only the actual value remains
            stringToBeParsed = stringToBeParsed.Substring(0, stringToBeParsed.Length - unitInfo.Name.Length).Trim();
            
            //Simply try to translate the remaining string into a double
            var parsedDouble = 0.0;
            // NumberStyles.Float with invariant culture accepts a sign, a decimal point and an
            // exponent but no thousands separator or decimal comma, so 1,5 mM fails and returns
            // Undefined.
            if (!Double.TryParse(stringToBeParsed, 
                                 NumberStyles.Float, 
                                 CultureInfo.InvariantCulture, 
                                 out parsedDouble))
                return Undefined;

            // Converts to the base unit and keeps the matched unit as original, e.g. 2.45 µM
            // becomes base 2.45e-6 with OriginalUnit µM.
            return new Concentration(parsedDouble * unitInfo.ConversionFactor, unitInfo.BaseUnit, unitInfo.Name);
        }

        /// <summary>
        /// Instance of a concentration using the original unit as entered by the user, e.g. Molar [nM]
        /// </summary>
        /// <param name="userValue">Value entered by the user</param>
        /// <param name="baseUnit">Type of the base unit</param>
        /// <param name="userUnits">The unit corresponding to the entered value, e.g. µM</param>
        public static Concentration FromUserValues(double userValue, BaseUnits baseUnit, string userUnits)
        {
            // userUnits must not be null, since it is trimmed before any lookup.
            userUnits = userUnits.Trim();

            // Uses the same suffix matching as Parse but allows only baseUnit; for Molar or
            // GramPerLitre, a name from another base unit finds no match and gives Undefined.
            var unitInfo = GetUnitInfo(userUnits, new List<BaseUnits>(new[] { baseUnit }));

            if (unitInfo == null)
                return Undefined;

            // For example, 2.45 with Molar and µM gives base 2.45e-6 and OriginalUnit µM.
            return new Concentration(userValue * unitInfo.ConversionFactor, unitInfo.BaseUnit, unitInfo.Name);
        }

        private static ConcentrationUnitInfo GetUnitInfo(string preTrimmedStringToBeParsed, ICollection<BaseUnits> allowedBaseUnits)
        {
            // Keeps allowed table entries whose name is a suffix of the text, then takes the
            // longest one. OrderByDescending is stable, so equal-length matches keep table order,
            // and null is returned when nothing matches.
            return _knownUnitInfos.Where(ku => 
                                            allowedBaseUnits.Contains(ku.BaseUnit) && 
                                            preTrimmedStringToBeParsed.EndsWith(ku.Name))
                                    .OrderByDescending(ku => ku.Name.Length) //The longest string ending wins, e.g. µM beats M
                                    .ToList()
                                    .FirstOrDefault();
        }

        #region Comparison

        public bool IsDimensionless
        {
            get { return BaseUnit.Equals(BaseUnits.Dimless); }
        }

        public bool IsMolar
        {
            get { return BaseUnit.Equals(BaseUnits.Molar); }
        }

        public bool IsGramPerLiter
        {
            get { return BaseUnit.Equals(BaseUnits.GramPerLitre); }
        }

        public bool IsValid
        {
            // NaN fails the >= test, so NaN values are invalid; zero counts as valid.
            get { return _baseValue >= 0 && !double.IsInfinity(_baseValue); }
        }

        public bool IsUndefined
        {
            // Covers both NaN values such as Undefined and default instances, whose raw value is
            // 0.
            get { return double.IsNaN(_baseValue) || !_initialized; }
        }

        public override string ToString()
        {
            return PrettyValueAndUnit;
        }

        private string GetHashOfNumericValue()
        {
            // Rounds to five significant digits as invariant text, so values that differ only
            // beyond that compare equal, e.g. 2.00001e-6 and 2.00004e-6 both give 2E-06. Every NaN
            // gives the same text, so two NaN values of one base unit are equal.
            return String.Format(CultureInfo.InvariantCulture, "{0:G5}", _baseValue);
        }

        public bool Equals(Concentration other)
        {
            // Ignores the original unit, so 1 mM equals 0.001 M.
            return Equals(other, ConcentrationComparison.BaseValueOnly);
        }

        public override bool Equals(object obj)
        {
            // A boxed Concentration is unboxed and compared by value; anything else, including
            // null, is unequal.
            if(!(obj is Concentration))
                return false;

            return Equals((Concentration) obj);
        }

        public bool Equals(Concentration other, ConcentrationComparison comparisonCriteria)
        {
            //If not initialized, it means that this is undefined;
            //If both are undefined, we called it equal
            if ((!_initialized && other == Undefined) ||
                (!other._initialized && this == Undefined))
            {
                // Reached when a default instance meets Undefined, another default instance or
                // anything equal to Undefined, despite its raw value of 0. The nested == calls
                // stop recursing because Undefined itself is initialized.
                return true;
            }

            // A default instance never equals an initialized value other than Undefined, e.g. not
            // 0 M.
            if (_initialized != other._initialized)
                    return false;

            // Different base units are never equal even if the numbers match, e.g. 1 M and 1 g/l.
            if (BaseUnit != other.BaseUnit)
                return false;

            if (!GetHashOfNumericValue().Equals(other.GetHashOfNumericValue()))
                return false;

            // The stricter mode also needs the same original name, so 1 mM and 0.001 M differ
            // there.
            if (comparisonCriteria == ConcentrationComparison.BaseValueAndOriginalUnit)
            {
                if (OriginalUnit != other.OriginalUnit)
                    return false;                
            }
            
            return true;
        }

        /// <summary>
        /// An unitialized instance may not be used with a rounded double
        /// </summary>
        public override int GetHashCode()
        {
            // Combines the same rounded text and base unit that Equals compares, so two
            // initialized instances that Equals accepts share a hash; unchecked lets the
            // multiplication wrap instead of throwing.
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + GetHashOfNumericValue().GetHashCode();
                hash = hash * 23 + BaseUnit.GetHashCode();

                return hash;
            }
        }

        public static bool operator ==(Concentration c1, Concentration c2)
        {
            return c1.Equals(c2);
        }

        public static bool operator !=(Concentration c1, Concentration c2)
        {
            return !c1.Equals(c2);
        }

        #endregion

        public static Concentration operator *(Concentration concentration, double multiplier)
        {
            // Undefined inputs and NaN or infinite multipliers give Undefined. Otherwise the
            // original unit is kept, e.g. 2 mM (base 0.002) times 3 gives base 0.006, shown as 6
            // mM.
            if (concentration.IsUndefined || double.IsNaN(multiplier) || double.IsInfinity(multiplier))
                return Undefined;

            return new Concentration(multiplier * concentration.BaseValue, concentration.BaseUnit, concentration.OriginalUnit);
        }

        public static Concentration operator *(double multiplier, Concentration concentration)
        {
            return concentration * multiplier;
        }

        public static Concentration operator /(Concentration concentration, double divider)
        {
            // Multiplies by the reciprocal, so a divider of 0 gives an infinite multiplier and
            // therefore Undefined; 6 mM divided by 3 gives 2 mM.
            return 1.0 / divider * concentration;
        }

        #region Implementation of IComparable

        public int CompareTo(object otherObject)
        {
            if (otherObject is Concentration)
                return CompareTo((Concentration)otherObject);
        
            // Anything that is not a Concentration, including null, compares as equal.
            return 0;
        }

        public int CompareTo(Concentration otherConcentration)
        {
            // Different base units order by enum declaration, e.g. any dimensionless value sorts
            // before any molar one, and this happens before the NaN check.
            if (BaseUnit != otherConcentration.BaseUnit)
                return BaseUnit.CompareTo(otherConcentration.BaseUnit);

            // Checks the raw fields, so a default instance compares as 0 rather than throwing.
            if (double.IsNaN(_baseValue) || double.IsNaN(otherConcentration._baseValue))
                throw new ArgumentOutOfRangeException("otherConcentration", "Refusing to compare NaN values, because it usually yields unexpected results!");

            // Values equal to five significant digits compare as 0, matching Equals; only
            // otherwise are the raw doubles compared.
            if (GetHashOfNumericValue().Equals(otherConcentration.GetHashOfNumericValue()))
                return 0;

            return _baseValue.CompareTo(otherConcentration._baseValue);
        }

        #endregion
    }
}
