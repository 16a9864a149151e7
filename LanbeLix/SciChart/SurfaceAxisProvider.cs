/*
 * Attached properties that let a SciChartSurface build its X and Y axes from collections of axis
 * view models. Setting a source rebuilds that direction: the current axes go back to per-type
 * pools, then pooled axes are given the view model as data context and styled. They are added
 * either once or through a synchronizer that follows an observable source. Building waits for the
 * surface's Loaded event if needed. Unloaded releases the axes and re-arms Loaded so they are
 * rebuilt, and static dictionaries keyed by surface hold each synchronizer until its next release.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrinoZo;
using SciChart.Charting.Model;
using SciChart.Charting.Numerics.TickProviders;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Axes.LogarithmicAxis;
using SciChart.Data.Model;

namespace LanbeLix.SciChart
{
    /// <summary>
    /// All state lives in static dictionaries and attached properties, so one provider serves every
    /// surface. Each surface is tracked separately for X and Y.
    /// </summary>
    public class SurfaceAxisProvider
    {
        /// <summary>
        /// Each time this changes, the surface's Y axes are rebuilt. The source may be a plain
        /// sequence, which is read once, or one that raises collection-changed events, which is
        /// followed.
        /// </summary>
        public static readonly DependencyProperty YAxisSourceProperty =
            DependencyProperty.RegisterAttached("YAxisSource",
                typeof(IEnumerable<IAxisViewModel>),
                typeof(SurfaceAxisProvider),
                new PropertyMetadata(null, OnYAxisSourceDependencyPropertyChanged));

        /// <summary>
        /// An explicit style takes precedence over YAxisStyleSelector for every Y axis created.
        /// </summary>
        public static readonly DependencyProperty YAxisStyleProperty =
            DependencyProperty.RegisterAttached("YAxisStyle", typeof(Style),
                typeof(SurfaceAxisProvider), new PropertyMetadata(null));

        /// <summary>
        /// Consulted per view model only when no YAxisStyle is set.
        /// </summary>
        public static readonly DependencyProperty YAxisStyleSelectorProperty =
    DependencyProperty.RegisterAttached("YAxisStyleSelector", typeof(StyleSelector),
        typeof(SurfaceAxisProvider), new PropertyMetadata(null));

        public static readonly DependencyProperty XAxisSourceProperty =
            DependencyProperty.RegisterAttached("XAxisSource",
                typeof(IEnumerable<IAxisViewModel>),
                typeof(SurfaceAxisProvider),
                new PropertyMetadata(null, OnXAxisSourceDependencyPropertyChanged));

        public static readonly DependencyProperty XAxisStyleProperty =
    DependencyProperty.RegisterAttached("XAxisStyle", typeof(Style),
        typeof(SurfaceAxisProvider), new PropertyMetadata(null));

        public static readonly DependencyProperty XAxisStyleSelectorProperty =
    DependencyProperty.RegisterAttached("XAxisStyleSelector", typeof(StyleSelector),
        typeof(SurfaceAxisProvider), new PropertyMetadata(null));

        /// <summary>
        /// Holds the disposable synchronizer for each surface whose Y source raises
        /// collection-changed events. An entry is disposed and removed on the next release of that
        /// direction.
        /// </summary>
        private static readonly Dictionary<SciChartSurface, IDisposable> SurfaceToYAxisHelpers =
            new Dictionary<SciChartSurface, IDisposable>();

        private static readonly Dictionary<SciChartSurface, IDisposable> SurfaceToXAxisHelpers =
            new Dictionary<SciChartSurface, IDisposable>();

        public static void SetYAxisSource(SciChartSurface surface, IEnumerable<IAxisViewModel> value)
        {
            surface.SetValue(YAxisSourceProperty, value);
        }

        public static IEnumerable<IAxisViewModel> GetYAxisSource(SciChartSurface surface)
        {
            return (IEnumerable<IAxisViewModel>)surface.GetValue(YAxisSourceProperty);
        }

        public static void SetYAxisStyle(DependencyObject element, Style value)
        {
            element.SetValue(YAxisStyleProperty, value);
        }

        public static Style GetYAxisStyle(DependencyObject element)
        {
            return (Style)element.GetValue(YAxisStyleProperty);
        }

        public static void SetYAxisStyleSelector(DependencyObject element, StyleSelector value)
        {
            element.SetValue(YAxisStyleSelectorProperty, value);
        }

        public static StyleSelector GetYAxisStyleSelector(DependencyObject element)
        {
            return (StyleSelector)element.GetValue(YAxisStyleSelectorProperty);
        }

        public static void SetXAxisSource(SciChartSurface surface, IEnumerable<IAxisViewModel> value)
        {
            surface.SetValue(XAxisSourceProperty, value);
        }

        public static IEnumerable<IAxisViewModel> GetXAxisSource(SciChartSurface surface)
        {
            return (IEnumerable<IAxisViewModel>)surface.GetValue(XAxisSourceProperty);
        }

        public static void SetXAxisStyle(DependencyObject element, Style value)
        {
            element.SetValue(XAxisStyleProperty, value);
        }

        public static Style GetXAxisStyle(DependencyObject element)
        {
            return (Style)element.GetValue(XAxisStyleProperty);
        }
        public static void SetXAxisStyleSelector(DependencyObject element, StyleSelector value)
        {
            element.SetValue(XAxisStyleSelectorProperty, value);
        }

        public static StyleSelector GetXAxisStyleSelector(DependencyObject element)
        {
            return (StyleSelector)element.GetValue(XAxisStyleSelectorProperty);
        }

        /// <summary>
        /// Ignores objects other than SciChartSurface, so the property has no effect on other
        /// elements.
        /// </summary>
        private static void OnXAxisSourceDependencyPropertyChanged(DependencyObject d,
           DependencyPropertyChangedEventArgs e)
        {
            var surface = d as SciChartSurface;

            if (surface == null)
            {
                return;
            }

            UpdateAxisOnSurface(surface, AxisDirection.X);
        }

        private static void OnYAxisSourceDependencyPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var surface = d as SciChartSurface;

            if (surface == null)
            {
                return;
            }

            UpdateAxisOnSurface(surface, AxisDirection.Y);
        }
        /// <summary>
        /// Rebuilds one direction under SuspendUpdates so the clear-and-refill renders as a single
        /// change.
        /// </summary>
        private static void UpdateAxisOnSurface(SciChartSurface sciChartSurface, AxisDirection axisDirection)
        {
            using (sciChartSurface.SuspendUpdates())
            {
                // The old axes and synchronizer are released first, even when the new source is
                // null. A null source therefore leaves the direction with no axes and no Unloaded
                // handler.
                ReleaseAxisFromSurface(sciChartSurface, axisDirection);

                IEnumerable<IAxisViewModel> axisSource = axisDirection == AxisDirection.X
                    ? GetXAxisSource(sciChartSurface)
                    : GetYAxisSource(sciChartSurface);

                if (axisSource != null)
                {
                    // Axes are not built on an unloaded surface. The Loaded handler removes itself
                    // and calls this method again, and the early return skips the Unloaded
                    // subscription until then.
                    if (!sciChartSurface.IsLoaded)
                    {
                        switch (axisDirection)
                        {
                            case AxisDirection.X:
                                sciChartSurface.Loaded += SciChartSurfaceOnLoadedForX;
                                break;
                            case AxisDirection.Y:
                                sciChartSurface.Loaded += SciChartSurfaceOnLoadedForY;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException("axisDirection");
                        }
                        return;
                    }
                    // An observable source is kept in step through a CollectionSynchronizer,
                    // stored so it can be disposed later. Any other sequence is turned into a new
                    // AxisCollection that replaces the surface's collection.
                    var notifyCollectionChanged = axisSource as INotifyCollectionChanged;
                    if (notifyCollectionChanged != null)
                    {
                        var axisCollection = axisDirection == AxisDirection.X
                            ? sciChartSurface.XAxes
                            : sciChartSurface.YAxes;

                        var collectionSynchronizer =
                            new CollectionSynchronizer<IAxisViewModel, IAxis>(axisSource, notifyCollectionChanged,
                                axisCollection,
                                axisVM => CreateAxisForVM(axisVM, sciChartSurface, axisDirection));

                        (axisDirection == AxisDirection.X
                            ? SurfaceToXAxisHelpers
                            : SurfaceToYAxisHelpers)[sciChartSurface] =
                                collectionSynchronizer;
                    }
                    else
                    {
                        var iAxises = axisSource
                            .Select(axisViewModel => CreateAxisForVM(axisViewModel, sciChartSurface, axisDirection));

                        if (axisDirection == AxisDirection.X)
                        {
                            sciChartSurface.XAxes = new AxisCollection(iAxises);
                        }
                        else
                        {
                            sciChartSurface.YAxes = new AxisCollection(iAxises);

                        }
                    }                 

                    // Subscribed only once axes exist. ReleaseAxisFromSurface removes it, so each
                    // rebuild leaves it attached again.
                    sciChartSurface.Unloaded += SciChartSurfaceOnUnloaded;
                }
            }
        }
        /// <summary>
        /// Takes an axis of the view model's type from the matching pool, binds it to the view
        /// model and styles it. The caller adds it to the surface.
        /// </summary>
        private static IAxis CreateAxisForVM(IAxisViewModel axisViewModel, SciChartSurface sciChartSurface,
            AxisDirection axisDirection)
        {
            AxisBase axis;
            // Only Numeric, Logarithmic and TimeSpan are supported; any other AxisType throws
            // ArgumentOutOfRangeException.
            switch (axisViewModel.AxisType)
            {
                case AxisType.Numeric:
                    axis = LanbeLixModule.Resolve<UIElementPool<NumericAxis>>().GetObject();
                    break;
                case AxisType.Logarithmic:
                    axis = LanbeLixModule.Resolve<UIElementPool<LogarithmicNumericAxis>>().GetObject();
                    break;
                case AxisType.TimeSpan:
                    axis = LanbeLixModule.Resolve<UIElementPool<TimeSpanAxis>>().GetObject();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The view model becomes the data context for style bindings. Its AxisID becomes the
            // axis Id, which series use to pick their axis.
            axis.DataContext = axisViewModel;
            axis.Id = axisViewModel.AxisID;

            // The explicit style is checked first and the selector only when it is null. If both
            // yield null, the pooled axis keeps the default style it was cleared to.
            Style explicitStyle = axisDirection == AxisDirection.X
                ? SurfaceAxisProvider.GetXAxisStyle(sciChartSurface)
                : SurfaceAxisProvider.GetYAxisStyle(sciChartSurface);

            if (explicitStyle == null)
            {
                StyleSelector styleSelector = axisDirection == AxisDirection.X
                    ? SurfaceAxisProvider.GetXAxisStyleSelector(sciChartSurface)
                    : SurfaceAxisProvider.GetYAxisStyleSelector(sciChartSurface);

                if (styleSelector != null)
                {
                    explicitStyle = styleSelector.SelectStyle(axisViewModel, axis);
                }
            }

            if (explicitStyle != null)
            {
                axis.Style = explicitStyle;
            }

            // Only set when true; a false value leaves the cleared default from pooling in place.
            if (axisViewModel.IsPrimaryAxis)
            {
                TriggerSetPrimary(axis);
            }

            return axis;
        }

        /// <summary>
        /// Setting the flag is queued on the application dispatcher rather than done during
        /// creation. It therefore runs after the current work, including adding the axis to the
        /// surface.
        /// </summary>
        private static void TriggerSetPrimary(IAxis axis)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => axis.IsPrimaryAxis = true));
        }
        /// <summary>
        /// Disposes and forgets this direction's synchronizer, empties the axis collection and
        /// returns its axes to their pools. It also detaches the Unloaded handler, and can safely
        /// run when nothing is tracked.
        /// </summary>
        private static void ReleaseAxisFromSurface(SciChartSurface sciChartSurface, AxisDirection axisDirection)
        {
            var dictionary = axisDirection == AxisDirection.X
                ? SurfaceToXAxisHelpers
                : SurfaceToYAxisHelpers;

            IDisposable toDispose;
            if (dictionary.TryGetValue(sciChartSurface, out toDispose))
            {
                toDispose.Dispose();
                dictionary.Remove(sciChartSurface);
            }

            var axisCollection = axisDirection == AxisDirection.X
                ? sciChartSurface.XAxes
                : sciChartSurface.YAxes;

            // The axes are copied before Clear so they can still be pooled after the collection is
            // emptied.
            var axesToDispose = axisCollection.ToList();
            axisCollection.Clear();

            PutBackInPoolAxes(axesToDispose);
            sciChartSurface.Unloaded -= SciChartSurfaceOnUnloaded;
        }
        /// <summary>
        /// Resets each axis to defaults so nothing from its previous surface or view model remains,
        /// then returns it to the pool for its type.
        /// </summary>
        private static void PutBackInPoolAxes(IEnumerable<IAxis> axesToDispose)
        {
            var axeList = axesToDispose.ToList();
            foreach (var frameworkElement in axeList.OfType<FrameworkElement>())
            {
                // DataContext, Style, Id, IsPrimaryAxis and VisibleRange are the values
                // CreateAxisForVM and chart use set. Clearing them lets the next user start from
                // defaults.
                frameworkElement.ClearValue(FrameworkElement.DataContextProperty);
                frameworkElement.ClearValue(FrameworkElement.StyleProperty);
                frameworkElement.ClearValue(AxisCore.IdProperty);
                frameworkElement.ClearValue(AxisBase.IsPrimaryAxisProperty);
                frameworkElement.ClearValue(AxisCore.VisibleRangeProperty);

                var axisBase = frameworkElement as AxisBase;
                // An axis left with no tick provider gets a default for its kind via
                // SetCurrentValue, so it can draw ticks when taken from the pool again.
                // Logarithmic is tested first, then TimeSpan, then plain numeric.
                if (axisBase != null && axisBase.TickProvider == null)
                {
                    if (axisBase.IsLogarithmicAxis)
                    {
                        axisBase.SetCurrentValue(AxisBase.TickProviderProperty, new LogarithmicNumericTickProvider());
                    }
                    else if (axisBase is TimeSpanAxis)
                    {
                        axisBase.SetCurrentValue(AxisBase.TickProviderProperty, new TimeSpanTickProvider());
                    }
                    else
                    {
                        axisBase.SetCurrentValue(AxisBase.TickProviderProperty, new NumericTickProvider());
                    }
                }
            }

            // Axes are grouped by type so each pool is resolved once per release. An axis of any
            // type outside the three supported kinds forms an Unknown group and throws
            // ArgumentOutOfRangeException.
            var groupedAxis = axeList.GroupBy(GetRenderableSeriesTypeEnum);
            foreach (var axisGroup in groupedAxis)
            {
                var axisType = axisGroup.Key;
                switch (axisType)
                {
                    case AxisType.Numeric:
                        var axes0 = LanbeLixModule.Resolve<UIElementPool<NumericAxis>>();
                        axisGroup.Cast<NumericAxis>().ForEach(axes0.PutObject);
                        break;
                    case AxisType.Logarithmic:
                        var axes1 = LanbeLixModule.Resolve<UIElementPool<LogarithmicNumericAxis>>();
                        axisGroup.Cast<LogarithmicNumericAxis>().ForEach(axes1.PutObject);
                        break;
                    case AxisType.TimeSpan:
                        var axes2 = LanbeLixModule.Resolve<UIElementPool<TimeSpanAxis>>();
                        axisGroup.Cast<TimeSpanAxis>().ForEach(axes2.PutObject);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// The logarithmic test comes first so an axis matching both it and the NumericAxis test is
        /// grouped as Logarithmic and goes back to the logarithmic pool.
        /// </summary>
        private static AxisType GetRenderableSeriesTypeEnum(IAxis axis)
        {
            if (axis is LogarithmicNumericAxis)
            {
                return AxisType.Logarithmic;
            }

            if (axis is NumericAxis)
            {
                return AxisType.Numeric;
            }

            if (axis is TimeSpanAxis)
            {
                return AxisType.TimeSpan;
            }

            return AxisType.Unknown;
        }

        /// <summary>
        /// Runs once per subscription because it unsubscribes itself before rebuilding the X axes
        /// of the now-loaded surface.
        /// </summary>
        private static void SciChartSurfaceOnLoadedForX(object sender, RoutedEventArgs routedEventArgs)
        {
            var surface = (SciChartSurface)sender;
            surface.Loaded -= SciChartSurfaceOnLoadedForX;
            UpdateAxisOnSurface(surface, AxisDirection.X);
        }

        private static void SciChartSurfaceOnLoadedForY(object sender, RoutedEventArgs routedEventArgs)
        {
            var surface = (SciChartSurface)sender;
            surface.Loaded -= SciChartSurfaceOnLoadedForY;
            UpdateAxisOnSurface(surface, AxisDirection.Y);
        }

        /// <summary>
        /// Each direction with a source set is released and re-armed to rebuild on the next Loaded.
        /// A surface can therefore be unloaded and reloaded without keeping pooled axes in the
        /// meantime.
        /// </summary>
        private static void SciChartSurfaceOnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var surface = (SciChartSurface)sender;
            if (GetXAxisSource(surface) != null)
            {
                ReleaseAxisFromSurface(surface, AxisDirection.X);
                surface.Loaded += SciChartSurfaceOnLoadedForX;
            }
            if (GetYAxisSource(surface) != null)
            {
                ReleaseAxisFromSurface(surface, AxisDirection.Y);
                surface.Loaded += SciChartSurfaceOnLoadedForY;
            }
        }

        /// <summary>
        /// Chooses which source, style, selector, axis collection and synchronizer dictionary a
        /// shared code path uses.
        /// </summary>
        private enum AxisDirection
        {
            X,
            Y
        }
    }
}
