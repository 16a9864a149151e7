/*
 * Reference-counts users of the global factory, so the first design-time view model to ask sets it
 * up for testing and the last to finish shuts it down. Setup also initializes the chart license
 * and registers TestIOService as the IIOService, so message boxes and file dialogs resolved
 * through the factory return fixed answers without user interaction.
 */
using System.Threading;
using Autofac;
using BrinoZo;
using BrinoZo.IO;
using LanbeLix;
using LanbeLix.SciChart;
using LanveRo.Model;
using LanveRo.Model.PipelineModel;
using LanveRo.Model.Fakes;
using BrinoZo.PropertyWrapper;
using ApplicationFramework.DesignTime;
using AffinityAnalysis.Framework;
using AffinityAnalysis.ViewModel.DataSelection;
using NTPropertyWrapper = BrinoZo.PropertyWrapper;

namespace AffinityAnalysis.ViewModel.DesignTime
{
    public class AffinityAnalysisDesignTimeHelper
    {
        /// <summary>
        /// Number of outstanding initialization requests. It is changed only through Interlocked,
        /// so concurrent callers see a consistent count.
        /// </summary>
        private static int _GlobalFactoryInitializationCounter = 0;

        public static bool RequestForGlobalFactoryInitialization()
        {
            // Only the caller that raises the count from 0 to 1 performs setup and gets true. For
            // example, two view models requesting in turn get true and then false, leaving the
            // count at 2.
            if (Interlocked.Increment(ref _GlobalFactoryInitializationCounter) == 1)
            {
                SciChartHelper.InitSciChartLicense();

                GlobalFactory.InitializeFactoryForTesting(
                    (container) => {
                        container.RegisterType<TestIOService>().As<IIOService>();
                        }
                    );
                return true;
            }

            return false;
        }

        public static void RequestForGlobalFactoryShutdown()
        {
            // Shutdown happens only when the last request is released. With a count of 2, the
            // first release leaves 1 and does nothing, and the second reaches 0 and shuts down, so
            // each request needs exactly one matching release.
            if (Interlocked.Decrement(ref _GlobalFactoryInitializationCounter) == 0)
            {
                GlobalFactory.ShutdownFactory();
            }
        }
    }

    public class TestIOService : IIOService
    {
        public void ShowMessageBox(string message, string title)
        {
           
        }

        public bool ShowMessageBoxYesNo(string message, string title)
        {
            // Answers every yes/no question with yes.
            return true;
        }

        public System.Windows.MessageBoxResult ShowMessageBoxYesNoCancel(string message, string title, System.Windows.MessageBoxImage image)
        {
            return System.Windows.MessageBoxResult.No;
        }

        public string OpenFileDialog(string defaultPath, string fileFilter)
        {
            return "";
        }

        public string SaveFileDialog(string defaultPath, string fileFilter)
        {
            // Returns a fresh temporary file name, so code that saves gets a real path to write
            // to.
            return TempUtils.GetTempFileName(false);
        }

        public string SaveFileDialog(string defaultFileFullPath, string fileFilter, ref int filterIndex)
        {
            return TempUtils.GetTempFileName(false);
        }

        public string[] OpenMultipleFileDialog(string defaultFileFullPath, string fileFilter)
        {
            return new string[] { };
        }
    }
}
