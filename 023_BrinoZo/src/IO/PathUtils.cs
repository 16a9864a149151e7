using System;
using System.IO;

namespace BrinoZo.IO
{
    public static class PathUtils
    {
        /// <summary>
        /// True when both name the same file: full paths compared without case and trailing separators.
        /// </summary>
        public static bool AreEqualPaths(string path1, string path2)
        {
            if (path1 == null || path2 == null)
            {
                return path1 == path2;
            }
            return string.Equals(Normalize(path1), Normalize(path2), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
