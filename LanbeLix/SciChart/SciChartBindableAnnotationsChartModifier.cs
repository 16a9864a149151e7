/*
 * Copies an IAnnotation sequence bound to Annotations into the parent surface's annotation
 * collection, replacing whatever it held. A copy runs when the property gets a non-null value
 * while attached, or on attach if the surface has none yet; changes inside the bound sequence are
 * not watched.
 */
using System.Collections.Generic;
using System.Windows;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Annotations;

namespace LanbeLix.SciChart
{
    public class SciChartBindableAnnotationsChartModifier : ChartModifierBase
    {
        public static readonly DependencyProperty AnnotationsProperty = 
            DependencyProperty.Register("Annotations", typeof(IEnumerable<IAnnotation>), typeof(SciChartBindableAnnotationsChartModifier), 
            new PropertyMetadata(null, OnRegionsChanged));

        public IEnumerable<IAnnotation> Annotations
        {
            get
            {
                return (IEnumerable<IAnnotation>)GetValue(AnnotationsProperty);
            }
            set
            {
                SetValue(AnnotationsProperty, value);
            }
        }

        private static void OnRegionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewModel = (SciChartBindableAnnotationsChartModifier)d;

            var newValue = e.NewValue as IEnumerable<IAnnotation>;
            // A null value returns early, so the annotations copied last stay on the surface.
            if (newValue == null) return;
            viewModel.RebuildAnnotations();
        }

        private void RebuildAnnotations()
        {
            // Before attach ParentSurface is null and nothing is copied; OnAttached covers that
            // case.
            if (ParentSurface == null || Annotations == null) return;
            var chartModifierAnnotations = ParentSurface.Annotations;
            chartModifierAnnotations.Clear();
            foreach (var annotation in Annotations)
            {
                chartModifierAnnotations.Add(annotation);
            }
        }

        public override void OnAttached()
        {
            base.OnAttached();

            // Fills only an empty collection, so annotations already on the surface survive
            // attach.
            if (Annotations != null && ParentSurface.Annotations.Count == 0)
            {
                RebuildAnnotations();    
            }
        }
    }
}
