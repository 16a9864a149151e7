/*
 * Base for raw-inspection tabs driven by the application's selected item: it holds the tab name
 * and a change-notifying Visible flag and routes every SelectedItemChanged to the abstract
 * handler.
 */
using BrinoZo;
using System;
using System.Windows;

namespace AffinityAnalysis.ViewModel.RawInspection
{
	public abstract class BaseSelectedItemCentricRawDataInspectionTabViewModel : ObservableObject, IRawDataInspectionTabViewModel
	{
		public string Name { get; private set; }

		private bool _visible;
		public bool Visible
		{
			get { return _visible; }
			set
			{
				if (_visible != value)
				{
					_visible = value;
					RaisePropertyChanged(() => Visible);
				}
			}
		}

		public ApplicationContext Context { get; private set; }

		protected BaseSelectedItemCentricRawDataInspectionTabViewModel(string name, ApplicationContext context)
		{
			Name = name;
			Context = context;
			// The handler is not called for the selection present at construction, so subclasses
			// see nothing until the first change.
			Context.SelectedItemChanged += SelectedItemChanged;
		}

		protected abstract void SelectedItemChanged(object sender, EventArgs e);
	}
}
