namespace LanveRo.Model.Types
{
    /// <summary>
    /// Pair of values
    /// </summary>
    /// <typeparam name="Xtype">Type of first item</typeparam>
    /// <typeparam name="Ytype">Type of second item</typeparam>
    public class XyPoint<Xtype, Ytype>
    {
        /// <summary>
        /// Public mutable fields; the constructor is the only initialisation point.
        /// </summary>
        public Xtype X;
        public Ytype Y;


        public XyPoint(Xtype x, Ytype y)
        {
            X = x;
            Y = y;
        }

    }
}
