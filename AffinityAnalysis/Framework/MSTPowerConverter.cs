using System.Globalization;

namespace LanbeLix
{
    /// <summary>
    /// MST power as shown beside the excitation power: the percentage in the given numeric
    /// format, e.g. 40 with "F0" gives "40%".
    /// </summary>
    public static class MSTPowerConverter
    {
        public static string FormattedMSTPower(double mstPower, string format)
        {
            return mstPower.ToString(format, CultureInfo.InvariantCulture) + "%";
        }
    }
}
