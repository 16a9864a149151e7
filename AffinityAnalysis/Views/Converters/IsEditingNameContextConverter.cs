/*
 * Converts the current name-editing step to a boolean. The result is false when no edit is in
 * progress. It is true for any edit when no parameter is given, and otherwise true only for the
 * step passed as the parameter. Converting back always yields the not-editing step.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using AffinityAnalysis.ViewModel.ProjectTree;

namespace AffinityAnalysis.Views.Converters
{
    public class IsEditingNameContextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var currentStep = (EditingNameWorkflowStep) value;

            // Checked first, so this is false even when the parameter itself is NotEditing.
            if ( currentStep == EditingNameWorkflowStep.NotEditing )
            {
                return false;
            }

            if (parameter == null)
            {
                return true;
            }

            var desiredStep = (EditingNameWorkflowStep) parameter;
            return Equals(currentStep, desiredStep);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var node = (bool) value;

            // The incoming boolean does not affect the result: any write-back ends editing.
            return EditingNameWorkflowStep.NotEditing;
        }
    }
}
