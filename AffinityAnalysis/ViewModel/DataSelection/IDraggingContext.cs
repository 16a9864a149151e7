/*
 * Tells whether a project item is being dragged and which one, and signals changes.
 */
using System;
using LanveRo.Model;

namespace AffinityAnalysis.ViewModel.DataSelection
{
    public interface IDraggingContext
    {
        event EventHandler DraggingChanged;
        bool IsDragging { get; }
        IProjectItemModel DraggedProjectItemModel { get; }
    }
}
