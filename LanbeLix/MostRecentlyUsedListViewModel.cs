/*
 * Presents the first entries of an MRUManager list as item view models, which may be fewer than
 * the manager holds. MRUCollection builds a new list on every read. AddToMru therefore forwards to
 * the manager and then raises PropertyChanged for it, which makes bindings fetch a fresh list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrinoZo;

namespace LanbeLix
{
    public class MostRecentlyUsedListViewModel : ObservableObject
    {
        private readonly int _maxMRULength;
        private readonly MRUManager _mruManager;

        public MostRecentlyUsedListViewModel(int maxShownMruLength, MRUManager mruManager)
        {
            this._maxMRULength = maxShownMruLength;
            this._mruManager = mruManager;
        }

        public List<MostRecentlyUsedItemViewModel> MRUCollection
            =>
                new List<MostRecentlyUsedItemViewModel>(
                    this._mruManager.ListOfMostRecentlyUsedFiles.Take(this._maxMRULength)
                        .Select(x => new MostRecentlyUsedItemViewModel(x)));

        public void AddToMru(string pathToFile)
        {
            if (!File.Exists(pathToFile))
            {
                return;
            }

            this._mruManager.AddToMru(pathToFile);

            this.RaisePropertyChanged(() => this.MRUCollection);
        }
    }
}
