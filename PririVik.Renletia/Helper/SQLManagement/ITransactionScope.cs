using System;
using PririVik.Renletia.DataModel;

namespace PririVik.Renletia.Helper.SQLManagement {

	/// <summary>
	/// Disposing without CommitTransaction leaves the saves uncommitted; call commit before the
	/// scope ends.
	/// </summary>
	public interface ITransactionScope : IDisposable {

		/// <summary>
		/// Saves the given RENLETIA-object in the DataCache and the database.
		/// </summary>
		void Save(RenletiaBase objToBeSaved);
		/// <summary>
		/// Save a copy in the scope without storing it to the data cache
		/// </summary>
		/// <param name="objToBeSaved">object to be saved</param>
		void SaveCopy(RenletiaBase objToBeSaved);

		/// <summary>
		/// Makes every Save done in this scope permanent in one step.
		/// </summary>
		void CommitTransaction();

		RenletiaBase.DataStorage RENLETIADataStorage { get; }
	}
}
