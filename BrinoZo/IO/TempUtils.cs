using System;
using System.Globalization;
using System.IO;

namespace BrinoZo.IO
{
    /// <summary>
    /// Names of files in the temp folder.
    /// </summary>
    public static class TempUtils
    {
        public static string GetTempPath()
        {
            return Path.GetTempPath();
        }

        /// <summary>
        /// A new unique file in the temp folder; with deleted the name is returned and the file is gone.
        /// </summary>
        public static string GetTempFileName(bool deleted)
        {
            var path = Path.Combine(GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
            if (!deleted)
            {
                File.Create(path).Dispose();
            }
            return path;
        }

        /// <summary>
        /// Inserts the timestamp (and the suffix) before the extension: "log.svclog" gives "log_20240131_235959.svclog".
        /// </summary>
        public static string InsertTimestamp(string filenameFormat, DateTime timestamp, string suffix = "")
        {
            var name = Path.GetFileNameWithoutExtension(filenameFormat) + "_" + timestamp.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + suffix + Path.GetExtension(filenameFormat);
            return Path.Combine(Path.GetDirectoryName(filenameFormat) ?? string.Empty, name);
        }
    }
}
