/*
 * Carries back to the event raiser the IUpdateSuspender that a handler created.
 */
using System;
using SciChart.Core.Framework;


namespace AffinityAnalysis.Views.Helpers
{
    public class SuspenderRequestedEventArgs : EventArgs
    {
        public IUpdateSuspender UpdateSuspender { get; set; }
    }
}
