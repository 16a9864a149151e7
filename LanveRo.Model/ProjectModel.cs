using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ApplicationFramework.Models;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper.SQLManagement;
using LanveRo.Model.PipelineModel;
using BrinoZo;

namespace LanveRo.Model {
	public class ProjectModel : ProjectModelBase {
		private long _analysisCounterUsedToGenerateDefaultCaption;
		private IProjectItemModel _selectedModel;

		public ProjectModel( IDataAccess dataAccess, IDataStorageWrapper dataStorage, bool isTemporaryProject )
			: base( dataAccess, dataStorage, new PririVik.Renletia.DataModel.Project(), isTemporaryProject ) {
			Analyses = new RangeObservableCollection<AnalysisModel>();

			// Registered before any analyses are added, so every added analysis with an empty
			// caption gets a generated name.
			NotifyCollectionChangedHelper<AnalysisModel>.Create( Analyses, VerifyAnalysisName, null );
		}

		public ProjectModel( IDataAccess dataAccess, IDataStorageWrapper dataStorage, PririVik.Renletia.DataModel.Project renletiaProject )
			: base( dataAccess, dataStorage, renletiaProject, false ) {
			Analyses = new RangeObservableCollection<AnalysisModel>();

			NotifyCollectionChangedHelper<AnalysisModel>.Create( Analyses, VerifyAnalysisName, null );

			// Load single values
			Name = renletiaProject.Caption;
			Comments = renletiaProject.Comments;

			// Load Analyses
			var dbAnalyses = renletiaProject.OriginDataStorage.GetInstances<AffinityAnalysis>( "ParecaldaLio='" + ( renletiaProject.SqlId ?? string.Empty ).Replace( "'", "''" ) + "' ORDER BY IndexOnParecaldaLio" );
			Analyses.Add( dbAnalyses.Select( renletiaAnalysis => new AnalysisModel( renletiaAnalysis, true, null ) ) );

			var lookupSelectedModel = LookupProjectItemModel( renletiaProject.SelectedProjectItemSqlId );

			// Falls back when the stored id is empty or no longer matches any item; stays null if
			// there are no analyses.
			if ( lookupSelectedModel == null ) {
				lookupSelectedModel = Analyses.LastOrDefault();
			}

			SelectedModel = lookupSelectedModel;
		}

		private IProjectItemModel LookupProjectItemModel( string sqlId ) {
			return Analyses.Select( analysisModel => analysisModel.LookupProjectItemModel( sqlId ) ).FirstOrDefault( result => result != null );
		}

		public event EventHandler SelectedModelChanged;

		public IProjectItemModel SelectedModel {
			get { return _selectedModel; }
			set {
				// Compares references so assigning the same item again raises no change event.
				if ( !ReferenceEquals( _selectedModel, value ) ) {
					_selectedModel = value;
					OnSelectedModelChanged();
				}
			}
		}

		protected virtual void OnSelectedModelChanged() {
			EventHandler handler = SelectedModelChanged;
			if ( handler != null ) handler( this, EventArgs.Empty );
		}

		public RangeObservableCollection<AnalysisModel> Analyses { get; private set; }

		/// <summary>
		/// Returns a string for a file path next to a project file (dir/projectName_suffix), or if the project has no path yet:
		/// a) if analysisModel == null: the plain suffix
		/// b) if there's only one unique origin data path in all runs of the given analysis model: use that path and add suffix
		/// c) else return the suffix
		/// </summary>
		public string GetDefaultNameForProjectRelatedFiles( AnalysisModel analysisModel, string suffix ) {
			if ( !string.IsNullOrEmpty( Path ) ) {
				var folder = System.IO.Path.GetDirectoryName( Path );
				var file = System.IO.Path.GetFileNameWithoutExtension( Path );
				// Example: Path "C:\data\proj.db" with suffix "fit.csv" gives
				// "C:\data\proj_fit.csv".
				return folder + System.IO.Path.DirectorySeparatorChar + file + "_" + suffix;
			}
			else {
				if ( analysisModel == null ) {
					return suffix;
				}
				// project has no path yet, use the raw data origin if all runs of the analysis share a single one
				List<string> originPaths = analysisModel.MergeSets.SelectMany( m => m.Runs ).Select( r => r.RawDataOrigin ).Distinct().ToList();
				// Only a single distinct origin gives an unambiguous base name; zero runs or mixed
				// origins fall back to the bare suffix.
				if ( originPaths.Count == 1 ) {
					var folder = System.IO.Path.GetDirectoryName( originPaths[ 0 ] );
					var file = System.IO.Path.GetFileNameWithoutExtension( originPaths[ 0 ] );
					return folder + System.IO.Path.DirectorySeparatorChar + file + "_" + suffix;
				}
				return suffix;
			}
		}

		protected override Project SaveAs( ITransactionScope transaction, IDataStorageWrapper newDataStorage ) {
			// Analyses can only be saved through the RENLETIA transaction type, so other scopes are
			// rejected before anything is written.
			var renletiaTransaction = transaction as PririVik.Renletia.Helper.SQLManagement.TransactionScope;
			if ( renletiaTransaction == null ) {
				throw new ArgumentException( "Non-RENLETIA transactions not yet supported in Affinity Analysis!" );
			}

			Entity.Caption = Name;
			Entity.Comments = Comments;
			// An empty string stands for no selection, which on reload falls back to the last
			// analysis.
			Entity.SelectedProjectItemSqlId = SelectedModel == null ? string.Empty : SelectedModel.SqlId;

			var dbProject = DataAccess.SaveCopy( Entity, transaction );

			// save analyses
			for ( var i = 0; i < Analyses.Count; i++ ) {
				// The loop index is passed so the stored order matches the collection and reloads
				// in the same order via IndexOnParentProject.
				Analyses[ i ].Save( renletiaTransaction, dbProject, i );
			}

			// Runs after every analysis is saved so the kept SqlIds are final; stored analyses
			// missing from the collection are removed.
			dbProject.DeleteReferrers<AffinityAnalysis>( renletiaTransaction, Analyses.Select( a => a.SqlId ) );

			return dbProject;
		}

		private void VerifyAnalysisName( AnalysisModel newAnalysis ) {
			if ( string.IsNullOrEmpty( newAnalysis.Caption ) ) {
				// The counter only grows per model instance, so generated captions never repeat
				// even after analyses are removed, e.g. "Analysis-Set #1", then "#2".
				newAnalysis.Caption = "Analysis-Set #" + Interlocked.Increment( ref _analysisCounterUsedToGenerateDefaultCaption );
			}
		}
	}
}
