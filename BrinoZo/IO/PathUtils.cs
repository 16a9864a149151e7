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
            if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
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
