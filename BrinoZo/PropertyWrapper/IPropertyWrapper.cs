/*
 * Read-only and read-write wrappers around one value, both raising ValueChanged; the writable one
 * redeclares Value with a setter.
 */
namespace BrinoZo.PropertyWrapper
{
    public interface IReadOnlyPropertyWrapper<out T>
        : IValueChangedTrigger
    {
        T Value { get; }
    }

    public interface IPropertyWrapper<T>
        : IReadOnlyPropertyWrapper<T>, IValueChangedTrigger
    {
        new T Value { get; set; }
    }
}
