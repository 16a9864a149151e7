// Stand-in for DynamicDataDisplay (not served here): a plain plotter. Axis titles sit left and below, each line graph
// is a polyline stretched over the plot area (so it is always fitted to view), the legend shows the graph's description.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Research.DynamicDataDisplay.DataSources;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]

namespace Microsoft.Research.DynamicDataDisplay
{
    public class ChartPlotter : Grid
    {
        private readonly Grid plotArea = new Grid();

        public ChartPlotter()
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition());
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            SetColumn(plotArea, 1);
            Children.Add(plotArea);
            Legend.HorizontalAlignment = HorizontalAlignment.Right;
            Legend.VerticalAlignment = VerticalAlignment.Top;
            plotArea.Children.Add(Legend);
        }

        public ContentControl Legend { get; } = new ContentControl();

        public void AddLineGraph(ObservableDataSource<Point> source, Color color, double thickness, string description)
        {
            Polyline line = new Polyline { Stroke = new SolidColorBrush(color), StrokeThickness = thickness, Stretch = Stretch.Fill };
            source.DataChanged += (s, e) => Dispatcher.BeginInvoke(new System.Action(() => Draw(line, source)));
            plotArea.Children.Insert(0, line);
            // Each call replaces the legend text, so only the last description shows;
            // DynamicDataDisplay's legend lists every line graph.
            Legend.Content = description;
        }

        /// <summary>
        /// Empty here; DynamicDataDisplay's version sets the visible area to the data bounds.
        /// </summary>
        public void FitToView() { }

        private static void Draw(Polyline line, ObservableDataSource<Point> source)
        {
            PointCollection points = new PointCollection();
            // Screen y grows downwards, so values are drawn negated.
            foreach (Point p in source.Collection) points.Add(new Point(p.X, -p.Y));
            line.Points = points;
        }
    }

    public class VerticalAxisTitle : ContentControl
    {
        public VerticalAxisTitle()
        {
            LayoutTransform = new RotateTransform(-90);
            VerticalAlignment = VerticalAlignment.Center;
        }
    }

    public class HorizontalAxisTitle : ContentControl
    {
        public HorizontalAxisTitle()
        {
            Grid.SetRow(this, 1);
            Grid.SetColumn(this, 1);
            HorizontalAlignment = HorizontalAlignment.Center;
        }
    }

    /// <summary>
    /// Draws nothing, unlike DynamicDataDisplay's axis with ticks and labels.
    /// </summary>
    public class HorizontalAxis : Control { }
}
