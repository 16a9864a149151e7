/*
 * Holds, for each fit equation model, the objects created for it (an enabled-state wrapper, a
 * curve data series builder and a chart series view model) and releases them together. Entries are
 * added with RegisterFitEquationModel and removed with UnregisterFitEquationModel, which disposes
 * the wrapper and the builder. Dispose releases the collection-changed helper and then the wrapper
 * and builder of every entry still held.
 */
namespace AffinityAnalysis.ViewModel
{
    #region U S I N G S

    using System;
    using System.Collections.Generic;
    using LanveRo.Model.Fitting;
    using BrinoZo;
    using LanbeLix.SciChart;
    using AffinityAnalysis.ViewModel.Charts;
    using AffinityAnalysis.ViewModel.DoseResponseFit;

    #endregion

    /// <summary>
    /// Object that contains all the instances shared between the <see cref="MergeSetModel" /> and the
    /// <see cref="MergeSetViewModel" />. There is a new instance of this class each time we select another analysis from the
    /// modulus.
    /// </summary>
    /// <remarks>
    /// The properties of this class are used from the <see cref="MergeSetViewModel" />.
    /// </remarks>
    public class MergeSetAssociatedDataToDispose : IDisposable
    {
        #region P U B L I C   P R O P E R T I E S

        /// <summary>
        /// Keyed by model: Item1 is the enabled wrapper, Item2 the curve builder and Item3 the
        /// chart series; only Item1 and Item2 are disposed by this class.
        /// </summary>
        public readonly Dictionary<FitEquationBaseModel, Tuple<FitEquationEnabledStateWrapper, FittingCurveDataSeriesBuilder, INTRenderableSeriesViewModel>> FitEquationModelRelatedData = new Dictionary<FitEquationBaseModel, Tuple<FitEquationEnabledStateWrapper, FittingCurveDataSeriesBuilder, INTRenderableSeriesViewModel>>();

        public NotifyCollectionChangedHelper<FitEquationBaseModel> FitEquationsNotifyCollectionChangedHelper { get; set; }

        #endregion

        #region P U B L I C   M E T H O D S

        public void RegisterFitEquationModel(FitEquationBaseModel fitEquationModel, FitEquationEnabledStateWrapper enabledWrapper, FittingCurveDataSeriesBuilder curveDataSeriesBuilder, INTRenderableSeriesViewModel chartSeries)
        {
            // Indexer assignment, so registering the same model twice overwrites the earlier tuple
            // instead of throwing.
            FitEquationModelRelatedData[fitEquationModel] = Tuple.Create(enabledWrapper, curveDataSeriesBuilder, chartSeries);
        }

        public void UnregisterFitEquationModel(FitEquationBaseModel fitEquationModel)
        {
            // The indexer throws KeyNotFoundException for a model that was never registered or was
            // already removed.
            Tuple<FitEquationEnabledStateWrapper, FittingCurveDataSeriesBuilder, INTRenderableSeriesViewModel> fitEquationModelRelatedData = FitEquationModelRelatedData[fitEquationModel];
            fitEquationModelRelatedData.Item1.Dispose();
            fitEquationModelRelatedData.Item2.Dispose();
            FitEquationModelRelatedData.Remove(fitEquationModel);
        }

        public INTRenderableSeriesViewModel GetChartSeriesViewModelOfFitCurve(FitEquationBaseModel fitEquationModel)
        {
            return FitEquationModelRelatedData[fitEquationModel].Item3;
        }

        #endregion

        #region I M P L E M E N T S   I D I S P O S A B L E

        public void Dispose()
        {
            // FitEquationsNotifyCollectionChangedHelper must be set before Dispose is called,
            // otherwise this call throws NullReferenceException.
            FitEquationsNotifyCollectionChangedHelper.Dispose();

            foreach (Tuple<FitEquationEnabledStateWrapper, FittingCurveDataSeriesBuilder, INTRenderableSeriesViewModel> tuple in FitEquationModelRelatedData.Values)
            {
                tuple.Item1.Dispose();
                tuple.Item2.Dispose();
            }
        }

        #endregion
    }
}
