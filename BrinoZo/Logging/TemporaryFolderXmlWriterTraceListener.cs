/*
 * An XML trace listener that writes into the temp folder. The file name comes from
 * TempUtils.InsertTimestamp, given the format and a timestamp fixed per type. The file is opened
 * with CreateNew, so opening fails if a file of that name already exists.
 */
using System.Diagnostics;
using System.IO;
using BrinoZo.IO;

namespace BrinoZo.Logging
{
    public class TemporaryFolderXmlWriterTraceListener : XmlWriterTraceListener
    {
        public TemporaryFolderXmlWriterTraceListener(string filenameFormat)
            : base(CreateRollingFileStream(filenameFormat))
        {
        }

        public TemporaryFolderXmlWriterTraceListener(string filenameFormat, string name)
            : base(CreateRollingFileStream(filenameFormat), name)
        {
        }

        private static RollingFileStream CreateRollingFileStream(string path)
        {
            return new RollingFileStream(path);
        }

        /// <summary>
        /// This is set once when the type initializes, so every listener of this type in the
        /// process shares it.
        /// </summary>
        private static readonly System.DateTime _timestamp = System.DateTime.UtcNow;

        private class RollingFileStream : FileStream
        {
            private const string FileNameSuffix = "_History";
            private const int MaximumSize = 5 * 1024 * 1024; // 5 MB

            private readonly string _filenameFormat;

            public RollingFileStream(string filenameFormat)
                : base(Path.Combine(TempUtils.GetTempPath(), TempUtils.InsertTimestamp(filenameFormat, TemporaryFolderXmlWriterTraceListener._timestamp)), FileMode.CreateNew)
            {
                _filenameFormat = filenameFormat;
            }

            public override void Write(byte[] array, int offset, int count)
            {
                // The size is checked before the write, so the file can pass 5,242,880 bytes by
                // one write. At position 5,242,879, a 1,000-byte write still goes in, and the
                // rollover happens on the next call.
                if (Position >= MaximumSize)
                {
                    // The flush comes first so the copy holds every byte written so far. Overwrite
                    // is true, so only the most recent history chunk is kept.
                    Flush();

                    var historyFilename = Path.Combine(TempUtils.GetTempPath(), TempUtils.InsertTimestamp(_filenameFormat, TemporaryFolderXmlWriterTraceListener._timestamp, FileNameSuffix));

                    File.Copy(Name, historyFilename, true);
                    SetLength(0);
                }

                base.Write(array, offset, count);
            }
        }
    }
}
