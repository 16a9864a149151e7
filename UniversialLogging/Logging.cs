/*
 * Keeps one static ASCII writer on a fixed log file. Open closes the current writer and makes a
 * new one, which empties the file. Close flushes and then closes it, and only the close step's
 * errors are swallowed.
 */
using System;
using System.Text;
using System.IO;

namespace UniversialLogging
{
   public class Logging
    {
        /// <summary>
        /// Append is false, so the file is emptied when the class is first used.
        /// </summary>
        static StreamWriter LogingStream = new StreamWriter(@"c:\x\LogMeA.txt",false,Encoding.ASCII);
        public static void Close()
        {
            // Flush sits outside the try, so an error here reaches the caller.
            LogingStream.Flush();
            try
            {
                LogingStream.Close();
            }
            catch (Exception )
            {}
        }
        public static void Open()
        {
            try
            {
                LogingStream.Flush();
                LogingStream.Close();
            }
            catch (Exception )
            {}
            try
            {
                LogingStream = new StreamWriter( @"c:\x\LogMeA.txt", false, Encoding.ASCII);
                LogingStream.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception )
            {}
        }
}
}
