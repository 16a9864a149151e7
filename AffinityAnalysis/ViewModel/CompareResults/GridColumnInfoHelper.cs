using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;

namespace AffinityAnalysis.ViewModel.CompareResults
{
    /// <summary>
    /// Static helper methods for grid column infos
    /// </summary>
    public static class GridColumnInfoHelper
    {
        /// <summary>
        /// Look up a Property in a type with a given propertyname.
        /// </summary>
        /// <param name="propertyOwnerType">The type to look up the property in.</param>
        /// <param name="propertyName">name of the property</param>
        [DebuggerStepThrough]
        public static PropertyDescriptor VerifyPropertyName(Type propertyOwnerType, string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object. 
            if (string.IsNullOrEmpty(propertyName))
            {
                // A null or empty name returns null without any check, so callers that use the
                // result have to allow for null.
                return null;
            }

            PropertyDescriptor propertyDescriptor = TypeDescriptor.GetProperties(propertyOwnerType)[propertyName];

            if (propertyDescriptor == null)
            {
                string msg = "Invalid property name: " + propertyName;
                // Debug.Fail only reports in Debug builds; in Release builds the null descriptor
                // is returned without any warning.
                Debug.Fail(msg);
            }
            return propertyDescriptor;
        }
    }
}
