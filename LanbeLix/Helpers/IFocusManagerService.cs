/*
 * Contract for a service that takes keyboard focus away from UI elements.
 */
namespace LanbeLix.Helpers
{
    public interface IFocusManagerService
    {
        void ReleaseFocusFromUIElement();
    }
}
