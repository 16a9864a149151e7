/*
 * Severity levels that an alert element can carry: error, warning or information.
 */
namespace LanbeLix.Alerts
{
    public enum AlertType
    {
        Error, Warning, Information
    }
}
