/*
 * Builds a DataStorageModel from a data storage file by grouping its MST measurements into
 * experiments and runs. The static loader opens the source storage and walks the matching MSTs in
 * start-time order. For each MST it finds or creates the experiment for the MST's topmost
 * container, appends the MST to an existing run or creates a new run, and saves that run in one
 * transaction on a freshly created temporary storage. The instance methods pass the stored path
 * and origin, and report progress through the ProgressChanged event. The async variants run the
 * same work on a thread pool task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel;
using MO.Control.Entities;
using MO.Control.Models.Experiment;
using static PririVik.Renletia.DataModel.RenletiaBase;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Exceptions;
using PririVik.Renletia.Helper.SQLManagement;
using LanveRo.Model;
using BrinoZo;
using BrinoZo.IO;

namespace AffinityAnalysis.Model
{
    public class DataSelectionModelGenerator : IDataStorageProvider
    {
        private readonly string _filePath;
        private readonly string _rawDataOrigin;

        public DataSelectionModelGenerator(string filePath, string rawDataOrigin)
        {
            _filePath = filePath;
            _rawDataOrigin = rawDataOrigin;
        }

        public DataStorageModel LoadDataStorageModel()
        {
            return LoadDataStorageModel(_filePath, _rawDataOrigin, OnProgressChanged);
        }

        public Task<DataStorageModel> LoadDataStorageModelAsync()
        {
            return LoadDataStorageModelAsync(_filePath, _rawDataOrigin, OnProgressChanged);
        }

        /// <summary>
        /// Throws RenletiaException when Open returns null, and a null progressNotifyFunction means
        /// no progress is reported. Experiments left without any run are dropped before the model
        /// is returned.
        /// </summary>
        public static DataStorageModel LoadDataStorageModel(string filePath, string rawDataOrigin, Action<int> progressNotifyFunction)
        {
            using (DataStorage dataStorage = DataStorage.Open(filePath))
            {
                if (dataStorage == null)
                {
                    throw new RenletiaException("Failed to open datastorage at " + filePath);
                }

                DataStorageModel datastorageModel = new DataStorageModel(dataStorage);

                // Create Result Datastorage
                DataStorage resultDs = DataStorage.Create(TempUtils.GetTempFileName(true));

                // Create Result Datastorage with copy of all mst's
                IList<Tuple<Type, string>> mstGuidAndTypes = dataStorage.GetGuidAndTypeOfMatchingInstances<mMst>("State=0 AND Length(MstTrace)>8 AND Container_Table='tCapillary' ORDER BY UtcStarted");
                // The query keeps MSTs with State 0, a MstTrace longer than 8 and a tCapillary
                // container, ordered by UtcStarted. Every run save goes into this single
                // transaction, and an exception inside the loop skips CommitTransaction, so
                // nothing is committed.
                using (TransactionScope ts = resultDs.BeginTransaction())
                {
                    int callCounter = 0; // just a counter for the progress bar
                    foreach (var tuple in mstGuidAndTypes)
                    {
                        if (progressNotifyFunction != null)
                        {
                            // Reports the percentage of items done before this one. With 4 MSTs
                            // the callback gets 0, 25, 50 and 75, never 100. An empty list never
                            // enters the loop, so Count is never zero here.
                            progressNotifyFunction(callCounter++ * 100 / mstGuidAndTypes.Count);
                        }
                        // Load mst from original datastorage to create an MSTModel
                        mMst rawMst = dataStorage.Load<mMst>(tuple.Item2, tuple.Item1);
                        aBase topmostAction = rawMst.GetTopmostAction();
                        var topmostExperimentEntity = dataStorage.GetObjWithRefToGivenObj<ExperimentBaseEntity>(topmostAction, "TopmostAction")
                                                        .SingleOrDefault();
                        // MSTs whose experiment entity is marked deleted are skipped entirely.
                        // SingleOrDefault throws if more than one entity references the action.
                        if (topmostExperimentEntity != null && topmostExperimentEntity.IsDeleted)
                        {
                            continue;
                        }

                        MSTModel mstModel = MSTModel.CreateFromRawMst(rawMst);
                        if (mstModel == null)
                        {
                            // If the mstmodel generation fails with "valid" inputs, try it again
                            mstModel = MSTModel.CreateFromRawMst(rawMst);
                            if (mstModel == null)
                            {
                                continue;
                            }
                        }


                        // detect if rawMst belongs to a new run
                        tContainer topMostContainer = rawMst.Container.GetTopmostParentContainer();
                        // Experiments are matched by the SqlId of the topmost container, so every
                        // MST that resolves to the same topmost container joins the same
                        // experiment.
                        ExperimentModel currentExperiment = datastorageModel.Experiments.FirstOrDefault(e => e.GuidOfCorrespondingTopmostContainer == topMostContainer.SqlId);
                        if (currentExperiment == null)
                        {
                            string experimentName = topmostExperimentEntity?.Name ?? topMostContainer.Caption;
                            // The name falls back to the container caption when there is no
                            // entity, and the info is then null. For example, IndexOnParentProject
                            // 3 gives "(<type text>, #03)".
                            string experimentInfo = topmostExperimentEntity != null ? string.Format("({0}, #{1:D2})", ExperimentTypeNameHelper.ExperimentTypeToString(topmostExperimentEntity.ExperimentType), topmostExperimentEntity.IndexOnParentProject) : null;
                            currentExperiment = new ExperimentModel(topMostContainer, experimentName, experimentInfo, topmostExperimentEntity?.IndexOnParentProject);
                            datastorageModel.Experiments.Add(currentExperiment);
                        }
                        // try appending the mst to an already created run
                        RunModel currentRun = currentExperiment.Runs.LastOrDefault(currentRunModel => currentRunModel.TryToAppendRawMst(mstModel));

                        // create a new run, because mstModel wasn't able to append to an existing one
                        if (currentRun == null)
                        {
                            string defaultRunName;
                            Annotation topmostAnnotation =
                                rawMst.Container.Annotations.SingleOrDefault(
                                    annotation =>
                                    annotation.AnnotationRole.SqlId == "TopmostAction");
                            // With both an entity and a TopmostAction annotation, an
                            // ExpertModeEntity uses the annotation caption and any other entity
                            // uses its own name, e.g. "Name (#03)".
                            if (topmostExperimentEntity != null && topmostAnnotation != null)
                            {
                                defaultRunName =
                                    string.Format("{0} (#{1:D2})",
                                    topmostExperimentEntity is ExpertModeEntity
                                        ? topmostAnnotation.Caption
                                        : topmostExperimentEntity.Name, topmostExperimentEntity.IndexOnParentProject);
                            }
                            else
                            {
                                // A new experiment added as the second one gives "Run #01 of
                                // Experiment #02". The experiment number is the current total
                                // count of experiments, not that experiment's own position in the
                                // list.
                                defaultRunName =
                                    string.Format(CultureInfo.InvariantCulture, "Run #{0:D2} of Experiment #{1:D2}",
                                    currentExperiment.Runs.Count + 1, datastorageModel.Experiments.Count);
                            }
                            currentRun = RunModel.CreateFromMSTModel(mstModel, rawDataOrigin, defaultRunName);

                            // A failed run creation skips the MST but leaves any newly added
                            // experiment in the list. The RemoveAll after the loop drops such
                            // experiments if they end up with no runs.
                            if (currentRun == null)
                            {
                                continue;
                            }

                            currentExperiment.AddRun(currentRun);
                        }

                        Trace.Assert(currentRun != null);

                        //store or modify current run
                        currentRun.Save(ts, null, 0);
                    }

                    ts.CommitTransaction();
                }
                datastorageModel.Experiments.RemoveAll(exp => exp.Runs.Count == 0);
                return datastorageModel;
            }
        }

        public event ProgressChangedEventHandler ProgressChanged;
        /// <summary>
        /// Passed as the progress callback by the instance loaders. On the async path it runs on
        /// the thread pool thread, so ProgressChanged handlers are invoked there.
        /// </summary>
        protected virtual void OnProgressChanged(int percentage)
        {
            ProgressChangedEventHandler handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, new ProgressChangedEventArgs(percentage, null));
            }
        }

        public static Task<DataStorageModel> LoadDataStorageModelAsync(string filePath, string rawDataOrigin, Action<int> progressNotifyFunction)
        {
            // Wraps the synchronous loader in Task.Run, so exceptions surface when the task is
            // awaited.
            return Task.Run(() => LoadDataStorageModel(filePath, rawDataOrigin, progressNotifyFunction));
        }
    }
}
