using System;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel;
using AffinityAnalysis.ViewModel.ProjectTree;
using Autofac;
using LanbeLix;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using BrinoZo;
using BrinoZo.Async;
using Custom.HeaderTreeView;
using Custom.Sidebar;
using DragEventArgs = System.Windows.DragEventArgs;

namespace AffinityAnalysis.Views
{
    /// <summary>
    /// The main project view control
    /// </summary>
    public partial class MainProjectView : UserControl
    {               
        /// <summary>
        /// Initializes a new instance of the <see cref="MainProjectView"/> class.
        /// </summary>
        public MainProjectView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Writes the dropped Outlook item contents to a new folder under the temp path and returns
        /// the paths of the files written. Entries with an empty name, or a name that would not
        /// land directly in that folder, are skipped, so the result can be shorter than the input.
        /// </summary>
        private string[] CreateRawDataFromOutlookStrings(string[] outlookStrings, DragEventArgs e)
        {
            var result = new List<string>();
            foreach (var outlookString in outlookStrings)
            {
                // create a new directory for the dropped item and store it in this path
                var directoryPath = Path.GetTempPath() + DateTime.UtcNow.Minute + DateTime.UtcNow.Second + @"\";
                Directory.CreateDirectory(directoryPath);

                // create the full path+filename we want to our screenshot to be stored in
                var fileName = Path.GetFileName(outlookString);
                if (string.IsNullOrEmpty(fileName))
                {
                    continue;
                }

                var pathToScreenshotFile = Path.GetFullPath(Path.Combine(directoryPath, fileName));
                // Accept the name only if its full path resolves to a file directly inside
                // directoryPath; a name that would place the file anywhere else is skipped.
                if (!string.Equals(Path.GetDirectoryName(pathToScreenshotFile),
                        Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // the data for the dropped Outlook item is stored in an in-memory stream - get it
                // as a memory stream and store it as a byte[] until we need it
                MemoryStream memoryStreamWithOutookItem = (MemoryStream)e.Data.GetData("FileContents", true);
                var screenshotImageBytes = new byte[memoryStreamWithOutookItem.Length];
                memoryStreamWithOutookItem.Position = 0;
                memoryStreamWithOutookItem.Read(screenshotImageBytes, 0, (int)memoryStreamWithOutookItem.Length);

                //create a new file stream we can write the screen shot bytes to for storage 
                var outputFileStream = new FileStream(pathToScreenshotFile, FileMode.Create);

                // write our screen shot bytes to a physical file for permanent storage
                // otherwise, the memory stream will die and the new screen shot file will
                // not be available to our method below
                outputFileStream.Write(screenshotImageBytes, 0, screenshotImageBytes.Length);
                outputFileStream.Close();

                var file = new FileInfo(pathToScreenshotFile);
                result.Add(file.FullName);
            }

            return result.ToArray();
        }
        

        /// <summary>
        /// Shared by PreviewDragEnter and PreviewDragOver. The drop is offered only if at least one
        /// dropped path has a supported extension and exists on disk.
        /// </summary>
        private void Grid_PreviewDrag(object sender, DragEventArgs e)
        {
            var viewModel = (MainProjectViewModel)DataContext;
            var ok = false;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Data are files from the native file explorer.
                var filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (filePaths.Any(CanOpenFile))
                {
                    ok = true;
                }
            }
            else if (e.Data.GetDataPresent(@"FileGroupDescriptor"))
            {
                // Data are files from Outlook
                var dataObject = new OutlookDataObject(e.Data);
                var outlookStrings = (string[])dataObject.GetData("FileGroupDescriptor");
                outlookStrings = CreateRawDataFromOutlookStrings(outlookStrings, e);
                if (outlookStrings.Any(CanOpenFile))
                {
                    ok = true;
                }
            }

            if (ok)
            {
                e.Effects = DragDropEffects.All;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marked handled so controls inside the grid cannot change the offered effects.
            e.Handled = true;
        } 

        
        
        /// <summary>
        /// A project file (.nta) takes precedence. When any is dropped, only the first one is
        /// opened and every other file is ignored. Otherwise all openable files go to the data load
        /// command together.
        /// </summary>
        private void Grid_PreviewDrop(object sender, DragEventArgs e)
        {
            string[] files;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {

                // Data are files from the native file explorer.
                files = (string[])e.Data.GetData(DataFormats.FileDrop);
            }
            else if (e.Data.GetDataPresent(@"FileGroupDescriptor"))
            {
                // Data are files from Outlook
                var dataObject = new OutlookDataObject(e.Data);
                var outlookStrings = (string[])dataObject.GetData("FileGroupDescriptor");
                files = CreateRawDataFromOutlookStrings(outlookStrings, e);
            }
            else
            {
                throw new Exception("Wrong files droped.");
            }

            var viewModel = (MainProjectViewModel)DataContext;
            
            // Unsupported or missing files are removed before dispatch, so the load command can
            // receive an empty array.
            var filePaths = files.Where(CanOpenFile).ToArray();

            var ntaFilesPath = filePaths.Where(x => Path.GetExtension(x) == ".nta").ToList();
            if (ntaFilesPath.Any())
            {
                var ntaFilePath = ntaFilesPath.FirstOrDefault();
                if (viewModel.OpenProjectCommand.CanExecute(ntaFilePath))
                {
                    // Started without awaiting so the drop handler returns at once.
                    viewModel.OpenProjectCommand
                        .ExecuteAsync(ntaFilePath)
                        .FireAndForget();
                }
            }
            else
            {
                var loadCommand = (BaseCommand<string[]>)viewModel.ProjectDataSelectionMediator.SwitchToDataSelectionAndLoadCommand;
                if (loadCommand.CanExecute(filePaths))
                {
                    loadCommand.Execute(filePaths);
                }
            }


            e.Handled = true;
        }

        /// <summary>
        /// True only for an existing file whose lower-cased extension is .nta or one of the data
        /// file extensions. Paths without an extension are rejected.
        /// </summary>
        private bool CanOpenFile(string filePath)
        {
            var extension = Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            extension = extension.ToLower();
            if (extension == ".nta" || DataSelectionViewModel.DataFileExtensions.Contains(extension))
            {
                if (File.Exists(filePath))
                {
                    return true;
                }
            }

            return false;
        }

    }

    /// <summary>
    /// Computes the maximum height of the comment text box from the available and occupied heights.
    /// </summary>
    public class MaxHeightCommentTextBoxConverter : IMultiValueConverter
    {
        /// <summary>
        /// Example: total 600, occupied 250, offset 6 gives a reserve of 100 and a maximum of 250.
        /// The result can go negative. Invalid inputs yield NaN.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (!ConverterHelper.IsValidValuesForConverter<double, double, double>(values))
            {
                return double.NaN;
            }

            var totalHeight = (double)values[0];
            var occupiedHeight = (double)values[1];
            var offsetHeight = (double)values[2];
            var reservedHeight = 106d - offsetHeight;
            return totalHeight - occupiedHeight - reservedHeight;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
