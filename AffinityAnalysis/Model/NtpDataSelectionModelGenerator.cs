/*
 * Builds a data storage model from an NTP file by first converting it to a temporary Renletia
 * file, then passing both paths to DataSelectionModelGenerator. Progress is reported as 1% before
 * conversion, 10% after it, and the generator's own 0 to 100 is mapped into the range 10 to 100.
 * The synchronous and asynchronous loads share the temporary path field.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using LanveRo.Model;
using BrinoZo.IO;

namespace AffinityAnalysis.Model
{
	public class NtpDataSelectionModelGenerator : IDataStorageProvider
	{
		private readonly string _pathOriginalNtp;
		/// <summary>
		/// Set on every load, so a later call replaces the path from an earlier one.
		/// </summary>
		private string _pathTemporaryRenletia;

		public NtpDataSelectionModelGenerator(string pathToNtpFile) {
			_pathOriginalNtp = pathToNtpFile;
		}

		public DataStorageModel LoadDataStorageModel() {
			_pathTemporaryRenletia = TempUtils.GetTempFileName(true);
			Ntp2Renletia.Ntp2Renletia.ConvertNtp2Renletia(_pathOriginalNtp, _pathTemporaryRenletia);
			var modelGenerator = new DataSelectionModelGenerator(_pathTemporaryRenletia, _pathOriginalNtp);
			modelGenerator.ProgressChanged += ModelGenerator_OnProgressChanged;
			return modelGenerator.LoadDataStorageModel();
		}

		public Task<DataStorageModel> LoadDataStorageModelAsync() {
			OnProgressChanged(1);
			_pathTemporaryRenletia = TempUtils.GetTempFileName(true);
			// Conversion and loading run on a task, so progress events from here on are raised on
			// that task's thread, not the caller's.
			return Task.Factory.StartNew(() =>
			{
				var stopWatch = new Stopwatch();
				stopWatch.Start();
				Ntp2Renletia.Ntp2Renletia.ConvertNtp2Renletia(_pathOriginalNtp, _pathTemporaryRenletia);
				OnProgressChanged(10);
				stopWatch.Stop();
				stopWatch.Reset();
				stopWatch.Start();
				var modelGenerator = new DataSelectionModelGenerator(_pathTemporaryRenletia, _pathOriginalNtp);
				modelGenerator.ProgressChanged += ModelGenerator_OnProgressChanged;
				var dataStorageModel = modelGenerator.LoadDataStorageModel();
				stopWatch.Stop();
				return dataStorageModel;
			});
		}

		public event ProgressChangedEventHandler ProgressChanged;

		protected virtual void OnProgressChanged(int percentage) {
			var handler = ProgressChanged;
			if (handler != null) {
				handler(this, new ProgressChangedEventArgs(percentage, null));
			}
		}

		private void ModelGenerator_OnProgressChanged(object sender, ProgressChangedEventArgs progressChangedEventArgs) {
			var realPercentage = 0;
			if (progressChangedEventArgs != null) {
				realPercentage = progressChangedEventArgs.ProgressPercentage;
			}

			// Maps generator progress into 10 to 100: 50 gives 55, 100 gives 100, and null
			// arguments give 10. Convert.ToInt32 rounds halves to even, so 5 gives 14.5, which
			// becomes 14.
			OnProgressChanged(Convert.ToInt32(10 + realPercentage * 0.9));
		}
	}
}
