/*
 * Defines the curve models available for fitting as cached singletons that, besides a Caption and
 * FullDescription, carry the model's formula as text in three forms, the names of its fit
 * parameters and the name of its independent variable. The base class calls SingletonFactory once
 * per new SqlId string. The factory parses the id back to the enum and fills in the model data.
 * The implicit operators convert between the enum and its singleton.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using PririVik.Renletia.Helper;

namespace PririVik.Renletia.DataModel.Types
{
    [TypeConverter(typeof(FitEquationType))]
    public class FitEquationType : ExtendedEnumBase<FitEquationType.FitEquationTypes, FitEquationType>
    {
        /// <summary>
        /// Names are stored as SqlId strings and matched case-sensitively; unknown must stay first,
        /// because the base class uses the first value as the fallback.
        /// </summary>
        public enum FitEquationTypes
        {
            unknown,
            kd,
            hill,
        }

        protected override FitEquationType SingletonFactory(string sqlId)
        {
            FitEquationType newMetadata = new FitEquationType() { SqlId = sqlId };
            switch ((FitEquationTypes)newMetadata)
            {
                case FitEquationTypes.unknown:
                    switch (FitEquationTypes.unknown)
                    {
                        case FitEquationTypes.unknown:
                            // An unrecognised id such as "linear" keeps its text, giving Caption
                            // "linear?"; the literal properties and LiteralParameters stay null
                            // for every unknown instance.
                            if (default(FitEquationTypes).ToString().Equals(sqlId, StringComparison.InvariantCulture))
                            {
                                newMetadata.Caption = "?";
                                newMetadata.FullDescription = "Unknown fit-equation-type";
                            }
                            else
                            {
                                newMetadata.Caption = sqlId + "?";
                                newMetadata.FullDescription = "Unknown fit-equation-type: " + sqlId;
                            }
                            // uint.MaxValue keeps unknown instances past the parameter-count check
                            // below, which rejects only zero.
                            newMetadata.NumberOfParameters = uint.MaxValue;
                            break;
                    }
                    break;
                case FitEquationTypes.kd:
                    newMetadata.Caption = "Kd";
                    newMetadata.FullDescription = "Kd model";
                    newMetadata.NumberOfParameters = 4;
                    // Quadratic binding formula: for cL = 0 the square root equals cT + Kd, so the
                    // fraction term is 0 and the result is u; as cL grows large the fraction term
                    // tends to 1 and the result approaches b.
                    newMetadata.LiteralFitEquationFNorm = "(u + ((b - u) * (cL + cT + Kd - sqrt((cL + cT + Kd) **2 - 4 * cL * cT)) / (2.0 * cT)))";
                    // The DeltaFNorm and FractionBound strings are derived from FNorm: the first
                    // subtracts u, the second also divides by (b - u), so they run from 0 towards
                    // b - u and from 0 towards 1.
                    newMetadata.LiteralFitEquationDeltaFNorm = "(u + ((b - u) * (cL + cT + Kd - sqrt((cL + cT + Kd) **2 - 4 * cL * cT)) / (2.0 * cT)))-u";
                    newMetadata.LiteralFitEquationFractionBound = "((u + ((b - u) * (cL + cT + Kd - sqrt((cL + cT + Kd) **2 - 4 * cL * cT)) / (2.0 * cT)))-u)/(b-u)";
                    // Maps each fit parameter to the variable name used in the formula strings;
                    // its count matches NumberOfParameters, and the names must match the formula
                    // text exactly.
                    newMetadata.LiteralParameters = new List<KeyValuePair<FitParameterType.FitParameterTypes, string>>
                                                {
                                                    new KeyValuePair<FitParameterType.FitParameterTypes, string>(FitParameterType.FitParameterTypes.kd_u, "u"),
                                                    new KeyValuePair<FitParameterType.FitParameterTypes, string>(FitParameterType.FitParameterTypes.kd_b, "b"),
                                                    new KeyValuePair<FitParameterType.FitParameterTypes, string>(FitParameterType.FitParameterTypes.kd_kd, "Kd"),
                                                    new KeyValuePair<FitParameterType.FitParameterTypes, string>(FitParameterType.FitParameterTypes.kd_ct, "cT"),
                                                };
                    // The independent variable in the formula text, which is not a fitted
                    // parameter.
                    newMetadata.LiteralXParameter = "cL";
                    break;
                case FitEquationTypes.hill:
                    newMetadata.Caption = "Hill";
                    newMetadata.FullDescription = "Hill model";
                    newMetadata.NumberOfParameters = 4;
                    // At x = e the term (x/e)**s is 1, so FNorm is (u + b)/2 and FractionBound is
                    // 0.5; s sets how steep the transition is around e.
                    newMetadata.LiteralFitEquationFNorm = "((u-b)/(1+((x/e)**s)))+b";
                    newMetadata.LiteralFitEquationDeltaFNorm = "(((u-b)/(1+((x/e)**s)))+b)-u";
                    newMetadata.LiteralFitEquationFractionBound = "((((u-b)/(1+((x/e)**s)))+b)-u)/(b-u)";
                    newMetadata.LiteralParameters = new List<KeyValuePair<FitParameterType.FitParameterTypes, string>>
                                                {
                                                    new KeyValuePair<FitParameterType.FitParameterTypes, string>(FitParameterType.FitParameterTypes.hill_u, "u"),
                                                    new KeyValuePair<FitParameterType.FitParameterTypes, string>(FitParameterType.FitParameterTypes.hill_b, "b"),
                                                    new KeyValuePair<FitParameterType.FitParameterTypes, string>(FitParameterType.FitParameterTypes.hill_e, "e"),
                                                    new KeyValuePair<FitParameterType.FitParameterTypes, string>(FitParameterType.FitParameterTypes.hill_s, "s"),
                                                };
                    newMetadata.LiteralXParameter = "x";
                    break;
                default:
                    string message = string.Format("Missing metadata for fit-equation-type '{0}'! The programmer forgot to handle this type in FitEquationType.SingletonFactory()", sqlId);
                    Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Critical, 10000, message);
                    throw new NotImplementedException(message);
            }
            // NumberOfParameters is unsigned, so "<= 0" only rejects zero; the literal fields are
            // not checked.
            if(string.IsNullOrWhiteSpace(newMetadata.Caption) || string.IsNullOrWhiteSpace(newMetadata.FullDescription) || newMetadata.NumberOfParameters <= 0)
            {
                Logging.TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "FitEquationType sanity check failed.");
                throw new NotImplementedException("FitEquationType sanity check failed.");
            }
            return newMetadata;
        }

        public string Caption { get; private set; }
        public string FullDescription { get; private set; }

        public uint NumberOfParameters { get; private set; }
        public string LiteralFitEquationFNorm { get; private set; }
        public string LiteralFitEquationDeltaFNorm { get; private set; }
        public string LiteralFitEquationFractionBound { get; private set; }
        /// <summary>
        /// Declared as IEnumerable, but the instances built here are Lists, which keep the order u,
        /// b, then the remaining parameters.
        /// </summary>
        public IEnumerable<KeyValuePair<FitParameterType.FitParameterTypes, string>> LiteralParameters { get; private set; }
        public string LiteralXParameter { get; private set; }


        public static implicit operator FitEquationType(FitEquationTypes enumVal) { return (FitEquationType)(ExtendedEnumBase<FitEquationTypes, FitEquationType>)enumVal; }
        public static implicit operator FitEquationTypes(FitEquationType singletonObject) { return (FitEquationTypes)(ExtendedEnumBase<FitEquationTypes, FitEquationType>)singletonObject; }
    }
}
