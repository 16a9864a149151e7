/*
 * Puts message boxes and file open and save dialogs behind an interface, using the WPF
 * MessageBoxResult and MessageBoxImage types in its signatures.
 */
using System.Windows;

namespace LanbeLix
{
    public interface IIOService
    {
        void ShowMessageBox(string message, string title = "");

        bool ShowMessageBoxYesNo(string message, string title);
        MessageBoxResult ShowMessageBoxYesNoCancel(string message, string title, MessageBoxImage image);

        string OpenFileDialog(string defaultPath, string fileFilter);

        string SaveFileDialog(string defaultPath, string fileFilter);
        /// <summary>
        /// Because filterIndex is passed by ref, the caller supplies the initial filter position
        /// and can read back the one in effect afterwards.
        /// </summary>
        string SaveFileDialog(string defaultFileFullPath, string fileFilter, ref int filterIndex);
        
        string[] OpenMultipleFileDialog(string defaultFileFullPath, string fileFilter);
    }
}
