/*
 * Picks a default raw-data export file name and hands it to a save dialog together with the export
 * callback. The name comes from the project in a selection context, otherwise from the selected
 * run's raw data path, otherwise the bare suffix.
 */
using System;
using System.IO;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.Export;
using LanveRo.Model;

namespace AffinityAnalysis.ViewModel.RawInspection
{
    public class RawDataInspectionExportHelper
    {
        public static string GetDefaultNameForRawDataExportFile(ApplicationContext context, ProjectModel projectModel, string suffix)
        {
            // A selection context takes precedence over any selected run. Without a current
            // project the name is only the suffix.
            if (context.IsSelectionInContext)
            {
                if (projectModel != null)
                    return projectModel.GetDefaultNameForProjectRelatedFiles(context.CurrentAnalysis, suffix);
                else
                    return suffix;
            }
            var runModel = context.SelectedItem as RunModel;
            if (runModel != null && !String.IsNullOrEmpty(runModel.RawDataOrigin))
            {
                var dir = Path.GetDirectoryName(runModel.RawDataOrigin);
                var fileNameWithoutExtensions = Path.GetFileNameWithoutExtension(runModel.RawDataOrigin);
                // Example: origin data\run1.xml with suffix trace.csv gives data\run1_trace.csv,
                // dropping the original extension.
                return dir + Path.DirectorySeparatorChar + fileNameWithoutExtensions + "_" + suffix;
            }
            return suffix;
        }

        public static void ExportWithDialog(ProjectManager projectManager, ApplicationContext context, string fileNameSuffix,
            Action<FileInfo> exportAction)
        {
            OxyExport.ExportWithDialog(GetDefaultNameForRawDataExportFile(context,projectManager.CurrentProject,fileNameSuffix),
                                          exportAction);
        }
    }
}
