using System.IO;

namespace BrinoZo.IO
{
    public static class FileInfoExtensions
    {
        /// <summary>
        /// True when the file exists and another process holds it open, so it cannot be opened for
        /// exclusive writing. A missing file is not locked.
        /// </summary>
        public static bool IsLocked(this FileInfo file)
        {
            if (!file.Exists)
                return false;
            try
            {
                using (file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }
}
