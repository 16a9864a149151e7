using System.Windows.Media;
using ApplicationFramework.Entities;

namespace ApplicationFramework.Models
{
    /// <summary>
    /// Key-value pair that can be attached to a tCapillary. For instance "Sample name-A87RC767Z" or "Residue-87".</summary>
    public class AnnotationModel
    {
        /// <summary>
        /// Caption, for instance "Residue".
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The annotation value, for instance "87".
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The background color of the annotation. The default background color is white which means no color.
        /// </summary>
        public Color Color { get; set; }

        /// <summary>
        /// Whether the annotation is a custom annotation or comes from an acquisition parameter.
        /// </summary>
        public bool IsCustomAnnotation { get; set; }

        /// <summary>
        /// The name of the acquisition parameter if it is not a custom annotation, otherwise <c>null</c>.
        /// </summary>
        public string AcquisitionParameter { get; set; }
    }
}
