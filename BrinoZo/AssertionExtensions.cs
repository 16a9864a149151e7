using System;

namespace BrinoZo
{
    public static class AssertionExtensions
    {
        /// <summary>
        /// For use in constructors etc to assert that e.g. ArgumentExceptions are thrown at construction time, not first access time
        /// PLEASE NOTE: Argument Exceptions should arguably not be thrown for internal classes
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="paramName">should match the parameter name if the object was passed here, that way the error message will make sense</param>
        /// <typeparam name="T"></typeparam>
        public static T AssertNotNull<T>(this T obj, string paramName = "")
        {
            // For a non-nullable value type T this is never true. A null Nullable<T> does throw.
            if (obj == null)
            {
                throw new ArgumentNullException(paramName);
            }

            // Returns obj so a constructor can check and assign in one expression.
            return obj;
        }

        public static void AssertNull<T>(this T obj, string paramName = "")
        {
            if (obj != null)
            {
                // paramName becomes the exception message here, not a parameter name.
                throw new InvalidOperationException(paramName);
            }
        }

        public static void AssertTrue(this bool b, string paramName = "")
        {
            if (!b)
            {
                throw new InvalidOperationException(String.Format("{0} was false", paramName));
            }
        }

        public static void AssertFalse(this bool b, string paramName = "")
        {
            if (b)
            {
                throw new InvalidOperationException(String.Format("{0} was true", paramName));
            }
        }

        public static int AssertInRange(this int x, int min, int max, string paramName = "")
        {
            // Both bounds are inclusive, e.g. 5 passes for min 1 and max 5.
            if (min <= x && x <= max)
            {
                return x;
            }

            throw new ArgumentOutOfRangeException(paramName, x, String.Format("Value should have been in range [{0}; {1}]", min, max));
        }

        public static int AssertInRange(this int x, Range<int> range, string paramName = "")
        {
            if (range.Contains(x))
            {
                return x;
            }

            throw new ArgumentOutOfRangeException(paramName, x, String.Format("Value should have been in range " + range));
        }
    }
}
