/*
 * Binds a SciChartSurface's RenderableSeries to a collection of series view models through two
 * attached properties, and recycles the created series through pools resolved from LanbeLixModule.
 * A change to either property runs UpdateRenderableSeriesOnSurface, which first releases what the
 * surface held and then, once the surface is loaded, builds series from the view models: a live
 * synchronized collection when the source raises change notifications, otherwise a one-time
 * snapshot. A static dictionary shared by all surfaces keeps each surface's disposable helpers
 * until ReleaseRenderableSeriesFromSurface disposes them, on the next update or on Unloaded, and
 * Unloaded re-arms Loaded so a reload rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrinoZo;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.PointMarkers;
using SciChart.Charting.Visuals.RenderableSeries;

namespace LanbeLix.SciChart
{
    public class SurfaceRenderableSeriesProvider
    {
        /// <summary>
        /// BasicRenderableSeriesViewModel reports this for both axis IDs, and
        /// CreateRenderSeriesForVM copies them onto the series, so those series look for axes with
        /// this ID.
        /// </summary>
        public const string DefaultAxisID = "DefaultAxisId";

        public static readonly DependencyProperty DataSeriesViewModelsSourceProperty = DependencyProperty.RegisterAttached("DataSeriesViewModelsSource", typeof(IEnumerable<INTRenderableSeriesViewModel>), typeof(SurfaceRenderableSeriesProvider), new PropertyMetadata(null, OnDataSeriesDependencyPropertyChanged));

        /// <summary>
        /// The setter accepts any DependencyObject, but the change callback casts to
        /// SciChartSurface, so on other elements the value is stored and nothing is rebuilt. The
        /// selector is read only while series are created, so a change rebuilds every series to
        /// restyle them.
        /// </summary>
        public static readonly DependencyProperty RenderableSeriesStyleSelectorProperty = DependencyProperty.RegisterAttached("RenderableSeriesStyleSelector", typeof(StyleSelector), typeof(SurfaceRenderableSeriesProvider), new PropertyMetadata(null, PropertyChangedCallback));

        /// <summary>
        /// An entry exists only between a live build and the next
        /// ReleaseRenderableSeriesFromSurface, and it keeps a reference to the surface until then.
        /// </summary>
        private static readonly Dictionary<SciChartSurface, IEnumerable<IDisposable>> SurfaceToRenderSeriesHelpers = new Dictionary<SciChartSurface, IEnumerable<IDisposable>>(); 

        public static void SetDataSeriesViewModelsSource(SciChartSurface surface, IEnumerable<INTRenderableSeriesViewModel> value)
        {
            surface.SetValue(DataSeriesViewModelsSourceProperty, value);
        }

        public static IEnumerable<INTRenderableSeriesViewModel> GetDataSeriesViewModelsSource(SciChartSurface surface)
        {
            return (IEnumerable<INTRenderableSeriesViewModel>)surface.GetValue(DataSeriesViewModelsSourceProperty);
        }

        public static void SetRenderableSeriesStyleSelector(DependencyObject element, StyleSelector value)
        {
            element.SetValue(RenderableSeriesStyleSelectorProperty, value);
        }

        public static StyleSelector GetRenderableSeriesStyleSelector(DependencyObject element)
        {
            return (StyleSelector)element.GetValue(RenderableSeriesStyleSelectorProperty);
        }

        private static void PropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            UpdateRenderableSeriesOnSurface(dependencyObject as SciChartSurface);
        }

        private static void OnDataSeriesDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpdateRenderableSeriesOnSurface(d as SciChartSurface);
        }

        private static void UpdateRenderableSeriesOnSurface(SciChartSurface sciChartSurface)
        {
            // Either callback passes null here when the target is not a SciChartSurface.
            if (sciChartSurface == null)
            {
                return;
            }

            // SuspendUpdates defers redrawing until the block ends, so the detach and the rebuild
            // render once.
            using (sciChartSurface.SuspendUpdates())
            {
                // Detach current render series
                ReleaseRenderableSeriesFromSurface(sciChartSurface);
                var currentDataSeriesSource = GetDataSeriesViewModelsSource(sciChartSurface);
                if (currentDataSeriesSource != null)
                {
                    // Building waits for the surface to load; SciChartSurfaceOnLoaded unsubscribes
                    // itself and calls back into this method.
                    if (!sciChartSurface.IsLoaded)
                    {
                        sciChartSurface.Loaded += SciChartSurfaceOnLoaded;
                    }
                    else
                    {
                        var notifyDataSeriesCollectionSource = currentDataSeriesSource as INotifyCollectionChanged;

                        if (notifyDataSeriesCollectionSource != null)
                        {
                                                        // Custom Made NoResetObservableCollection in order not to deleted 
                                                        sciChartSurface.RenderableSeries = new NoResetObservableCollection<IRenderableSeries>();

                                                        // Series removed from the new collection are handed
                                                        // to OnRenderSeriesRemoved, which returns them to
                                                        // their pools.
                                                        var notifyCollectionChangedHelper = NotifyCollectionChangedHelper<BaseRenderableSeries>.Create(sciChartSurface.RenderableSeries, null, 
                                                            OnRenderSeriesRemoved);

                                                        // Gets the source both as the sequence and as its
                                                        // change notifier, the surface's collection as
                                                        // target, and CreateRenderSeriesForVM as the factory
                                                        // from view model to series.
                                                        var collectionSynchronizer = new CollectionSynchronizer<INTRenderableSeriesViewModel, IRenderableSeries>(
                                                            currentDataSeriesSource,
                                                            notifyDataSeriesCollectionSource,
                                                            sciChartSurface.RenderableSeries,
                                                            model => CreateRenderSeriesForVM(sciChartSurface, model));

                                                        // Stored so the next release can dispose both; the
                                                        // release at the top of this method has already
                                                        // removed any older entry.
                                                        SurfaceToRenderSeriesHelpers[sciChartSurface] =
                                                            new IDisposable[]
                                                            {
                                                                collectionSynchronizer,
                                                                notifyCollectionChangedHelper
                                                            };
                        }
                        else
                        {
                            // Select is lazy; the ObservableCollection constructor enumerates it
                            // once, making one series per view model. Later source changes are not
                            // followed, and because this is not a NoResetObservableCollection,
                            // release does not return these series to a pool.
                            var items = currentDataSeriesSource.Select(model => CreateRenderSeriesForVM(sciChartSurface, model));
                            sciChartSurface.RenderableSeries = new ObservableCollection<IRenderableSeries>(items);
                        }
                        // The release at the top of this method removed any earlier Unloaded
                        // subscription, so the surface holds at most one from here.
                        sciChartSurface.Unloaded += SciChartSurfaceOnUnloaded;
                    }
                }
            }
        }

        private static void SciChartSurfaceOnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var sciChartSurface = (SciChartSurface) sender;
            // One-shot: without unsubscribing, the re-subscription made on Unloaded would stack
            // another handler on every unload and load cycle.
            sciChartSurface.Loaded -= SciChartSurfaceOnLoaded;
            UpdateRenderableSeriesOnSurface(sciChartSurface);
        }

        private static void SciChartSurfaceOnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var chartSurface = (SciChartSurface)sender;
            // The view model source stays set on the surface, so nothing is lost for the rebuild.
            ReleaseRenderableSeriesFromSurface(chartSurface);

            // Re-arms the build so the series are recreated from the still-bound source when the
            // surface loads again.
            chartSurface.Loaded += SciChartSurfaceOnLoaded;
        }

        private static BaseRenderableSeries CreateRenderSeriesForVM(SciChartSurface surface, INTRenderableSeriesViewModel renderableSeriesViewModel)
        {
            BaseRenderableSeries renderableSeries;
            // Example: a FastLine view model takes a FastLineRenderableSeries out of its pool,
            // while Band always gets a new series because Band is never pooled; Unknown or any
            // other value throws.
            switch (renderableSeriesViewModel.RenderableSeriesType)
            {
                case RenderableSeriesType.FastLine:
                    renderableSeries = LanbeLixModule.Resolve<UIElementPool<FastLineRenderableSeries>>().GetObject();
                    break;
                case RenderableSeriesType.XyScatter:
                    renderableSeries = LanbeLixModule.Resolve<UIElementPool<XyScatterRenderableSeries>>().GetObject();
                    break;
                case RenderableSeriesType.FastErrorsBars:
                    renderableSeries = LanbeLixModule.Resolve<UIElementPool<FastErrorBarsRenderableSeries>>().GetObject();
                    break;
                case RenderableSeriesType.Band:
                    renderableSeries = new FastBandRenderableSeries();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            renderableSeries.DataSeries = renderableSeriesViewModel.DataSeries;
            renderableSeries.XAxisId = renderableSeriesViewModel.XAxisID;
            renderableSeries.YAxisId = renderableSeriesViewModel.YAxisID;
            // The selector gets the view model as item and the new series as container, and its
            // result is assigned even when null.
            var renderableSeriesStyleSelector = GetRenderableSeriesStyleSelector(surface);
            if (renderableSeriesStyleSelector != null)
            {
                var style = renderableSeriesStyleSelector.SelectStyle(renderableSeriesViewModel, renderableSeries);
                renderableSeries.Style = style;


            }
            // With the view model as DataContext, bindings in the selected style resolve against
            // it; PutBackInPoolRenderableSeries clears it again.
            renderableSeries.DataContext = renderableSeriesViewModel;
            return renderableSeries;
        }

        private static void OnRenderSeriesRemoved(IEnumerable<BaseRenderableSeries> renderableSeries)
        {
            PutBackInPoolRenderableSeries(renderableSeries);
        }

        public static void ReleaseRenderableSeriesFromSurface(SciChartSurface sciChartSurface)
        {
            IEnumerable<IDisposable> disposableHelper;
            if (SurfaceToRenderSeriesHelpers.TryGetValue(sciChartSurface, out disposableHelper))
            {
                // Helpers are disposed and their entry removed before the collection is swapped,
                // so a repeat call finds nothing to dispose.
                disposableHelper.ForEach(x => x.Dispose());
                SurfaceToRenderSeriesHelpers.Remove(sciChartSurface);
            }

            // Only live builds are pooled; snapshot series stay where they are. The list is copied
            // before the collection is replaced, and the empty plain collection makes a later
            // release skip this block.
            if (sciChartSurface.RenderableSeries is NoResetObservableCollection<IRenderableSeries>)
            {
                var renderableSeries = sciChartSurface.RenderableSeries.OfType<BaseRenderableSeries>().ToList();
                sciChartSurface.RenderableSeries = new ObservableCollection<IRenderableSeries>();
                PutBackInPoolRenderableSeries(renderableSeries);
            }
            
            // Removing a handler that was never added does nothing, so this runs for every
            // surface.
            sciChartSurface.Unloaded -= SciChartSurfaceOnUnloaded;
        }

        private static void PutBackInPoolRenderableSeries(IEnumerable<BaseRenderableSeries> renderableSeriesToDispose)
        {
            // Materialized once because the sequence is walked twice, by the reset loop and by the
            // grouping.
            var renderableSeries = renderableSeriesToDispose.ToList();
            foreach (var baseRenderableSeries in renderableSeries)
            {
                // The reset strips everything the series took from its last view model, so a
                // pooled object carries no data, style, axes, render data or binding context into
                // its next use.
                var pointMarker = baseRenderableSeries.PointMarker as BasePointMarker;
                if (pointMarker != null)
                {
                    pointMarker.DataContext = null;
                }
                baseRenderableSeries.ClearValue(FrameworkElement.DataContextProperty);
                baseRenderableSeries.ClearValue(FrameworkElement.StyleProperty);

                baseRenderableSeries.ClearValue(BaseRenderableSeries.DataSeriesProperty);
                baseRenderableSeries.ClearValue(BaseRenderableSeries.XAxisIdProperty);
                baseRenderableSeries.ClearValue(BaseRenderableSeries.YAxisIdProperty);
                baseRenderableSeries.XAxis = null;
                baseRenderableSeries.YAxis = null;

                baseRenderableSeries.CurrentRenderPassData = null;
                
            }

            // Grouping lets each pool be resolved once per type instead of once per series.
            var renderableSeriesGroup = from irs in renderableSeries group irs by GetRenderableSeriesTypeEnum(irs) into typeGroup select typeGroup;
            foreach (var grouping in renderableSeriesGroup)
            {
                var renderableSeriesType = grouping.Key;
                switch (renderableSeriesType)
                {
                    case RenderableSeriesType.FastLine:
                        var fastLineRenderableSeries = LanbeLixModule.Resolve<UIElementPool<FastLineRenderableSeries>>();
                        grouping.Cast<FastLineRenderableSeries>().ForEach(fastLineRenderableSeries.PutObject);
                        break;
                    case RenderableSeriesType.XyScatter:
                        var xyScatterRenderableSeries = LanbeLixModule.Resolve<UIElementPool<XyScatterRenderableSeries>>();
                        grouping.Cast<XyScatterRenderableSeries>().ForEach(xyScatterRenderableSeries.PutObject);
                        break;
                    case RenderableSeriesType.FastErrorsBars:
                        var fastErrorBarsRenderableSeries = LanbeLixModule.Resolve<UIElementPool<FastErrorBarsRenderableSeries>>();
                        grouping.Cast<FastErrorBarsRenderableSeries>().ForEach(fastErrorBarsRenderableSeries.PutObject);
                        break;
                    // Band series are created with new and never pooled, so they are simply
                    // dropped here.
                    case RenderableSeriesType.Band:
                        break;
                    // Unknown lands here, so a series of any other class in the collection throws,
                    // after the loop above has already reset it.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Maps the concrete class back to the enum used at creation; any other class yields
        /// Unknown, which makes PutBackInPoolRenderableSeries throw.
        /// </summary>
        private static RenderableSeriesType GetRenderableSeriesTypeEnum(BaseRenderableSeries renderableSeries)
        {
            if (renderableSeries is FastLineRenderableSeries)
            {
                return RenderableSeriesType.FastLine;
            }

            if (renderableSeries is XyScatterRenderableSeries)
            {
                return RenderableSeriesType.XyScatter;
            }

            if (renderableSeries is FastErrorBarsRenderableSeries)
            {
                return RenderableSeriesType.FastErrorsBars;
            }

            if (renderableSeries is FastBandRenderableSeries)
            {
                return RenderableSeriesType.Band;
            }

            return RenderableSeriesType.Unknown;
        }
    }
}
