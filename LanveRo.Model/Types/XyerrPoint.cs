using System;

namespace LanveRo.Model.Types
{
    /// <summary>
    /// Pair of values
    /// </summary>
    /// <typeparam name="Xtype">Type of first item</typeparam>
    /// <typeparam name="Ytype">Type of second item</typeparam>
    public class XyerrPoint<Xtype, Ytype, ERRtype>
    {

        /// <summary>
        /// Public fields, so copies share changes when the point is passed as a reference type.
        /// </summary>
        public Xtype X;
        public Ytype Y;
        public ERRtype Err;

        /// <summary>
        /// Not set by any member of this list type.
        /// </summary>
        public uint n;

        public XyerrPoint() { }

    }
}
