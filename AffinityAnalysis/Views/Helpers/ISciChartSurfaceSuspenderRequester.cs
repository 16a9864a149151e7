/*
 * Raises SuspenderRequested to ask for a chart surface suspender, passing the details in
 * SuspenderRequestedEventArgs.
 */
namespace AffinityAnalysis.Views.Helpers
{
    public interface ISciChartSurfaceSuspenderRequester
    {
        event SuspenderRequestedEventHandler SuspenderRequested;
    }

    public delegate void SuspenderRequestedEventHandler(object sender, SuspenderRequestedEventArgs args);
}
