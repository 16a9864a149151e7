using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel;
using BrinoZo;

namespace LanveRo.Model.PipelineModel
{
    /// <summary>
    /// Represents dose response series model. Takes a list of assays (MstModels) as inputs, 
    /// evaluates the dose response series curve and provides in in DoseResponseCurveComputationNode
    /// </summary>
    public class DoseResponseSeriesModel
    {
        /// <summary>
        /// Computation node for the resulting dose response curve.
        /// </summary>
        public readonly ComputationNode<List<DoseResponsePointValue>> DoseResponseCurveComputationNode;

        /// <summary>
        /// List of assays passed in. It is the main input of the pipeline. 
        /// </summary>
        public IReadOnlyList<MSTModel> MSTModels { get { return _mstModelsReadOnly; } }

        /// <summary>
        /// Reference to a computation node given by params evaluator.
        /// Ff the params evaluator is changed, the computation node needs to be removed.
        /// </summary>
        private IComputationNode<List<DoseResponsePointValue>> _doseResponseNodeFromEvaluator = null;
        private readonly object _lockListOfMstModels = new object();
        private readonly RangeObservableCollection<MSTModel> _mstModels = new RangeObservableCollection<MSTModel>();
        private readonly IReadOnlyList<MSTModel> _mstModelsReadOnly;
        private IResponseEvaluatorModel _responseEvaluatorModel;


        public DoseResponseSeriesModel()
        {
            _mstModelsReadOnly = new ReadOnlyRangeObservableCollection<MSTModel>(_mstModels);

            // we do not need more trigger if this is enough for us.
            var triggers = new[]
            {
                new BrinoZo.PropertyWrapper.NotifyPropertyChangedEventWrapper<int>(_mstModels, () => _mstModels.Count),
            };
            var inputs = new List<DoseResponsePointValue>();
            DoseResponseCurveComputationNode = new ComputationNode<List<DoseResponsePointValue>>(
                async () => await ComputeDoseResponseSeries(),
                triggers,
                inputs);
        }

        /// <summary>
        /// Assigns the params evaluator only switching it can change the result.
        /// </summary>
        public IResponseEvaluatorModel ResponseEvaluatorModel
        {
            get { return _responseEvaluatorModel; }
            set
            {
                // Registration moves with the evaluator, so the old one stops tracking these
                // models before the new one starts.
                if (value != _responseEvaluatorModel)
                {
                    // unregister mst models from current evaluator model
                    if (_responseEvaluatorModel != null)
                        _responseEvaluatorModel.UnregisterMstModels(_mstModels);

                    // change the evaluator model
                    _responseEvaluatorModel = value;

                    // register mst models from current evaluator model
                    if (_responseEvaluatorModel != null)
                        _responseEvaluatorModel.RegisterMstModels(_mstModels);

                    // gets ref on the new model computation node
                    UpdateEvaluatorComputationNode();
                }
            }
        }

        private async Task<List<DoseResponsePointValue>> ComputeDoseResponseSeries()
        {
            // A local copy is taken so a concurrent UpdateEvaluatorComputationNode cannot null the
            // field between the check and the use.
            var doseResponseNodeFromEvaluator = _doseResponseNodeFromEvaluator;
            if (doseResponseNodeFromEvaluator != null)
            {
                var curve = await doseResponseNodeFromEvaluator.GetOrComputeValueAsync().ConfigureAwait(false);
                // NaN and infinite responses are dropped so the curve holds only plottable points.
                return curve.Where(p => !double.IsNaN(p.Response) && !double.IsInfinity(p.Response)).ToList();
            }
            // With no evaluator or no models, the result is an empty curve and not null.
            return new List<DoseResponsePointValue>();
        }

        public void AddMSTToSeries(MSTModel mstModel)
        {
            AddMSTToSeries(new[] { mstModel });
        }

        public void AddMSTToSeries(IEnumerable<MSTModel> mstModels)
        {
            var newItems = (mstModels as IList<MSTModel>) ?? mstModels.ToList();
            lock (_lockListOfMstModels)
            {
                // Except skips models that are already in the series and also drops duplicates
                // within the batch, so each model is stored once.
                _mstModels.Add(newItems.Except(_mstModels).ToList());
            }

            // All of newItems is registered with the evaluator, including models that were already
            // in the series.
            if (_responseEvaluatorModel != null)
                _responseEvaluatorModel.RegisterMstModels(newItems);

            // The evaluator node is always rebuilt, because it was created from a snapshot of the
            // earlier list.
            UpdateEvaluatorComputationNode();
        }

        private void UpdateEvaluatorComputationNode()
        {
            // remove current computation node
            if (_doseResponseNodeFromEvaluator != null)
            {
                // The dependency is detached before disposing, so the curve node never depends on
                // a disposed node.
                DoseResponseCurveComputationNode.RemoveDependency(_doseResponseNodeFromEvaluator);
                _doseResponseNodeFromEvaluator.Dispose();
                _doseResponseNodeFromEvaluator = null;
            }

            // add new computation node
            if (_responseEvaluatorModel != null)
            {
                List<MSTModel> mstModels = null;
                lock (_lockListOfMstModels)
                {
                    // The snapshot is taken under the lock so the evaluator gets a stable list
                    // while additions may be running.
                    mstModels = _mstModels.ToList();
                }
                // No evaluator node is created for an empty series, and the curve stays empty.
                if (mstModels.Any())
                {
                    _doseResponseNodeFromEvaluator = _responseEvaluatorModel.CreateDoseResponseSeriesComputationNode(mstModels);
                    DoseResponseCurveComputationNode.AddDependency(_doseResponseNodeFromEvaluator);
                }
            }
        }
    }

}
