namespace CaldaLio
{
	/// <summary>
	/// Two dimensional point in time - fluorescence space
	/// </summary>
	public struct TPPoint2 {

		/// <summary>
		/// Time coordinate, set from the constructor's x argument.
		/// </summary>
		public double t;
		public double f;

		public TPPoint2(double x, double y)
		{
			this.t = x;
			this.f = y;
		}
	} //TPPoint2
}
