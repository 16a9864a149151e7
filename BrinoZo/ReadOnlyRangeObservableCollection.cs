using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace BrinoZo
{
	/// <summary>
	/// Read-only wrapper of a RangeObservableCollection.
	/// </summary>
	public class ReadOnlyRangeObservableCollection<T> : ReadOnlyObservableCollection<T>
	{
		//#################################
		#region constructors

		public ReadOnlyRangeObservableCollection(RangeObservableCollection<T> list)
			: base(list)
		{

		}
		#endregion

		//#################################
		#region events


		/// <summary>
		/// private event for handling the own behaviour of this event
		/// </summary>
		private event NotifyCollectionChangedEventHandler CollectionChangedCopy;



		/// <summary>
		/// Este método es necesario para evitar que se dispare 2 veces la función OnCollectionChanged.
		/// Al pertenecer al padre y no compartir el padre métodos virtuales para este evento, hay que crear un evento nuevo.
		/// Desde el hijo se realiza un override del evento de la clase base para trabajar con esos métodos virtuales.
		/// </summary>
		protected override event NotifyCollectionChangedEventHandler CollectionChanged
		{
			// Handlers are stored on a private event so only the override below raises them,
			// keeping each change notification from being delivered twice.
			add
			{
				CollectionChangedCopy += value;
			}
			remove
			{
				CollectionChangedCopy -= value;
			}
		}



		/// <summary>
		/// Handlers go through the helper, which delivers the range event in a form a
		/// CollectionViewSource can take.
		/// </summary>
		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			var eventHandlers = this.CollectionChangedCopy;
			RangeObservableCollectionHelper.SendCollectionChangedEventToHandlersButApplyTreatmentForCollectionViewSource(this, e, eventHandlers);
		}
		#endregion

	}

}
