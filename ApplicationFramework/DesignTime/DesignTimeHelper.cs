/*
 * Ties a design-time view model's lifetime to the WPF element it is attached to, so the designer
 * can finish or dispose it. Setting the attached property does something only in design mode: it
 * first clears the previous value, then watches the element. Before the element loads, a one-shot
 * Loaded handler defers the watching; once it has loaded, an Unloaded handler is hooked while a
 * value is present. On unload, the current value is cleared through ClearDesignTimeViewModel,
 * which prefers FinishAsync over Dispose and uses the view model's own flags so the designer runs
 * each at most once.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ApplicationFramework.Models;
using LanbeLix;

namespace ApplicationFramework.DesignTime
{
    public class DesignTimeHelper
    {
        /// <summary>
        /// The attached property accepts any object. Only values implementing
        /// IFinishableDesignTimeViewModel or IDisposableDesignTimeViewModel are acted on when
        /// cleared.
        /// </summary>
        public static readonly DependencyProperty DesignTimeViewModelLifeTimerProperty =
                    DependencyProperty.RegisterAttached("DesignTimeViewModelLifeTimer", typeof(Object), typeof(DesignTimeHelper),
                        new PropertyMetadata(null, PropertyChangedCallback));

        public static void SetDesignTimeViewModelLifeTimer(DependencyObject element, Object value)
        {
            element.SetValue(DesignTimeViewModelLifeTimerProperty, value);
        }
        public static Object GetDesignTimeViewModelLifeTimer(DependencyObject element)
        {
            return (Object) element.GetValue(DesignTimeViewModelLifeTimerProperty);
        }

        /// <summary>
        /// This is async void because WPF property callbacks return void, so the old value's
        /// finishing runs without the setter waiting for it.
        /// </summary>
        private static async void PropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            if (!LanbeLix.DesignTimeHelper.IsInDesignMode)
            {
                return;
            }

            FrameworkElement ownerElement = dependencyObject as FrameworkElement;
            if (ownerElement == null)
            {
                throw new InvalidOperationException("DesignTime Life Timer can only be assigned on FrameworkElement objets");
            }

            // Clear the previous design time view model
            var oldValue = dependencyPropertyChangedEventArgs.OldValue;
            // The old value is null on the first assignment, so nothing is cleared then.
            if (oldValue != null)
            {
                await ClearDesignTimeViewModel(oldValue);
            }

            // Add Finish Monitor on the owner element
            if (!ownerElement.IsLoaded)
            {
                // Monitoring waits for Loaded, since Unloaded only matters after the element has
                // been shown.
                ownerElement.Loaded += OwnerElementOnLoaded;
            }
            else
            {
                StartMonitoringOwner(ownerElement);
            }
        }

        private static void OwnerElementOnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            FrameworkElement ownerElement = (FrameworkElement)sender;
            // The handler unhooks itself, so each subscription fires for a single load.
            ownerElement.Loaded -= OwnerElementOnLoaded;
            StartMonitoringOwner(ownerElement);
        }

        private static async void OwnerOnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            FrameworkElement ownerElement = (FrameworkElement) sender;
            ownerElement.Unloaded -= OwnerOnUnloaded;
            await ClearDesignTimeViewModel(GetDesignTimeViewModelLifeTimer(ownerElement)).ConfigureAwait(false);
        }

        private static void StartMonitoringOwner(FrameworkElement ownerElement)
        {
            // Removing first keeps repeated calls from stacking several Unloaded handlers. It also
            // drops the handler when the value has been reset to null.
            ownerElement.Unloaded -= OwnerOnUnloaded;
            
            if (GetDesignTimeViewModelLifeTimer(ownerElement) != null)
            {
               ownerElement.Unloaded += OwnerOnUnloaded;
            }
        }

        private async static Task ClearDesignTimeViewModel(object designTimeViewModel)
        {
            IFinishableDesignTimeViewModel finishableDesignTimeViewModel = designTimeViewModel as IFinishableDesignTimeViewModel;
            // Finishing wins when the model implements both interfaces. The flag is set before the
            // await, so a second clear arriving meanwhile skips the finish.
            if (finishableDesignTimeViewModel != null && !finishableDesignTimeViewModel.FinishedByDesigner)
            {
                finishableDesignTimeViewModel.FinishedByDesigner = true;
                await finishableDesignTimeViewModel.FinishAsync().ConfigureAwait(false);
            }
            else
            {
                var disposableDesignTimeViewModel = designTimeViewModel as IDisposableDesignTimeViewModel;
                if (disposableDesignTimeViewModel != null && !disposableDesignTimeViewModel.DisposedByDesigner)
                {
                    disposableDesignTimeViewModel.DisposedByDesigner = true;
                    disposableDesignTimeViewModel.Dispose();
                }
            }

        }

        public static void FakeFileAsSaved(ProjectModelBase currentProject)
        {
            // Looks up Path on the immediate base type of the runtime type. This reaches
            // ProjectModelBase's private setter only when the project's class derives directly
            // from it. It then sets a fixed path, so a design-time project no longer has the empty
            // path of a temporary one.
            currentProject.GetType().BaseType.GetProperty("Path").GetSetMethod(true).Invoke(currentProject, new object[]{"C:\\toto.ntc"});
        }
    }
}
