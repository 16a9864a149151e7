using System;
using BrinoZo;

namespace ApplicationFramework.DesignTime
{
    /// <summary>
    /// Interface to be implemented by any Design Time View Model if it want's to do some finishing tasks
    /// before being removed from the UI.
    /// </summary>
    public interface IFinishableDesignTimeViewModel : IAsyncFinishable
    {
        /// <summary>
        /// Set by the designer helper before finishing, so the view model is finished only once.
        /// </summary>
        bool FinishedByDesigner { get; set; }
    }

    /// <summary>
    /// Interface to be implemented by any Design Time View Model if it want's to be disposed
    /// before being removed from the UI.
    /// </summary>
    public interface IDisposableDesignTimeViewModel : IDisposable
    {
        /// <summary>
        /// Set by the designer helper before disposing, so Dispose runs only once.
        /// </summary>
        bool DisposedByDesigner { get; set; }
    }
}
