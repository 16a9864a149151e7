/*
 * Wraps one stored file path for display and derives the name, folder and last write time from it
 * on every read; the path is set once, by the constructor.
 */
using System;
using System.IO;
using BrinoZo;

namespace LanbeLix
{
    public class MostRecentlyUsedItemViewModel : ObservableObject
    {
        private string _pathToFile;

        public MostRecentlyUsedItemViewModel(string pathToFile)
        {
            this.PathToFile = pathToFile;
        }

        public string PathToFile
        {
            get { return this._pathToFile; }
            private set
            {
                if (this._pathToFile != value)
                {
                    this._pathToFile = value;
                }
            }
        }

        /// <summary>
        /// For a path such as C:\Docs\report.txt this gives "report", and FilePath gives "C:\Docs".
        /// </summary>
        public string FileName
        {
            get { return Path.GetFileNameWithoutExtension(this.PathToFile); }
        }

        public string FilePath
        {
            get { return Path.GetDirectoryName(this.PathToFile); }
        }

        public DateTime LastEdit
        {
            get { return File.GetLastWriteTime(this.PathToFile).ToLocalTime(); }
        }
    }
}
