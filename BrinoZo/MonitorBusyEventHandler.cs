/*
 * Handler signature for events that carry MonitorBusyStateEventArgs along with the sender.
 */
namespace BrinoZo
{
    public delegate void MonitorBusyEventHandler(object sender, MonitorBusyStateEventArgs args);
}
