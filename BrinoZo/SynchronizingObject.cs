using System;

namespace BrinoZo
{
  /// <summary>
  /// Object that can be synchronized for blocking events such as WPF UI input.
  /// </summary>
  public class SynchronizingObject
  {
    /// <summary>
    /// Gets or sets a value indicating whether this instance is synchronizing.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is synchronizing; otherwise, <c>false</c>.
    /// </value>
    public Boolean IsSynchronizing { get; set; }
  }
}
