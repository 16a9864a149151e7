namespace PririVik.Renletia.DataModel {
	/// <summary>
	/// Datapoint marked manually as outlier?
	/// </summary>
	public enum ItemIncludanceInAnalysisState { Included = 0, Outlier = 1, InvisibleOutlier }
}
