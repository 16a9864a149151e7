using System.Windows;

namespace LanbeLix.Helpers
{
    /// <summary>
    /// The purpose of this class is to be used for objects shared between ViewModel and XAML
    /// E.g. If we want to add DevProgressOverlay, we want the same DevProgressOverlay instance accessible both from the ViewModel and from the XAML
    /// The SimpleObjectContainer allows us to do that
    /// </summary>
    public class SimpleObjectContainer : DependencyObject
    {
        public static readonly DependencyProperty ContainedObjectProperty =
            DependencyProperty.Register("ContainedObject", typeof(object), typeof(SimpleObjectContainer),
                                        new PropertyMetadata(null));

        public static readonly DependencyProperty ObjectContainerToInjectSelfIntoItProperty =
            DependencyProperty.RegisterAttached("ObjectContainerToInjectSelfIntoIt", typeof (SimpleObjectContainer), typeof (SimpleObjectContainer),
                                                new PropertyMetadata(null, OnInjectSelfAsContainedObjectChanged));

        public object ContainedObject
        {
            get { return GetValue(ContainedObjectProperty); }
            set { SetValue(ContainedObjectProperty, value); }
        }

        public static void SetObjectContainerToInjectSelfIntoIt(DependencyObject element, SimpleObjectContainer value)
        {
            element.SetValue(ObjectContainerToInjectSelfIntoItProperty, value);
        }
        public static SimpleObjectContainer GetObjectContainerToInjectSelfIntoIt(DependencyObject element)
        {
            return (SimpleObjectContainer)element.GetValue(ObjectContainerToInjectSelfIntoItProperty);
        }

        /// <summary>
        /// When an element gets a container through the attached property, the element writes
        /// itself into that container's ContainedObject. Setting the property to null leaves the
        /// old container holding the element.
        /// </summary>
        private static void OnInjectSelfAsContainedObjectChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var container = GetObjectContainerToInjectSelfIntoIt(dependencyObject);
            if (container != null)
            {
                container.ContainedObject = dependencyObject;
            }
        }
    }
}
