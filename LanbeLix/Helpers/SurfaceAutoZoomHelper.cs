/*
 * Keeps SciChart axes zoomed to their full data range, optionally with a half-second eased
 * transition, driven by attached properties set on each axis. Setting AnimatedAutoRange on an axis
 * starts, once the axis is loaded, a per-axis PointAnimation and Storyboard, a DataRangeChanged
 * subscription and registration in a list stored on the parent surface. The first axis registered
 * on a surface makes that surface watch its RenderableSeries collection and each series'
 * IsVisibleChanged, and any such change re-animates the X and Y axes of the affected series.
 * Animate computes the target range and either starts the storyboard toward it or assigns
 * VisibleRange directly, and the storyboard's completion calls it again without animation to set
 * the final range. Unloading stops everything and waits for the next Loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using BrinoZo;
using BrinoZo.PropertyWrapper;
using LanbeLix.SciChart;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Core.Extensions;
using SciChart.Data.Model;

namespace LanbeLix.Helpers
{
	///<summary>
	///	Helper class to make SciChartSurfaces auto zooming on their axes.
	///</summary>
	public class SurfaceAutoZoomHelper
	{
		#region Registered properties

		/// <summary>
		/// The property managing the zoom around an <see cref="AxisBase"/> auto range capability.
		/// </summary>
		public static readonly DependencyProperty AutoZoomAxisProperty = DependencyProperty.RegisterAttached(
			"AutoZoomAxis",
			typeof(bool),
			typeof(SurfaceAutoZoomHelper),
			new PropertyMetadata(true));

		/// <summary>
		/// The property managing the zoom around an <see cref="AxisBase"/>.
		/// </summary>
		public static readonly DependencyProperty AnimatedAutoRangeProperty = DependencyProperty.RegisterAttached(
			"AnimatedAutoRange",
			typeof(bool),
			typeof(SurfaceAutoZoomHelper),
			new PropertyMetadata(false, AnimatedAutoRangePropertyChangedCallback));

		/// <summary>
		/// The property determining if the axis is currently animating.
		/// </summary>
		private static readonly DependencyProperty ZoomAnimationInProgressProperty = DependencyProperty.RegisterAttached(
			"ZoomAnimationInProgress",
			typeof(bool),
			typeof(SurfaceAutoZoomHelper),
			new PropertyMetadata(false));

		/// <summary>
		/// The property storing the animation attached to a given axis.
		/// </summary>
		private static readonly DependencyProperty ZoomAnimationProperty = DependencyProperty.RegisterAttached(
			"ZoomAnimation",
			typeof(PointAnimation),
			typeof(SurfaceAutoZoomHelper),
			new PropertyMetadata(null));

		/// <summary>
		/// The property storing the animation Storyboard attached to a given axis.
		/// </summary>
		private static readonly DependencyProperty ZoomStoryboardProperty = DependencyProperty.RegisterAttached(
			"ZoomStoryboard",
			typeof(Storyboard),
			typeof(SurfaceAutoZoomHelper),
			new PropertyMetadata(null));

		/// <summary>
		/// The property storing the surface attached to a given axis.
		/// </summary>
		public static readonly DependencyProperty AttachedSurfaceProperty = DependencyProperty.RegisterAttached(
			"AttachedSurface",
			typeof(SciChartSurface),
			typeof(SurfaceAutoZoomHelper),
			new PropertyMetadata((object)null));

		/// <summary>
		/// The property storing the surface axes attached to a given axis.
		/// </summary>
		private static readonly DependencyProperty AxesToAnimateOnSurfaceProperty =
			DependencyProperty.RegisterAttached(
				"AxesToAnimateOnSurface",
				typeof(List<AxisBase>),
				typeof(SurfaceAutoZoomHelper),
				new PropertyMetadata(null));

		/// <summary>
		/// The property storing the monitor of the surface's <see cref="IRenderableSeries"/>.
		/// </summary>
		private static readonly DependencyProperty RenderableSeriesMonitorProperty = DependencyProperty.RegisterAttached(
			"RenderableSeriesMonitor",
			typeof(IDisposable),
			typeof(SurfaceAutoZoomHelper),
			new PropertyMetadata(null));

		/// <summary>
		/// The property storing the wrapper of the surface's <see cref="IRenderableSeries"/>.
		/// </summary>
		private static readonly DependencyProperty RenderableSeriesPropertyProperty = DependencyProperty.RegisterAttached(
			"RenderableSeriesProperty",
			typeof(PropertyWithChangingChangedEvent<ObservableCollection<IRenderableSeries>>),
			typeof(SurfaceAutoZoomHelper),
			new PropertyMetadata(null));

		/// <summary>
		/// This property clears the local value of the VisibleRange property, used to prevent leakage of VisibleRange from a detached axis.
		/// </summary>
		public static readonly DependencyProperty VisibleRangeLocalValueClearerProperty = DependencyProperty.RegisterAttached(
			"VisibleRangeLocalValueClearer",
			typeof(bool),
			typeof(SurfaceAutoZoomHelper),
			new PropertyMetadata(false, PropertyChangedCallback));

		#endregion Registered properties

		#region DependencyProperty Accesseurs

		public static void SetAutoZoomAxis(DependencyObject element, bool value)
		{
			element.SetValue(AutoZoomAxisProperty, value);
		}

		public static bool GetAutoZoomAxis(DependencyObject element)
		{
			return (bool)element.GetValue(AutoZoomAxisProperty);
		}

		/// <summary>
		/// Turning this on for a loaded axis starts auto-ranging at once; for an unloaded axis the
		/// start waits for its Loaded event. Turning it off stops and unregisters the axis. The
		/// callback fires only on a change, so setting the same value twice does nothing.
		/// </summary>
		public static void SetAnimatedAutoRange(DependencyObject element, bool value)
		{
			element.SetValue(AnimatedAutoRangeProperty, value);
		}

		public static bool GetAnimatedAutoRange(DependencyObject element)
		{
			return (bool)element.GetValue(AnimatedAutoRangeProperty);
		}

		/// <summary>
		/// Set to true by Animate right after Storyboard.Begin, and cleared by Animate's direct
		/// branch and by StopAnimation; it decides whether a storyboard must be stopped or removed
		/// before the next step.
		/// </summary>
		public static void SetZoomAnimationInProgress(DependencyObject element, bool value)
		{
			element.SetValue(ZoomAnimationInProgressProperty, value);
		}

		public static bool GetZoomAnimationInProgress(DependencyObject element)
		{
			return (bool)element.GetValue(ZoomAnimationInProgressProperty);
		}

		private static void SetZoomAnimation(DependencyObject element, PointAnimation value)
		{
			element.SetValue(ZoomAnimationProperty, value);
		}

		private static PointAnimation GetZoomAnimation(DependencyObject element)
		{
			return (PointAnimation)element.GetValue(ZoomAnimationProperty);
		}

		private static void SetZoomStoryboard(DependencyObject element, Storyboard value)
		{
			element.SetValue(ZoomStoryboardProperty, value);
		}

		private static Storyboard GetZoomStoryboard(DependencyObject element)
		{
			return (Storyboard)element.GetValue(ZoomStoryboardProperty);
		}

		/// <summary>
		/// Recorded on each axis when it registers with a surface, so unregistering uses the
		/// surface the axis registered with rather than its current ParentSurface.
		/// </summary>
		public static void SetAttachedSurface(DependencyObject element, SciChartSurface value)
		{
			element.SetValue(AttachedSurfaceProperty, value);
		}

		public static SciChartSurface GetAttachedSurface(DependencyObject element)
		{
			return (SciChartSurface)element.GetValue(AttachedSurfaceProperty);
		}
		
		/// <summary>
		/// Stored on the surface: the axes currently auto-ranging on it. Series monitoring starts
		/// when it goes from empty to one entry and stops when it becomes empty again.
		/// </summary>
		private static void SetAxesToAnimateOnSurface(DependencyObject element, List<AxisBase> value)
		{
			element.SetValue(AxesToAnimateOnSurfaceProperty, value);
		}

		private static List<AxisBase> GetAxesToAnimateOnSurface(DependencyObject element)
		{
			return (List<AxisBase>)element.GetValue(AxesToAnimateOnSurfaceProperty);
		}

		/// <summary>
		/// Stored on the surface; holds the collection-change helper for the current
		/// RenderableSeries collection so it can be disposed when that collection is replaced or
		/// monitoring ends.
		/// </summary>
		private static void SetRenderableSeriesMonitor(DependencyObject element, IDisposable value)
		{
			element.SetValue(RenderableSeriesMonitorProperty, value);
		}

		private static IDisposable GetRenderableSeriesMonitor(DependencyObject element)
		{
			return (IDisposable)element.GetValue(RenderableSeriesMonitorProperty);
		}

		/// <summary>
		/// Stored on the surface while at least one axis is registered; its ValueChanging and
		/// ValueChanged events report the RenderableSeries collection being swapped.
		/// </summary>
		private static void SetRenderableSeriesProperty(
			DependencyObject element,
			PropertyWithChangingChangedEvent<ObservableCollection<IRenderableSeries>> value)
		{
			element.SetValue(RenderableSeriesPropertyProperty, value);
		}

		public static void SetVisibleRangeLocalValueClearer(DependencyObject element, bool value)
		{
			element.SetValue(VisibleRangeLocalValueClearerProperty, value);
		}

		public static bool GetVisibleRangeLocalValueClearer(DependencyObject element)
		{
			return (bool)element.GetValue(VisibleRangeLocalValueClearerProperty);
		}

		#endregion DependencyProperty Accesseurs

		#region Implementation

		/// <summary>
		/// Only a change to true acts, and the cast means this property must be set on a
		/// NumericAxis, otherwise an InvalidCastException is thrown. Going back to false leaves
		/// VisibleRange as it is.
		/// </summary>
		private static void PropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
		{
			if (!(bool)dependencyPropertyChangedEventArgs.NewValue)
				return;
			// Clear the local value of the VisibleRangeProperty to prevent an axis leaking this property from another surface's context
			((NumericAxis)dependencyObject).ClearValue(AxisCore.VisibleRangeProperty);
		}

		private static PropertyWithChangingChangedEvent<ObservableCollection<IRenderableSeries>> GetRenderableSeriesProperty(DependencyObject element)
		{
			return (PropertyWithChangingChangedEvent<ObservableCollection<IRenderableSeries>>)element.GetValue(RenderableSeriesPropertyProperty);
		}

		private static void AnimatedAutoRangePropertyChangedCallback(
			DependencyObject dependencyObject,
			DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
		{
			var axis = (AxisBase)dependencyObject;

			// If the axis isn't loaded, register for its Loaded event
			if (!axis.IsLoaded)
			{
				// Removing before adding keeps a single Loaded subscription when the value toggles
				// several times before load; OnAxisLoaded reads the final value then, so
				// intermediate toggles have no effect.
				axis.Loaded -= OnAxisLoaded;
				axis.Loaded += OnAxisLoaded;
				return;
			}

			// If the axis is loaded, do the registering right away
			if ((bool)dependencyPropertyChangedEventArgs.NewValue)
				StartAnimation(axis);
			else
				StopAnimation(axis);
		}

		/// <summary>
		/// Runs once per load: it unsubscribes itself and applies whatever AnimatedAutoRange holds
		/// at that moment.
		/// </summary>
		private static void OnAxisLoaded(object sender, RoutedEventArgs routedEventArgs)
		{
			var axis = (AxisBase)sender;

			// Unregister from Loaded event
			axis.Loaded -= OnAxisLoaded;

			// Launch or stop animation
			if (GetAnimatedAutoRange(axis))
				StartAnimation(axis);
			else
				StopAnimation(axis);
		}

		/// <summary>
		/// StopAnimation removes this handler and the surface registration; subscribing to Loaded
		/// again lets OnAxisLoaded restart auto-ranging if the axis returns with the property still
		/// true.
		/// </summary>
		private static void OnAxisUnloaded(object sender, RoutedEventArgs routedEventArgs)
		{
			var axis = (AxisBase)sender;

			// Stop animating the axis
			StopAnimation(axis);

			// Register to Loaded event
			axis.Loaded += OnAxisLoaded;
		}

		private static void StartAnimation(AxisBase axis)
		{
			// Each start builds new animation objects. FillBehavior.Stop on both the animation and
			// the storyboard releases the animated value at the end, which is why Completed sets
			// the final range directly.
			var xAnimation = new PointAnimation
			{
				Duration = TimeSpan.FromSeconds(0.5),
				EasingFunction = new CubicEase
				{
					EasingMode = EasingMode.EaseInOut
				},
				FillBehavior = FillBehavior.Stop
			};

			SetZoomAnimation(axis, xAnimation);

			// The animation drives the axis's VisibleRangePoint property by name; Animate sets
			// From and To before each Begin.
			Storyboard.SetTarget(xAnimation, axis);
			Storyboard.SetTargetProperty(xAnimation, new PropertyPath("VisibleRangePoint"));

			var storyboard = new Storyboard
			{
				FillBehavior = FillBehavior.Stop
			};
			storyboard.Children.Add(xAnimation);
			// On completion, Animate without animation clears the in-progress flag and assigns the
			// absolute maximum range computed at that moment, so data that changed during the half
			// second is still covered.
			storyboard.Completed += (sender, args) => Animate(axis, false);

			SetZoomStoryboard(axis, storyboard);

			// Any later change of the axis data range runs Animate again toward the new range.
			axis.DataRangeChanged += AxisOnDataRangeChanged;

			// Registration comes before the first Animate, and ParentSurface must already be set,
			// since MonitorAxisOnSurface takes the surface from it.
			MonitorAxisOnSurface(axis, true);
			Animate(axis);

			axis.Unloaded += OnAxisUnloaded;
		}

		/// <summary>
		/// Undoes StartAnimation: unsubscribes, unregisters from the surface, removes a running
		/// storyboard so its animated value no longer applies, and drops the per-axis animation
		/// objects.
		/// </summary>
		private static void StopAnimation(AxisBase axis)
		{
			axis.DataRangeChanged -= AxisOnDataRangeChanged;

			MonitorAxisOnSurface(axis, false);

			if (GetZoomAnimationInProgress(axis))
				GetZoomStoryboard(axis).Remove();

			SetZoomAnimationInProgress(axis, false);
			SetZoomAnimation(axis, null);
			SetZoomStoryboard(axis, null);

			axis.Unloaded -= OnAxisUnloaded;
		}

		/// <summary>
		/// With monitor true, adds the axis to its parent surface's list, and the first axis on a
		/// surface (list empty) sets up watching of the RenderableSeries property and of each
		/// series. With false, removes the axis from the surface it was recorded on; an axis not in
		/// the list changes nothing, and removing the last one tears that watching down.
		/// </summary>
		private static void MonitorAxisOnSurface(AxisBase axis, bool monitor)
		{
			if (monitor)
			{
				var surface = (SciChartSurface)axis.ParentSurface;

				var axes = GetAxesToAnimateOnSurface(surface);

				if (axes == null)
				{
					// Created on first use and kept on the surface afterward, even when emptied.
					axes = new List<AxisBase>(2);
					SetAxesToAnimateOnSurface(surface, axes);
				}

				if (axes.Count == 0)
				{
					// Listen for changes on RenderableSeries
					var renderableSeriesProperty = new PropertyWithChangingChangedEvent<ObservableCollection<IRenderableSeries>>(
						new ReadOnlyDependencyPropertyWrapper<ObservableCollection<IRenderableSeries>>(surface, SciChartSurface.RenderableSeriesProperty));

					renderableSeriesProperty.ValueChanging += CachedRenderableSeriesPropertyOnValueChanging;
					renderableSeriesProperty.ValueChanged += CachedRenderableSeriesPropertyOnValueChanged;

					SetRenderableSeriesProperty(surface, renderableSeriesProperty);

					MonitorRenderableSeriesVisibilityOnSurface(surface);
				}

				axis.SetValue(AttachedSurfaceProperty, surface);
				axes.Add(axis);
			}
			else
			{
				var surface = (SciChartSurface)axis.GetValue(AttachedSurfaceProperty);

				if (surface != null)
				{
					var axes = GetAxesToAnimateOnSurface(surface);

					if (!axes.Remove(axis))
						return;

					if (axes.Count == 0)
					{
						// Stop listening for changes on RenderableSeries property
						var renderableSeriesProperty = GetRenderableSeriesProperty(surface);

						renderableSeriesProperty.ValueChanging -= CachedRenderableSeriesPropertyOnValueChanging;
						renderableSeriesProperty.ValueChanged -= CachedRenderableSeriesPropertyOnValueChanged;

						SetRenderableSeriesProperty(surface, null);

						// Passes the collection still held by the wrapper, so its series lose
						// their IsVisibleChanged handlers before the monitor is disposed.
						StopMonitoringRenderableSeriesVisibilityOnSurface(surface, renderableSeriesProperty.Value);
					}
				}
			}
		}

		/// <summary>
		/// Runs before the surface's RenderableSeries collection is replaced: unhooks the outgoing
		/// collection's series and disposes its monitor, after which the Changed handler hooks the
		/// new collection. The cast expects the wrapper to raise its events with the surface as
		/// sender.
		/// </summary>
		private static void CachedRenderableSeriesPropertyOnValueChanging(
			object sender,
			ValueChangingEventArgs<ObservableCollection<IRenderableSeries>> eventArgs)
		{
			var surface = (SciChartSurface)sender;

			var previousRenderableSeries = eventArgs.ValueBeforeChange;
			StopMonitoringRenderableSeriesVisibilityOnSurface(surface, previousRenderableSeries);
		}

		private static void CachedRenderableSeriesPropertyOnValueChanged(object sender, EventArgs e)
		{
			var surface = (SciChartSurface)sender;
			MonitorRenderableSeriesVisibilityOnSurface(surface);
		}

		/// <summary>
		/// Builds a helper on the current collection with OnNewRenderableSeries and
		/// OnRemovedRenderableSeries as its callbacks, and stores it so it can be disposed later.
		/// </summary>
		private static void MonitorRenderableSeriesVisibilityOnSurface(SciChartSurface surface)
		{
			var renderableSeriesMonitor = new NotifyCollectionChangedHelperWithOwner<ObservableCollection<IRenderableSeries>, IRenderableSeries>(
				surface.RenderableSeries, surface.RenderableSeries, OnNewRenderableSeries, OnRemovedRenderableSeries);

			// Series already in the collection are handed over here explicitly, hooking their
			// visibility events and animating their axes once.
			OnNewRenderableSeries(surface.RenderableSeries, surface.RenderableSeries);

			SetRenderableSeriesMonitor(surface, renderableSeriesMonitor);
		}

		/// <summary>
		/// Must follow MonitorRenderableSeriesVisibilityOnSurface for the same surface, because the
		/// stored monitor is disposed without a null check. An empty remaining collection makes
		/// OnRemovedRenderableSeries unhook the given series without animating any axis.
		/// </summary>
		private static void StopMonitoringRenderableSeriesVisibilityOnSurface(
			SciChartSurface surface,
			IEnumerable<IRenderableSeries> previousRenderableSeries)
		{
			// Stop listening for visibility changes
			OnRemovedRenderableSeries(new ObservableCollection<IRenderableSeries>(), previousRenderableSeries);

			GetRenderableSeriesMonitor(surface).Dispose();

			SetRenderableSeriesMonitor(surface, null);
		}

		private static void OnNewRenderableSeries(
			ObservableCollection<IRenderableSeries> owner,
			IEnumerable<IRenderableSeries> newRenderableSeries)
		{
			// Non-list sequences are copied to a list once, so subscribing and updating go over
			// the same items.
			var newRenderableSeriesBeingViewed = newRenderableSeries as IList<IRenderableSeries> ?? newRenderableSeries.ToList();

			newRenderableSeriesBeingViewed.ForEach(renderableSeries => renderableSeries.IsVisibleChanged += NewRenderableSeriesOnIsVisibleChanged);

			UpdateAnimationOnRenderableSeriesAxes(newRenderableSeriesBeingViewed);
		}

		private static void OnRemovedRenderableSeries(
			ObservableCollection<IRenderableSeries> remainingRenderableSeries,
			IEnumerable<IRenderableSeries> removedRenderableSeries)
		{
			var removedRenderableSeriesBeingViewed = removedRenderableSeries as IList<IRenderableSeries> ?? removedRenderableSeries.ToList();

			removedRenderableSeriesBeingViewed.ForEach(renderableSeries => renderableSeries.IsVisibleChanged -= NewRenderableSeriesOnIsVisibleChanged);

			// Axes are re-animated for the series that remain, since their data ranges may change
			// once series leave; the removed series' own axes are not touched here.
			UpdateAnimationOnRenderableSeriesAxes(remainingRenderableSeries);
		}

		/// <summary>
		/// A series turning visible or hidden changes what its axes must cover, so only its own two
		/// axes are re-evaluated.
		/// </summary>
		private static void NewRenderableSeriesOnIsVisibleChanged(object sender, EventArgs eventArgs)
		{
			var renderableSeries = (IRenderableSeries)sender;

			UpdateAnimationOnRenderableSeriesAxes(new[] { renderableSeries });
		}

		/// <summary>
		/// Example: series A on axes X1/Y1 and series B on X1/Y2 give X1, Y1, X1, Y2; Distinct
		/// leaves X1, Y1, Y2, and OfType skips null or non-AxisBase axes, so at most three Animate
		/// calls follow, only for axes with AnimatedAutoRange set.
		/// </summary>
		private static void UpdateAnimationOnRenderableSeriesAxes(IEnumerable<IRenderableSeries> renderableSeries)
		{
			// Animate each distinct axis of the series that has animated auto range enabled
			renderableSeries.SelectMany(renderableSerie => new[] { renderableSerie.XAxis, renderableSerie.YAxis })
				.Distinct()
				.OfType<AxisBase>()
				.Where(axis => axis != null && GetAnimatedAutoRange(axis))
				.ForEach(axis => Animate(axis));
		}

		/// <summary>
		/// Subscribed by StartAnimation and removed by StopAnimation, so it runs only for axes
		/// currently auto-ranging.
		/// </summary>
		private static void AxisOnDataRangeChanged(object sender, EventArgs eventArgs)
		{
			var axis = (AxisBase)sender;
			Animate(axis);
		}

		/// <summary>
		/// Moves the axis to the absolute maximum range from AxisBaseHelper. With withAnimation
		/// true and a different current range it restarts the storyboard; otherwise, including the
		/// storyboard's own completion, it removes any running storyboard and assigns VisibleRange
		/// directly. An axis without a data range is left unchanged.
		/// </summary>
		private static void Animate(AxisBase axis, bool withAnimation = true)
		{
			if (axis.DataRange == null)
				return;

			var visibleRange = axis.VisibleRange;
			var dataRange = AxisBaseHelper.GetAbsoluteMaximumRange(axis);

			// Compute the point corresponding to the current visible range
			var closestPoint = AxisBaseHelper.TransformRangeToPoint(axis, visibleRange);

			// Set private point field storing last use range to prevent axis jumps when animation is triggered
			SetPrivateAxisBaseFromPointVariable(axis, closestPoint);

			// Equal ranges take the direct branch, so an axis already showing the target range
			// starts no storyboard.
			if (withAnimation
				&& !visibleRange.Equals(dataRange))
			{
				// Calculate animation parameters: beginning of animation is the current visible range, end of animation is dataRange
				var pt = AxisBaseHelper.TransformRangeToPoint(axis, dataRange);

				// Restart animation (if in progress)
				if (GetZoomAnimationInProgress(axis))
					GetZoomStoryboard(axis).Stop();

				var animation = GetZoomAnimation(axis);
				// The animated point is an offset from the point just stored in the private field,
				// so From is zero and To is the difference; for example, a current point of (10,
				// 50) and a target point of (0, 100) give To = (-10, 50).
				animation.From = new Point(0, 0);
				animation.To = new Point(pt.X - closestPoint.X, pt.Y - closestPoint.Y);

				GetZoomStoryboard(axis).Begin();

				SetZoomAnimationInProgress(axis, true);
			}
			else
			{
				// Removing the storyboard releases its hold on VisibleRangePoint before the direct
				// assignment below.
				if (GetZoomAnimationInProgress(axis))
				{
					GetZoomStoryboard(axis).Remove();

					SetZoomAnimationInProgress(axis, false);
				}

				// TimeSpan axes get the range rebuilt as a TimeSpanRange from Min and Max
				// converted with ToTimeSpan and keep the private point set above; other axes take
				// the range as returned and have the private point reset to (0, 0).
				if (axis is TimeSpanAxisBase)
				{
					dataRange = new TimeSpanRange(dataRange.Min.ToTimeSpan(), dataRange.Max.ToTimeSpan());
				}
				else
				{
					// reset last used range to prevent axis jumps when animation is triggered
					SetPrivateAxisBaseFromPointVariable(axis, new Point(0, 0));
				}

				axis.VisibleRange = dataRange;
			}
		}

		/// <summary>
		/// Writes the single non-public instance Point field declared on AxisCore through
		/// reflection; Single throws InvalidOperationException if AxisCore has none or several such
		/// fields. The field lookup is repeated on each call.
		/// </summary>
		private static void SetPrivateAxisBaseFromPointVariable(AxisBase axis, Point fromPoint)
		{
			typeof(AxisCore).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).
				Single(f => f.FieldType == typeof(Point)).SetValue(axis, fromPoint);
		}

		#endregion Implementation
	}
}
