namespace ShowCapScan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    /// 
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public partial class MainWindow
    {
        Microsoft.Research.DynamicDataDisplay.DataSources.ObservableDataSource<System.Windows.Point> TheSource;

        CaldaLio.Capillaries MyCapillaries = new CaldaLio.Capillaries();
        System.Data.DataTable MyPositionTable;

        public System.Data.DataTable PositionTable
        {
            get { return MyPositionTable; }
        }
        int TheMaximum;
        int TheMinimum;

        System.Globalization.NumberFormatInfo ConvertToDoubleInfo = new System.Globalization.NumberFormatInfo();
        
        int TheFactor = 1;

        public MainWindow()
        {   // Create data table
            // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
            MyPositionTable = new System.Data.DataTable();
            MyPositionTable.Columns.Add(new System.Data.DataColumn("CapNo", typeof(string)));
            MyPositionTable.Columns.Add(new System.Data.DataColumn("Position", typeof(string)));
            MyPositionTable.Columns.Add(new System.Data.DataColumn("PositionFck", typeof(string)));

            // Create 16 empty rows
            // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
            for (int i = 0; i < 16; i++)
            {
                System.Data.DataRow NewRow = MyPositionTable.NewRow();
                MyPositionTable.Rows.Add(NewRow);

                // Fill first column of table with consecutive capillary numbers from 1 to 16
                // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                MyPositionTable.Rows[i][0] = (i + 1).ToString("00");
            }
            InitializeComponent();

            // Attach value source to plotter
            // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
            TheSource = new Microsoft.Research.DynamicDataDisplay.DataSources.ObservableDataSource<System.Windows.Point>();
            ThePlotter.AddLineGraph(TheSource, System.Windows.Media.Colors.Blue, 1, "Capillary Scanning (Loaded)");
            try
            {
                ThePlotter.Legend.Content = "";
                TheSource.Collection.Clear();
            }
            catch (System.Exception) { }

            // Default to point as decimal separator
            // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
            ConvertToDoubleInfo.NumberDecimalSeparator = ".";
        } // MainWindow

        void AddValueToPositionTable(
            int first,
            int last,
            System.Collections.Generic.List<int> values
            )
        {   // Clear position column
            // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
            for (int i = 0; i < 16; i++)
            {   try
                {
                    MyPositionTable.Rows[i][2] = " ";
                }
                catch (System.Exception) { }
            }
            for (int i = first; i <= last; i++)
            {   try
                {
                    if (values[i - first] > 0)
                    {
                        MyPositionTable.Rows[i - 1][1] = (values[i - first]);
                        MyPositionTable.Rows[i - 1][2] = (1e-6 * values[i - first]).ToString("0.00", ConvertToDoubleInfo);
                    }
                }
                catch (System.Exception) { }
            }
            FckHorizontalAxis1.Visibility = System.Windows.Visibility.Visible;
        } // AddValueToPositionTable

        void BtXAxisClicked(object sender, System.Windows.RoutedEventArgs e)
        {   try
            {
                int index;

                double MaxValue = (1.0 / TheFactor * (TheMaximum - TheMinimum) + TheMinimum) * MyCapillaries.NormFactor;

                if ((bool)RbAxis2.IsChecked)
                {
                    if (!(bool)RbXAxis1.IsChecked)
                    {   // Plot with axis 2 in capillary number
                        // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                        TheSource.Collection.Clear();
                        TheSource.SuspendUpdate();
                        // Plot trace with axis 2 in capillary number
                        // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                        double x = 0.8;
                        double y;
                        if (MyCapillaries.Trace[0].Y * MyCapillaries.NormFactor > MaxValue)
                        {   y = MaxValue;
                        }
                        else
                        {   y = MyCapillaries.Trace[0].Y * MyCapillaries.NormFactor;
                        }
                        TheSource.Collection.Add(new System.Windows.Point(x, y));
                        for (int i = 0; i < MyCapillaries.Trace.Count; i++)
                        {   x = (MyCapillaries.Trace[i].X - MyCapillaries.CapZero) / (1.0 * MyCapillaries.CapDistance);
                            if (MyCapillaries.Trace[i].Y * MyCapillaries.NormFactor > MaxValue)
                            {   y = MaxValue;
                            }
                            else
                            {   y = MyCapillaries.Trace[i].Y * MyCapillaries.NormFactor;
                            }
                            TheSource.Collection.Add(new System.Windows.Point(x, y));
                        }
                        if (MyCapillaries.Trace[MyCapillaries.Trace.Count - 1].Y * MyCapillaries.NormFactor > MaxValue)
                        {   y = MaxValue;
                        }
                        else
                       {   y = MyCapillaries.Trace[MyCapillaries.Trace.Count - 1].Y * MyCapillaries.NormFactor;
                       }
                        TheSource.Collection.Add(new System.Windows.Point(16.2, y));
                        AtXAxisTitle.Content = "Capillary No.";
                        TheSource.ResumeUpdate();
                    }
                    else
                    {   // Plot with axis 2 in position in mm
                        // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                        TheSource.Collection.Clear();
                        TheSource.SuspendUpdate();
                        // Plot trace with axis in position in mm
                        // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                        for (index = 0; index < MyCapillaries.Trace.Count; index++)
                        {   double y;
                            if (MyCapillaries.Trace[index].Y * MyCapillaries.NormFactor > MaxValue)
                            {   y = MaxValue;
                            }
                            else
                            {   y = MyCapillaries.Trace[index].Y * MyCapillaries.NormFactor;
                            }
                            TheSource.Collection.Add(new System.Windows.Point(MyCapillaries.Trace[index].X / 1e6, y));
                        }
                        TheSource.ResumeUpdate();
                        AtXAxisTitle.Content = "Position [mm]";
                    }
                }
                else
                {   // Plot with axis in position in mm
                    // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                    TheSource.Collection.Clear();
                    TheSource.SuspendUpdate();
                    for (index = 0; index < MyCapillaries.Trace.Count; index++)
                    {   double y;
                        if (MyCapillaries.Trace[index].Y * MyCapillaries.NormFactor > MaxValue)
                        {   y = MaxValue;
                       }
                        else
                       {   y = MyCapillaries.Trace[index].Y * MyCapillaries.NormFactor;
                      }
                        TheSource.Collection.Add(
                          new System.Windows.Point((MyCapillaries.Trace[index].X) / 1e6, y)
                          );
                    }
                    TheSource.ResumeUpdate();
                    AtXAxisTitle.Content = "Position [mm]";
                }
            }
            catch (System.Exception) { }   // Try to plot trace

            ThePlotter.FitToView();
        } // BtXAxisClicked

        private void BtFac10Click(object sender, System.Windows.RoutedEventArgs e)
        {   // change factor 
            // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
            TheFactor *= 10;
            BtXAxisClicked(null, null); // Update chart with new factor
        }
        private void BtFac01Click(object sender, System.Windows.RoutedEventArgs e)
        {   // change factor
            // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
            TheFactor /= 10;
            if (TheFactor < 1) { TheFactor = 1; }
            BtXAxisClicked(null, null); // Update chart with new factor
        }
        private void BtResetFactorClick(object sender, System.Windows.RoutedEventArgs e)
        {   // change factor 
            // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
            TheFactor = 1;
            BtXAxisClicked(null, null); // Update chart with new factor
        }
        void LoadCapillaryScan(object sender, System.Windows.RoutedEventArgs e)
        {   // Load Capillary data file
            // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
            Microsoft.Win32.OpenFileDialog LoadFileDlg = new Microsoft.Win32.OpenFileDialog();
            LoadFileDlg.CheckFileExists = true;
            LoadFileDlg.Multiselect = false;
            LoadFileDlg.Title = "Load Capillaries Data to";
            LoadFileDlg.Multiselect = false;
            LoadFileDlg.InitialDirectory =
                  System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal)
                  + @"\PririVikData\Projects"
                  ;
            if (false == LoadFileDlg.ShowDialog()) { return; }
 
            try
            {   // Load specified capillaries
                // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                MyCapillaries.Load(LoadFileDlg.FileName);
            }
            catch (System.Exception)
            {
                ErrorMessage Err = new ErrorMessage("Capillary Scan data were not loaded");
                Err.Show();
                return;
            }
            try
            {   // Remove old data
                // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                ThePlotter.Legend.Content = "";
                TheSource.Collection.Clear();
            }
            catch (System.Exception) { }

            // Reset factor
            // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
            TheFactor = 1;

            if (MyCapillaries.Trace.Count >= 1)
            {   // Trace is complete. Calculate data
                // Find maximum of trace
                // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                TheMaximum = MyCapillaries.Trace[0].Y;
                TheMinimum = MyCapillaries.Trace[0].Y;
                for (int i = 0; i < MyCapillaries.Trace.Count; i++)
                {   if (MyCapillaries.Trace[i].Y > TheMaximum)
                    {   TheMaximum = MyCapillaries.Trace[i].Y;
                    }
                    if (MyCapillaries.Trace[i].Y < TheMinimum)
                    {   TheMinimum = MyCapillaries.Trace[i].Y;
                    }
                }

                // Report
                // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                BtXAxisClicked(null, null); // Update chart with new trace

                // Find positions of capillaries
                // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@

                // Get capillary positions from scan 
                // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                System.Collections.Generic.List<int> CapPositions;
                CapPositions = MyCapillaries.GetCapillaryPositions();
                
                // If the use of a capillary offset is requested, add the offset value to the detectet positions
                // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                if (MyCapillaries.UseCapOffset)
                { for (int i = 0; i < CapPositions.Count; i++)
                    {   CapPositions[i] += MyCapillaries.CapOffset;
                    } // for (int i=0; i<CapPositions.Count; i++)
                } // if (MyCapillaries.UseCapOffset) 

                // Update table with new values
                // @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
                AddValueToPositionTable(MyCapillaries.First, MyCapillaries.Last, CapPositions);
            }
        } // LoadCapillaryScan

    } // MainWindow (partial)
} // ShowCapScan
