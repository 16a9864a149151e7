/*
 * Contract returning an element pool for a given UI type, typed as object.
 */
namespace LanbeLix
{
    public interface IUIElementPoolProvider
    {
        object GetUIElementPool(System.Type uiElementType);
    }
}
