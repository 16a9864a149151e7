/*
 * Provides the shared machinery for enum-backed singleton types: each SqlId string maps to exactly
 * one cached TSingleton, which a derived SingletonFactory builds on first request. Conversions to
 * and from TEnum go through the SqlId text, and any text that does not parse becomes the enum's
 * first value, which acts as the unknown marker. The class is also a TypeConverter, so a derived
 * type can name itself in a TypeConverter attribute and be converted to and from strings by
 * component-model code.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using PririVik.Renletia.Helper;

namespace PririVik.Renletia.DataModel.Types
{
    public abstract partial class ExtendedEnumBase<TEnum, TSingleton> : TypeConverter
        where TEnum : struct, IConvertible
        where TSingleton : ExtendedEnumBase<TEnum, TSingleton>, new()
    {
        /// <summary>
        /// Enum.GetValues returns values sorted by value, so this is the lowest member, which the
        /// derived enums declare as unknown; it is static per closed generic type, so each TEnum
        /// has its own value.
        /// </summary>
        private static TEnum _unknownEnumValue = Enum.GetValues(typeof (TEnum)).Cast<TEnum>().First();
        /// <summary>
        /// One cache per TEnum/TSingleton pair, keyed case-sensitively by SqlId; entries are never
        /// removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TSingleton> CacheOfSingletons =
            new ConcurrentDictionary<string, TSingleton>();

        /// <summary>
        /// Called on a throwaway instance; it must return a new instance whose SqlId equals the
        /// argument.
        /// </summary>
        protected abstract TSingleton SingletonFactory(string sqlId);

        public virtual string SqlId { get; protected set; }

        public static TSingleton GetBySqlId(string sqlId)
        {
            // Returns the same object for the same string, so reference comparison works between
            // cached instances; under concurrent first calls the factory may run more than once,
            // but only one result is kept, and a null sqlId makes GetOrAdd throw.
            return CacheOfSingletons.GetOrAdd(sqlId, key => new TSingleton().SingletonFactory(key));
        }

        public override string ToString()
        {
            return SqlId;
        }

        public static TSingleton Unknown
        {
            get { return GetBySqlId(_unknownEnumValue.ToString(CultureInfo.InvariantCulture)); }
        }

        public static bool IsKnownSqlId(string sqlId)
        {
            // The unknown name is rejected explicitly because it is also a member name.
            if (_unknownEnumValue.ToString(CultureInfo.InvariantCulture).Equals(sqlId, StringComparison.InvariantCulture))
                return false;
            // Only exact names count as known: "1" or "MST" return false here even though the
            // conversion to TEnum accepts numeric text.
            return Enum.GetNames(typeof(TEnum)).Any(enumValue => enumValue.Equals(sqlId, StringComparison.InvariantCulture));
        }

        public bool IsKnown
        {
            get { return IsKnownSqlId(SqlId); }
        }

        public bool Equals(TSingleton otherSingleton)
        {
            if (otherSingleton == null)
                return false;
            // Compares by SqlId text, so an unknown instance built from "foo" never equals the
            // plain unknown instance.
            return SqlId.Equals(otherSingleton.SqlId, StringComparison.InvariantCulture);
        }

        public bool Equals(TEnum enumVal)
        {
            return SqlId.Equals(enumVal.ToString(CultureInfo.InvariantCulture), StringComparison.InvariantCulture);
        }


        public static implicit operator ExtendedEnumBase<TEnum, TSingleton>(TEnum enumVal)
        {
            return GetBySqlId(enumVal.ToString(CultureInfo.InvariantCulture));
        }

        public static implicit operator TEnum(ExtendedEnumBase<TEnum, TSingleton> singletonObject)
        {
            if (singletonObject == null)
            {
                Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 10000, "Attempted to convert a null reference into an enum value for a {0}. Metadata to that type is missing!", typeof(TSingleton).Name);
                return _unknownEnumValue;
            }

            TEnum retval;
            // Enum.TryParse here is case-sensitive and also accepts numeric strings, which can
            // produce a value with no named member.
            if (!Enum.TryParse(singletonObject.SqlId, out retval))
            {
                Logging.TheTraceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 10000, "Unknown {0} with SqlId='{1}'. Metadata to that type is missing!", singletonObject.GetType().Name, singletonObject.SqlId);
                return _unknownEnumValue;
            }
            return retval;
        }


        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
                return true;
            return base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, System.Type destinationType)
        {
            if (destinationType == typeof(string))
                return true;
            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
                return GetBySqlId((string)value);
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value,
            Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                // A null value or an object of another type is written as the unknown name, so the
                // output is never null.
                TSingleton singeltonValue = value as TSingleton;
                if (singeltonValue == null)
                    return _unknownEnumValue.ToString(CultureInfo.InvariantCulture);
                return singeltonValue.ToString();
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// Protected so that only derived types can construct instances; the factory and the cache
        /// create all the real ones.
        /// </summary>
        protected ExtendedEnumBase(){}
    }
}
