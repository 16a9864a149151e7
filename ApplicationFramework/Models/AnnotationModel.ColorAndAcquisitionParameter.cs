using System.Windows.Media;
using ApplicationFramework.Entities;

namespace ApplicationFramework.Models
{
    /// <summary>
    /// Key-value pair that can be attached to a tCapillary. For instance "Sample name-A87RC767Z" or "Residue-87".</summary>
    public partial class AnnotationModel
    {
        /// <summary>
        /// The background color of the annotation. The default background color is white which means no color.
        /// </summary>
        public Color Color { get; set; }

        /// <summary>
        /// The name of the acquisition parameter if it is not a custom annotation, otherwise <c>null</c>.
        /// </summary>
        public string AcquisitionParameter { get; set; }
    }
}
