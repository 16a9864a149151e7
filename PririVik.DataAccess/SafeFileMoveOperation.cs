using System.IO;
using System.Threading.Tasks;

namespace PririVik.DataAccess
{
    /// <summary>
    /// Moves a file and returns once the move is visible on disk: the destination exists and the
    /// source is gone.
    /// </summary>
    internal static class SafeFileMoveOperation
    {
        public static async Task MoveFileAndWaitForCompletion(string sourceFileName, string destFileName)
        {
            await Task.Run(() => File.Move(sourceFileName, destFileName)).ConfigureAwait(false);
            while (File.Exists(sourceFileName) || !File.Exists(destFileName))
                await Task.Delay(10).ConfigureAwait(false);
        }
    }
}
