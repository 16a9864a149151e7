using System;
using System.Collections.Generic;
using BrinoZo.PropertyWrapper;

namespace BrinoZo
{
  /// <summary>
  /// A ComputationInput is a variable for that triggers events upon value change.
  /// </summary>
  public class ComputationInput<T> : IValueChangedTrigger
  {
    private T _value;
    /// <summary>
    /// You can subscribe to this event to get notified when this.Value changes.
    /// </summary>
    public event EventHandler ValueChanged;

    /// <summary>
    /// Get or set the value. When you set a value that is different from the current value a value changed event is raised.
    /// </summary>
    public T Value
    {
      get { return _value; }
      set
      {
        // Setting an equal value, including null over null, raises no event.
        if (!EqualityComparer<T>.Default.Equals(_value, value))
        {
          _value = value;
          OnValueChanged();
        }
      }
    }
    protected virtual void OnValueChanged()
    {
      // Copying the handler first avoids a null call if the last subscriber leaves between the
      // check and the call.
      var handler = ValueChanged;
      if (handler != null)
        handler(this, EventArgs.Empty);
    }

    /// <summary>
    /// Create a new variable with the specified initial value.
    /// </summary>
    public ComputationInput(T initialValue)
    {
      // The field is set directly, so construction raises no ValueChanged.
      this._value = initialValue;
    }
  }
}
