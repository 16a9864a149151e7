/*
 * Implements the IO service with WPF message boxes and Win32 file dialogs, each owned by the
 * application's main window. The open and save methods create a dialog and hand it to a shared
 * ShowFileDialog helper. That helper presets folder, file name, extension and filter, shows the
 * dialog modally and reports whether the user confirmed. Callers then read the chosen path, or
 * return an empty result on cancel.
 */
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace LanbeLix
{
    public class WindowsIOService : IIOService
    {
        public void ShowMessageBox(string message, string title)
        {
            MessageBox.Show(Application.Current.MainWindow, message, title);
        }

        public bool ShowMessageBoxYesNo(string message, string title)
        {
            var result = MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.YesNo);
            return result == MessageBoxResult.Yes;
        }

        public MessageBoxResult ShowMessageBoxYesNoCancel(string message, string title, MessageBoxImage image)
        {
            return MessageBox.Show(
                Application.Current.MainWindow, message, title, MessageBoxButton.YesNoCancel, image);
        }

        public string OpenFileDialog(string defaultFileFullPath, string fileFilter)
        {
            var fileDialog = new OpenFileDialog();
            var result = ShowFileDialog(defaultFileFullPath, fileDialog, fileFilter);

            // A cancelled dialog yields an empty string rather than null.
            return result ? fileDialog.FileName : string.Empty;
        }

        public string[] OpenMultipleFileDialog(string defaultFileFullPath, string fileFilter)
        {
            var fileDialog = new OpenFileDialog
            {
                Multiselect = true
            };
            var result = ShowFileDialog(defaultFileFullPath, fileDialog, fileFilter);

            // Cancel returns an empty array, so callers can iterate without a null check.
            return result ? fileDialog.FileNames : new string[] {};
        }

        public string SaveFileDialog(string defaultFileFullPath, string fileFilter)
        {
            var fileDialog = new SaveFileDialog();
            var result = ShowFileDialog(defaultFileFullPath, fileDialog, fileFilter);

            return result ? fileDialog.FileName : string.Empty;
        }

        public string SaveFileDialog(string defaultFileFullPath, string fileFilter, ref int filterIndex)
        {
			// The int is lifted to int? so the shared helper can apply it as the starting filter
			// and write back the one the user picked.
			int? filterIndexRef = filterIndex;
			var fileDialog = new SaveFileDialog();
			var result = ShowFileDialog(defaultFileFullPath, fileDialog, fileFilter, ref filterIndexRef);

			if (result)
			{
				// On success the helper always assigns filterIndexRef, so the -1 fallback does not
				// come into play. On cancel filterIndex is left unchanged.
				filterIndex = filterIndexRef ?? -1;
				return fileDialog.FileName;
			}

			return string.Empty;
        }

        private bool ShowFileDialog(string defaultFileFullPath, FileDialog fileDialog, string fileFilter)
        {
			// Null tells the helper to keep the dialog's own filter index and not to set one.
			int? defaultRef = null;
	        return ShowFileDialog(defaultFileFullPath, fileDialog, fileFilter, ref defaultRef);
        }

	    private bool ShowFileDialog(string defaultFileFullPath, FileDialog fileDialog, string fileFilter, ref int? filterIndex)
	    {
		    if (!string.IsNullOrEmpty(defaultFileFullPath))
		    {
			    var drives = DriveInfo.GetDrives();
			    var projectRoot = Path.GetPathRoot(defaultFileFullPath);

			    // InitialDirectory is set only if the path's root matches an existing drive. For
			    // example, a root of D:\ with no D drive leaves the dialog's default folder.
			    if (drives.Any(drive => drive.RootDirectory.Name == projectRoot))
			    {
				    fileDialog.InitialDirectory = Path.GetDirectoryName(defaultFileFullPath);
			    }
			    // The file name is preset without its extension, and the extension becomes
			    // DefaultExt. For C:\Data\report.csv, the dialog shows report with DefaultExt
			    // .csv.
			    var defaultExt = Path.GetExtension(defaultFileFullPath);
			    fileDialog.FileName = Path.GetFileNameWithoutExtension(defaultFileFullPath);
			    fileDialog.DefaultExt = defaultExt;
		    }
		    fileDialog.Filter = fileFilter;

			if (filterIndex != null)
				fileDialog.FilterIndex = filterIndex.Value;

		    // A null result from ShowDialog counts as cancel.
		    bool result = fileDialog.ShowDialog(Application.Current.MainWindow) ?? false;

		    if (result)
			    filterIndex = fileDialog.FilterIndex;

		    return result;
	    }
    }
}
