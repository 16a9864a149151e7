/*
 * Keeps an ordered list of recently used file paths, newest first, capped at MaxNumberOfItems and
 * mirrored to a StringCollection held by a property wrapper. The constructor loads the stored list
 * once. AddToMru and RemoveFromMru edit the private collection, and each ends by writing the whole
 * list back through SaveChanges. Callers see the list only through the read-only wrapper.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using BrinoZo;
using BrinoZo.PropertyWrapper;

namespace LanbeLix
{
    public class MRUManager
    {
        private readonly NoResetObservableCollection<string> _listOfMostRecentlyUsedFiles;
        private readonly IPropertyWrapper<StringCollection> _mruListSource;
        public readonly int MaxNumberOfItems;
        public readonly ReadOnlyObservableCollection<string> ListOfMostRecentlyUsedFiles;

        public MRUManager(int maxNumberOfItems, IPropertyWrapper<StringCollection> mruListSource)
        {
            this.MaxNumberOfItems = maxNumberOfItems;
            this._mruListSource = mruListSource;
            this._listOfMostRecentlyUsedFiles = new NoResetObservableCollection<string>();
            this.ListOfMostRecentlyUsedFiles =
                new ReadOnlyObservableCollection<string>(this._listOfMostRecentlyUsedFiles);

            var mruList = mruListSource.Value;
            if (mruList == null)
            {
                return;
            }

            // Stored paths that no longer exist are dropped here, and loading stops once the cap
            // is reached, so older surplus entries are discarded.
            foreach (var i in mruList)
            {
                if (File.Exists(i))
                {
                    this._listOfMostRecentlyUsedFiles.Add(i);
                    if (this._listOfMostRecentlyUsedFiles.Count >= maxNumberOfItems)
                    {
                        break;
                    }
                }
            }
        }

        public void AddToMru(string pathToFile)
        {
            if (!File.Exists(pathToFile))
            {
                return;
            }

            try
            {
                pathToFile = Path.GetFullPath(pathToFile);
            }
            catch (Exception)
            {
                return;
            }

            // Removing any earlier copy first moves a re-opened file to the top instead of listing
            // it twice; this call already saves the shortened list once.
            this.RemoveFromMru(pathToFile);

            // Trims from the end until there is room: with a cap of 3 and [a, b, c], adding d
            // removes c and then gives [d, a, b].
            while (this._listOfMostRecentlyUsedFiles.Count >= this.MaxNumberOfItems)
            {
                this._listOfMostRecentlyUsedFiles.RemoveAt(this._listOfMostRecentlyUsedFiles.Count - 1);
            }

            this._listOfMostRecentlyUsedFiles.Insert(0, pathToFile);

            this.SaveChanges();
        }

        public void RemoveFromMru(string pathToFile)
        {
            if (string.IsNullOrWhiteSpace(pathToFile))
            {
                return;
            }

            string normalizedPathToFile;
            try
            {
                // The input is compared as an upper-cased full path, or as the upper-cased raw
                // input if GetFullPath throws; stored entries are upper-cased as they stand.
                normalizedPathToFile = Path.GetFullPath(pathToFile).ToUpperInvariant();
            }
            catch (Exception)
            {
                normalizedPathToFile = pathToFile.ToUpperInvariant();
            }

            // Loops so that every matching entry is removed, not only the first.
            while (true)
            {
                var existingMruItem =
                    this._listOfMostRecentlyUsedFiles.FirstOrDefault(i => i.ToUpperInvariant().Equals(normalizedPathToFile));
                if (existingMruItem == null)
                {
                    break;
                }

                this._listOfMostRecentlyUsedFiles.Remove(existingMruItem);
            }

            this.SaveChanges();
        }

        private void SaveChanges()
        {
            var newMruCollection = new StringCollection();

            foreach (var item in this._listOfMostRecentlyUsedFiles)
            {
                newMruCollection.Add(item);
            }

            // Always assigns a fresh collection; with ApplicationSettingsMRUStringCollection as
            // the wrapper, this saves the settings and raises ValueChanged.
            this._mruListSource.Value = newMruCollection;
        }
    }
}
