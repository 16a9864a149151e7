using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace BrinoZo
{
  /// <summary>
  /// Base class to implements INotifyPropertyChanged.
  /// </summary>
  public abstract class ObservableObject : INotifyPropertyChanged
  {
    /// <summary>
    /// WPF uses "Item[]" as the property name for indexer changes, so it is accepted without a
    /// matching property.
    /// </summary>
    private const string IndexerName = "Item[]";

    /// <summary>
    /// Raises the property changed event.
    /// </summary>
    /// <param name="propertyName">The property name that changed.</param>
    protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
    {
      // CallerMemberName fills in the calling property's name. Copying to a local keeps the
      // handler from turning null between the check and the use.
      var eventHandler = PropertyChanged;
      if (eventHandler != null)
      {
        // A subscriber for which CheckSciChartCrash returns false is removed before raising, so it
        // misses this and all later notifications.
        foreach (var p in eventHandler.GetInvocationList().OfType<PropertyChangedEventHandler>())
        {
          if (!CheckSciChartCrash(p)) PropertyChanged -= p;
        }
      }
      // The event is re-read after removals so that detached handlers are not invoked.
      var propertyChanged = PropertyChanged;
      if (propertyChanged == null) return;
      var args = new PropertyChangedEventArgs(propertyName);
      propertyChanged(this, args);
    }

    /// <summary>
    /// A chance to stop events being fired in case of a crash
    /// </summary>
    /// <param name="delegateToFire">The handler about to be invoked.</param>
    /// <returns>False to detach the handler.</returns>
    protected virtual bool CheckSciChartCrash(Delegate delegateToFire)
    {
      // The default keeps every handler attached.
      return true;
    }

    /// <summary>
    /// Raises the property changed event specifying the property name as an expression.
    /// </summary>
    /// <param name="action">The property action that changed.</param>
    protected void RaisePropertyChanged<T>(Expression<Func<T>> action)
    {
      var propertyName = ReflectionHelper.GetPropertyName(action);
      RaisePropertyChanged(propertyName);
    }

    #region INotifyPropertyChanged Members

    /// <summary>
    /// Notify that a property has changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    /// <summary>
    /// Conditional("DEBUG") strips calls to this method from non-DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    [DebuggerStepThrough]
    private void VerifyPropertyName(string propertyName)
    {
      // Verify that the property name matches a real,  
      // public, instance property on this object.
      if (String.IsNullOrEmpty(propertyName)) return;
      if (propertyName == IndexerName) return;
      if (TypeDescriptor.GetProperties(this)[propertyName] == null)
      {
        var msg = "Invalid property name: " + propertyName;
        // The setter is private, so this stays false unless a subclass overrides the property.
        if (ThrowOnInvalidPropertyName) throw new ArgumentException(msg);
      }
    }

    /// <summary>
    /// Throw an exception instead of ignoring invalid property name when NotifyPropertyChanged is called.
    /// </summary>
    protected virtual bool ThrowOnInvalidPropertyName { get; private set; }
  }
}
