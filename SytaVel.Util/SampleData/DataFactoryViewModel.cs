/*
 * Builds in-memory sample collections for views to bind to: a flat list of 100 items with a
 * grouped view of it, ten strings, three nested trees, a fitted line-and-scatter chart and six
 * random-walk chart series. The constructor fills them in a fixed order, and the grouped view must
 * come after the flat list because it wraps that same collection. Each flat-list item reports back
 * through two events. A group change makes the item re-enter the list so the grouped view adds it
 * again under its new GroupName, and a detail-item change keeps DetailItem pointing at the single
 * flagged flat-list item. A dispatcher timer started during construction keeps toggling an extra
 * header on the second analysis set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using SytaVel.Util.SampleData.AnalysisTreeSample;
using SytaVel.Util.SampleData.FileTreeSample;
using SytaVel.Util.SampleData.SciChart;
using SytaVel.Util.Util;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;

namespace SytaVel.Util.SampleData
{
    /// <summary>
    /// Construction reads image resources from Application.Current, so a running WPF Application is
    /// needed. The timer ticks on the dispatcher of the constructing thread, so that thread must
    /// pump messages for the header to toggle.
    /// </summary>
    public class DataFactoryViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Backing list for SampleData and the source of GroupedSampleData; replacing it through
        /// the setter leaves GroupedSampleData on the old list.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<DataViewModel> sampleDataSource;
        private System.Collections.ObjectModel.ObservableCollection<string> navigationContainerSampleDataSource;
        private System.Collections.ObjectModel.ObservableCollection<DataViewModel> treeSampleDataSource;
        private System.Collections.ObjectModel.ObservableCollection<FileViewModel> fileTreeSampleDataSource;
        private System.Collections.ObjectModel.ObservableCollection<AnalysisSetViewModel> analysisTreeSampleDataSource;
        private LineAndScatterExampleViewModel lineAndScatterExampleViewModel;
        private System.Collections.ObjectModel.ObservableCollection<IDataSeries<double,double>> multiLineExampleViewModels;
        /// <summary>
        /// The one flat-list item whose IsDetailItem is true, or null; kept up to date by
        /// TmpItemIsDetailItemChangedEvent.
        /// </summary>
        private DataViewModel detailItem;
        #endregion

        /// <summary>
        /// Runs after DataViewModel.IsIgnored has already changed GroupName. Removing and re-adding
        /// raises Remove and Add changes so the grouped view files the item under its new group,
        /// and it moves the item to the end of the list.
        /// </summary>
        private void TmpItemGroupChangedEvent(object sender, EventArgs e)
        {
            var item = sender as DataViewModel;
            sampleDataSource.Remove(item);
            sampleDataSource.Add(item);
        }

        /// <summary>
        /// Example: A is the detail item and B's IsDetailItem turns true. Clearing A re-enters this
        /// handler for A, which finds A already false (so no further event) and sets DetailItem to
        /// null; back here DetailItem becomes B. When the current detail item is itself cleared,
        /// DetailItem just becomes null.
        /// </summary>
        private void TmpItemIsDetailItemChangedEvent(object sender, EventArgs e)
        {
            var item = sender as DataViewModel;

            if (DetailItem != null)
            {
                DetailItem.IsDetailItem = false;
            }
            DetailItem = item.IsDetailItem ? item : null;
        }

        #region Constructors
        /// <summary>
        /// InitGroupedSampleDataProperty reads sampleDataSource, so InitSampleDataProperty must run
        /// first; the later steps do not depend on one another.
        /// </summary>
        public DataFactoryViewModel()
        {
            InitSampleDataProperty();
            InitGroupedSampleDataProperty();
            InitNavigationContainerSampleDataProperty();
            InitTreeSampleData();
            InitFileTreeSampleData();
            InitAnalysisSampleData();
            InitLineAndScatterExampleViewModel();
            InitMultiLineExampleViewModels();
        }

        /// <summary>
        /// Even i gives State Error, IsValid true and group "Error"; odd i gives Warning. Age
        /// cycles 0 to 19, Date is now plus i hours, and IsIncluded is true only for i = 1, 11, …,
        /// 91. GroupName starts equal to ErrorState, the value DataViewModel restores when
        /// IsIgnored goes back to false.
        /// </summary>
        private void InitSampleDataProperty()
        {
            // Assigned to the field directly, so no SampleData notification is raised during
            // construction; SampleData's getter returns this list, so the adds below go into it.
            sampleDataSource = new System.Collections.ObjectModel.ObservableCollection<DataViewModel>();
            for (int i = 0; i < 100; i++)
            {
                var tmp = new DataViewModel
                {
                    Name = "Name " + i,
                    Age = i % 20,
                    Date = DateTime.Now.AddHours(i),
                    ID = i,
                    State = i % 2 == 0 ? DataState.Error : DataState.Warning,
                    IsValid = i % 2 == 0,
                    Time = TimeSpan.FromSeconds(i),
                    Children = new List<string> { "Test", "Test", "Test", "Test", "Test" },
                    IsIncluded = (i % 10) == 1,
                    ErrorState = i % 2 == 0 ? "Error" : "Warning",
                    GroupName = i % 2 == 0 ? "Error" : "Warning"
                };
                // Only these flat-list items are wired to the two handlers; the tree items built
                // later are not.
                tmp.GroupChangedEvent += TmpItemGroupChangedEvent;
                tmp.DetailItemChangedEvent += TmpItemIsDetailItemChangedEvent;
                this.SampleData.Add(tmp);
            }
        }

        private void InitGroupedSampleDataProperty()
        {
            // GetDefaultView returns the view WPF shares for bindings to this collection, so the
            // grouping added below also applies wherever SampleData itself is bound.
            GroupedSampleData = CollectionViewSource.GetDefaultView(sampleDataSource);

            // The property name is given as a string and must match DataViewModel.GroupName.
            GroupedSampleData.GroupDescriptions.Add(
                new PropertyGroupDescription("GroupName"));
        }

        private void InitNavigationContainerSampleDataProperty()
        {
            navigationContainerSampleDataSource = new System.Collections.ObjectModel.ObservableCollection<string>();
            for (int i = 0; i < 10; i++)
            {
                navigationContainerSampleDataSource.Add(i.ToString());
            }
            // Default view over the strings "0" to "9".
            NavigationContainerSampleData = CollectionViewSource.GetDefaultView(navigationContainerSampleDataSource);
            
        }

        /// <summary>
        /// Four levels: 5 headers, each with 3 sub-headers, each with 2 sub-sub-headers, each with
        /// 4 children, giving 5, 15, 30 and 120 nodes. Indices are joined without separators, so i
        /// = 1, j = 2 gives "SubHeader 12". Leaf children keep Items null.
        /// </summary>
        private void InitTreeSampleData()
        {
            TreeSampleData = new System.Collections.ObjectModel.ObservableCollection<DataViewModel>();

            for (int i = 0; i < 5; i++)
            {
                var a = new DataViewModel
                {
                    Name = "Header " + i
                };
                a.Items = new System.Collections.ObjectModel.ObservableCollection<DataViewModel>();
                for (int j = 0; j < 3; j++)
                {
                    var b = new DataViewModel
                    {
                        Name = "SubHeader " + i + j
                    };
                    b.Items = new System.Collections.ObjectModel.ObservableCollection<DataViewModel>();
                    for (int k = 0; k < 2; k++)
                    {
                        var c = new DataViewModel
                        {
                            Name = "SubSubHeader " + i + j + k
                        };

                        c.Items = new System.Collections.ObjectModel.ObservableCollection<DataViewModel>();
                        for (int l = 0; l < 4; l++)
                        {
                            var d = new DataViewModel
                            {
                                Name = "Child " + i + j + k + l
                            };
                            c.Items.Add(d);
                        }
                        b.Items.Add(c);
                    }
                    a.Items.Add(b);
                }
                TreeSampleData.Add(a);
            }
        }

        /// <summary>
        /// 20 files × 5 experiments × 30 results gives 3,000 results. Each image is the
        /// "ChartAsset" application resource, or null if the key is missing or not an ImageSource.
        /// IsIncluded is true for k from 7 to 29, 23 of every 30.
        /// </summary>
        private void InitFileTreeSampleData()
        {
            FileTreeSampleData = new System.Collections.ObjectModel.ObservableCollection<FileViewModel>();

            for (int i = 0; i < 20; i++)
            {
                var a = new FileViewModel
                {
                    Name = "Header " + i
                };
                a.Experiments = new System.Collections.ObjectModel.ObservableCollection<ExperimentViewModel>();
                for (int j = 0; j < 5; j++)
                {
                    var b = new ExperimentViewModel
                    {
                        Name = "SubHeader " + i + j
                    };
                    b.Results = new System.Collections.ObjectModel.ObservableCollection<ResultViewModel>();
                    for (int k = 0; k < 30; k++)
                    {
                        var c = new ResultViewModel
                        {
                            Info = "SubSubHeader " + i + j + k,
                            Image = Application.Current.Resources["ChartAsset"] as ImageSource,
                            IsIncluded = (k > 6)
                        };
                        b.Results.Add(c);
                    }
                    a.Experiments.Add(b);
                }
                FileTreeSampleData.Add(a);
            }
        }

        /// <summary>
        /// 5 analysis sets × 5 merge sets × 5 runs × 5 points, 625 points in all. Merge sets use
        /// the circle image for even i and the rectangle for odd i; runs use the other one.
        /// </summary>
        private void InitAnalysisSampleData()
        {
            AnalysisTreeSampleData = new System.Collections.ObjectModel.ObservableCollection<AnalysisSetViewModel>();

            for (int i = 0; i < 5; i++)
            {
                var analysis = new AnalysisSetViewModel
                {
                    Name = "Analysis Set " + i
                };
                analysis.MergeSets = new System.Collections.ObjectModel.ObservableCollection<MergeSetViewModel>();
                for (int j = 0; j < 5; j++)
                {
                    var merge = new MergeSetViewModel
                    {
                        Name = "Merge Set " + i + j,
                        Image = Application.Current.Resources[i % 2 == 0 ? "CircleAsset" : "RectangleAsset"] as ImageSource
                    };
                    merge.Runs = new System.Collections.ObjectModel.ObservableCollection<RunViewModel>();
                    for (int k = 0; k < 5; k++)
                    {
                        var run = new RunViewModel
                        {
                            Name = "Run " + i + j + k,
                            Image = Application.Current.Resources[i % 2 != 0 ? "CircleAsset" : "RectangleAsset"] as ImageSource
                        };
                        run.Points = new System.Collections.ObjectModel.ObservableCollection<PointViewModel>();
                        for (int l = 0; l < 5; l++)
                        {
                            bool? state;
                            // l from 0 to 4 gives null, false, true, null, false; the default
                            // branch is never reached since l % 3 is always 0, 1 or 2.
                            switch ((l % 3))
                            {
                                case 0:
                                    state = null;
                                    break;
                                case 1:
                                    state = false;
                                    break;
                                case 2:
                                    state = true;
                                    break;
                                default:
                                    state = null;
                                    break;
                            }
                            var point = new PointViewModel
                            {
                                Name = "Point",
                                Value = int.Parse(i.ToString() + j + k + l),
                                State = state
                            };
                            run.Points.Add(point);
                        }
                        merge.Runs.Add(run);
                    }
                    analysis.MergeSets.Add(merge);
                }
                AnalysisTreeSampleData.Add(analysis);
                
            }
            // Bound to the constructing thread's dispatcher, so its Tick handler runs there and
            // can touch the bound collection directly.
            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(2);
           
            int hasHeader = 0;
            // hasHeader is captured by the lambda and counts 0 to 5, then wraps from 5 (odd) to 0
            // (even), so the header strictly alternates: set on ticks 1, 3, 5, 7…, cleared on 2,
            // 4, 6…, changing every 2 seconds. Index 1 is looked up on each tick, so
            // AnalysisTreeSampleData must still hold at least two sets.
            timer.Tick += (sender, e) =>
            {
                AnalysisTreeSampleData[1].AdditionalHeader = hasHeader % 2 == 0 ? "Temporary Files" : null;
                hasHeader++;
                if (hasHeader > 5)
                {
                    hasHeader = 0;
                }
            };
            timer.Start();
        }

        private void InitLineAndScatterExampleViewModel()
        {
            LineAndScatterExampleViewModel = new LineAndScatterExampleViewModel();
        }

        /// <summary>
        /// Six series: i = 0 to 2 get 1,000 random-walk points and i = 3 to 5 get 10, each from a
        /// fresh RandomWalkGenerator.
        /// </summary>
        private void InitMultiLineExampleViewModels()
        {
            MultiLineExampleViewModels = new System.Collections.ObjectModel.ObservableCollection<IDataSeries<double, double>>();
            for (int i = 0; i < 6; i++)
            {
                // Blocks the constructing thread for 0, 10, …, 50 ms, 150 ms in total over the
                // loop.
                System.Threading.Thread.Sleep(i*10);
                var rwg = new RandomWalkGenerator();
                var testChart = new XyDataSeries<double, double>();
                var randomWalkSeries = rwg.GetRandomWalkSeries(i > 2 ? 10 : 1000);

                testChart.Append(randomWalkSeries.XData, randomWalkSeries.YData);
                this.MultiLineExampleViewModels.Add(testChart);
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Notifies only when the reference changes; items in a replacement list are not wired to
        /// the group and detail handlers.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<DataViewModel> SampleData
        {
            get { return sampleDataSource; }
            set 
            { 
                if (value != sampleDataSource)
                { 
                    sampleDataSource = value; 
                    OnPropertyChanged("SampleData"); 
                } 
            }
        }

        /// <summary>
        /// Both views are set once in the constructor without change notification.
        /// </summary>
        public ICollectionView GroupedSampleData { get; set; }
        public ICollectionView NavigationContainerSampleData { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<DataViewModel> TreeSampleData
        {
            get { return treeSampleDataSource; }
            set 
            { 
                if (value != treeSampleDataSource)
                { 
                    treeSampleDataSource = value; 
                    OnPropertyChanged("TreeSampleData"); 
                } 
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<FileViewModel> FileTreeSampleData
        {
            get { return fileTreeSampleDataSource; }
            set 
            { 
                if (value != fileTreeSampleDataSource)
                { 
                    fileTreeSampleDataSource = value; 
                    OnPropertyChanged("FileTreeSampleData"); 
                } 
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<AnalysisSetViewModel> AnalysisTreeSampleData
        {
            get { return analysisTreeSampleDataSource; }
            set 
            { 
                if (value != analysisTreeSampleDataSource)
                { 
                    analysisTreeSampleDataSource = value; 
                    OnPropertyChanged("AnalysisTreeSampleData"); 
                } 
            }
        }

        public LineAndScatterExampleViewModel LineAndScatterExampleViewModel
        {
            get { return lineAndScatterExampleViewModel; }
            set
            {
                if(value != lineAndScatterExampleViewModel)
                {
                    lineAndScatterExampleViewModel = value;
                    OnPropertyChanged("LineAndScatterExampleViewModel");
                }
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<IDataSeries<double, double>> MultiLineExampleViewModels
        {
            get { return multiLineExampleViewModels; }
            set
            {
                if (value != multiLineExampleViewModels)
                {
                    multiLineExampleViewModels = value;
                    OnPropertyChanged("MultiLineExampleViewModels");
                }
            }
        }

        /// <summary>
        /// Written by TmpItemIsDetailItemChangedEvent; setting it directly does not change any
        /// item's IsDetailItem flag.
        /// </summary>
        public DataViewModel DetailItem
        {
            get
            {
                return detailItem;
            }
            set
            {
                if (detailItem != value)
                {
                    detailItem = value;
                    OnPropertyChanged("DetailItem");
                }
            }
        }
        #endregion
    }
}
