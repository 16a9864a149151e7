/*
 * Owns the observable collection that trace listeners add alerts to; it is created once in the
 * constructor and its setter is private.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.Contracts;
using System.Windows.Threading;
using BrinoZo;

namespace LanbeLix.Alerts
{
    public class ErrorManager
    {
        public ErrorManager()
        {
            Alerts = new ObservableCollection<AlertElement>();
        }

        // ReSharper disable once MemberCanBePrivate.Global
        public ObservableCollection<AlertElement> Alerts { get; private set; }
    }
}
