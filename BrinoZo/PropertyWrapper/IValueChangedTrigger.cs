/*
 * Shared contract for objects that announce a value change through a plain EventHandler.
 */
using System;

namespace BrinoZo.PropertyWrapper
{
    public interface IValueChangedTrigger
    {
        event EventHandler ValueChanged;
    }
}
