namespace LanveRo.Model
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Threading.Tasks;

  /// <summary>
  /// SqlId identifies the item; listeners should reread the metadata list when the changed event
  /// fires.
  /// </summary>
  public interface IProjectItemModel
  {
    string SqlId { get; }
    List<System.Tuple<string, string>> ListOfMetaDataLabelsAndValues { get; }
    event System.EventHandler ListOfMetaDataLabelsAndValuesChanged;
  }

  /// <summary>
  /// Implementors provide a way to asynchronously load the underlying data for the analysis.
  /// This interface acts as a contract that your application needs to fulfill for it to
  /// work within LanveRo.
  /// </summary>

  public interface IDataStorageProvider
  {
    /// <summary>
    /// Progress is reported through ProgressChanged while the load runs.
    /// </summary>
    Task<DataStorageModel> LoadDataStorageModelAsync();

    event ProgressChangedEventHandler ProgressChanged;
  }

  /// <summary>
  /// Any number of runs may participate in an analysis. Each run may be assigned to a given IExperimentSetModel
  /// of an analysis. Not every experiment set model can consist of all different types of runs.
  /// The RunCompatibility enum communicates why a run cannot be assigned to an experiment set model.
  /// </summary>
  [Flags]
  public enum RunCompatibility
  {
    /// <summary>
    /// Zero means no flag is set, so test for compatibility with equality to Compatible, not with
    /// HasFlag.
    /// </summary>
    Compatible = 0,
    /// <summary>
    /// Each reason takes its own bit so that several mismatches can be combined into one value.
    /// </summary>
    AlreadyContainedInAnalysis = (1 << 0),
    AlreadyContainedInMergeSet = (1 << 1),
    MismatchingAcquisitionMode = (1 << 2),
    MismatchingExcitationPower = (1 << 3),
    MismatchingMstPower = (1 << 4),
    MismatchingOpticsModule = (1 << 5),
    MismatchingLigandConcentrationUnit = (1 << 6),
    MismatchingLigandConcentrationValue = (1 << 7),
    MismatchingTemperatureSetpoint = (1 << 8),
    MismatchingCapillaryType = (1 << 9)
  }
}
