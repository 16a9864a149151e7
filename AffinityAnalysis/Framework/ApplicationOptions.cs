/*
 * Application-wide options resolved through the global factory, with DirectX turned off and a
 * persisted flag for pinning the raw inspection window that saves settings and raises a change
 * event on real changes.
 */
using System;
using AffinityAnalysis.Properties;
using ApplicationFramework;

namespace AffinityAnalysis.Framework
{
	public class ApplicationOptions : BaseApplicationOptions
	{
		public static ApplicationOptions Instance { get { return GlobalFactory.Instance.Resolve<ApplicationOptions>(); } }

		public override bool TryToUseDirectX {
			get {
				///DirectX does not support high definition color spaces for RGB.
				return false;
			}
		}

		public event EventHandler IsRawInspectionWindowPinnedChanged;

		public bool IsRawInspectionWindowPinned {
			get {
				return Settings.Default.IsRawInspectionWindowPinned;				
			}
			set {
				// Skipping equal values avoids a needless settings save and change notification.
				if (Settings.Default.IsRawInspectionWindowPinned == value)
					return;

				Settings.Default.IsRawInspectionWindowPinned = value;
				Settings.Default.Save();
				OnIsRawInspectionWindowPinnedChanged();
			}
		}

		protected virtual void OnIsRawInspectionWindowPinnedChanged() {
			// Copying the delegate to a local keeps an unsubscribe between the null check and the
			// call from causing a null invocation.
			var handler = IsRawInspectionWindowPinnedChanged;
			if (handler != null) 
				handler(this, EventArgs.Empty);
		}

		public bool DumpWithFullMemory { get; set; }
	}
}
