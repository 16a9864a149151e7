using System;

namespace Exporting
{
    /// <summary>
    ///     Extensions used throughout solution
    /// </summary>
    public static class ExportExtensions
    {
        #region Extension methods

        /// <summary>
        ///     Returns date in standard NT format
        /// </summary>
        public static string FormatNT(this DateTime dateTime)
        {
            // Uses the current culture, so the "/" and ":" separators follow that culture rather
            // than always appearing literally.
            return dateTime.ToString("yyyy/MM/dd HH:mm:ss");
        }
        #endregion
    }
}
