namespace BrinoZo.Logging
{
    /// <summary>
    /// Fixed event numbers written to logs; changing a value breaks matching against existing logs.
    /// </summary>
    public static class LogIDs
    {
        /// <summary>
        /// No id specified
        /// </summary>
        public const int None = 0;

        /// <summary>
        /// Start of activity logging
        /// </summary>
        public const int ActivityStart = 1011;

        /// <summary>
        /// Stop of activity logging
        /// </summary>
        public const int ActivityStop = 1012;



        /// <summary>
        /// Transfer activity in
        /// </summary>
        public const int ActivityTransferIn = 1021;


        /// <summary>
        /// Transfer activity back out
        /// </summary>
        public const int ActivityTransferBack = 1022;


        /// <summary>
        /// Usage data logging
        /// </summary>
        public const int Usage = 2000;
    }
}
