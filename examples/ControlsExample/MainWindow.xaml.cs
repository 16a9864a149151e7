/*
 * Sets up the example window: after InitializeComponent has created the named XAML elements, it
 * fills a grouped sample list and the analysis tree, and the menu handler closes the window on
 * Exit.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using DORTELIN.XControls;
using SytaVel.Util.SampleData;

namespace ControlsExample
{
    public partial class MainWindow : CustomWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            var samples = new List<Sample>
            {
                new Sample("Ligands", "Compound 12"),
                new Sample("Ligands", "Compound 17"),
                new Sample("Targets", "Receptor A"),
                new Sample("Targets", "Receptor B"),
            };
            // The view groups the four samples by Group, giving two groups of two in list order.
            var view = new ListCollectionView(samples);
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Sample.Group)));
            SampleList.ItemsSource = view;

            // 021's sample data reads its images from the application resources (App.xaml).
            AnalysisTree.ItemsSource = new DataFactoryViewModel().AnalysisTreeSampleData;
        }

        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            // The drop-down is closed before the content is checked, so any menu button dismisses
            // it.
            AppMenu.IsDropDownOpen = false;
            if ((string)((XButton)sender).Content == "Exit")
            {
                Close();
            }
        }

        /// <summary>
        /// Group and Name are set only in the constructor.
        /// </summary>
        public class Sample
        {
            public Sample(string group, string name)
            {
                Group = group;
                Name = name;
            }

            public string Group { get; }
            public string Name { get; }
        }
    }
}
