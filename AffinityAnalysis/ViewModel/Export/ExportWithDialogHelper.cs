using System.Diagnostics;
using System.IO;
using LanbeLix;

namespace AffinityAnalysis.ViewModel.Export
{
    /// <summary>
    /// What follows an export chosen through a save dialog.
    /// </summary>
    public static class ExportWithDialogHelper
    {
        /// <summary>
        /// Asks whether to open the exported file and opens it with its program if the user says yes.
        /// </summary>
        public static void AskIfUserWantsToOpenFileAfterSuccessfulExport(IIOService ioService, FileInfo fileInfo)
        {
            if (ioService.ShowMessageBoxYesNo("The export was successful. Do you want to open the file?", "Success"))
                Process.Start(fileInfo.FullName);
        }
    }
}
