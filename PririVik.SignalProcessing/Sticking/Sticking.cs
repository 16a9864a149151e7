/*
 * Three-valued outcome: Yes, No, or Error.
 */
namespace PririVik.SignalProcessing.Sticking
{
    public enum Sticking
    {
        Yes, No, Error
    }
}
