/*
 * Lets an object ask for chart updates to be suspended without holding the chart itself. When the
 * SuspenderRequester raises SuspenderRequested, the handler calls SuspendUpdates on the
 * SuspendableObject and puts the returned IUpdateSuspender into the event args, so the raiser can
 * hold it and dispose it later. Both ends are dependency properties. The handler is attached only
 * once both are non-null, through SetupRequester, which both change callbacks call.
 * _hasInitializedRequester keeps the handler from being added twice and tells the requester
 * callback whether the old requester must be unsubscribed.
 */
using System.Windows;
using System.Windows.Interactivity;
using SciChart.Core.Framework;

namespace AffinityAnalysis.Views.Helpers
{
    public class SciChartSurfaceSuspenderBehavior : Behavior<UIElement>
    {
        #region Fields

        #region SuspenderRequester   
        public static readonly DependencyProperty SuspenderRequesterProperty =
            DependencyProperty.Register("SuspenderRequester", typeof(ISciChartSurfaceSuspenderRequester), typeof(SciChartSurfaceSuspenderBehavior),
                new PropertyMetadata(OnRequesterChanged));
        #endregion

        #region SuspendableObject        
        public static readonly DependencyProperty SuspendableObjectProperty =
            DependencyProperty.Register("SuspendableObject", typeof(ISuspendable), typeof(SciChartSurfaceSuspenderBehavior),
                new PropertyMetadata(OnSuspendableChanged));
        #endregion

        /// <summary>
        /// True only while the handler is attached to the current SuspenderRequester; reset when
        /// that requester is replaced.
        /// </summary>
        private bool _hasInitializedRequester = false;

        #region Constructors

        public SciChartSurfaceSuspenderBehavior()
        {
        }

        #endregion

        #region Properties
        public ISciChartSurfaceSuspenderRequester SuspenderRequester
        {
            get { return (ISciChartSurfaceSuspenderRequester)GetValue(SuspenderRequesterProperty); }
            set { SetValue(SuspenderRequesterProperty, value); }
        }

        public ISuspendable SuspendableObject
        {
            get { return (ISuspendable)GetValue(SuspendableObjectProperty); }
            set { SetValue(SuspendableObjectProperty, value); }
        }
        #endregion
        #endregion

        #region Private Methods

        /// <summary>
        /// Moves the subscription from the old requester to the new one, so only one requester at a
        /// time can suspend this object.
        /// </summary>
        private static void OnRequesterChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            SciChartSurfaceSuspenderBehavior instance = (SciChartSurfaceSuspenderBehavior)dependencyObject;

            ISciChartSurfaceSuspenderRequester oldRequester = (ISciChartSurfaceSuspenderRequester)e.OldValue;

            if (oldRequester != null)
            {
                // If the old requester was set while SuspendableObject was still null, no handler
                // was ever attached, so there is nothing to remove.
                if (instance._hasInitializedRequester)
                {
                    oldRequester.SuspenderRequested -= instance.OldRequesterOnSuspenderRequested;
                    instance._hasInitializedRequester = false;
                }
            }

            // Attaches to the new requester, or does nothing if it is null or SuspendableObject is
            // not set yet.
            instance.SetupRequester();
        }

        /// <summary>
        /// Reads SuspendableObject when the event is raised, so replacing the suspendable needs no
        /// new subscription.
        /// </summary>
        private void OldRequesterOnSuspenderRequested(object sender, SuspenderRequestedEventArgs args)
        {
            args.UpdateSuspender = SuspendableObject.SuspendUpdates();
        }

        private static void OnSuspendableChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            SciChartSurfaceSuspenderBehavior instance = (SciChartSurfaceSuspenderBehavior)dependencyObject;

            instance.SetupRequester();
        }

        private void SetupRequester()
        {
            // Waits until both properties are set, and does not add the handler a second time once
            // it is attached.
            if (_hasInitializedRequester || SuspenderRequester == null || SuspendableObject == null)
            {
                return;
            }

            SuspenderRequester.SuspenderRequested += OldRequesterOnSuspenderRequested;
            _hasInitializedRequester = true;
        }


        #endregion

    }
}
