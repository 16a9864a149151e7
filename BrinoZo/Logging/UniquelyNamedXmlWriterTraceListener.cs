/*
 * An XML trace listener whose file path is the format passed through TempUtils.InsertTimestamp
 * with a timestamp fixed once per type. The path is not combined with the temp folder here, and
 * there is no size rollover. CreateNew makes construction fail if the file already exists.
 */
using System.Diagnostics;
using System.IO;
using BrinoZo.IO;

namespace BrinoZo.Logging
{
    public class UniquelyNamedXmlWriterTraceListener : XmlWriterTraceListener
    {
        public UniquelyNamedXmlWriterTraceListener(string filenameFormat)
            : base(CreateUniquelyNamedFileStream(filenameFormat))
        {
        }

        public UniquelyNamedXmlWriterTraceListener(string filenameFormat, string name)
            : base(CreateUniquelyNamedFileStream(filenameFormat), name)
        {
        }

        private static UniquelyNamedFileStream CreateUniquelyNamedFileStream(string path)
        {
            return new UniquelyNamedFileStream(path);
        }

        private static readonly System.DateTime _timestamp = System.DateTime.UtcNow;

        private class UniquelyNamedFileStream : FileStream
        {
            public UniquelyNamedFileStream(string filenameFormat)
                : base(TempUtils.InsertTimestamp(filenameFormat, UniquelyNamedXmlWriterTraceListener._timestamp), FileMode.CreateNew)
            {
            }
        }
    }
}
