/*
 * Holds one sample row or tree node with change-notifying properties for binding; each setter
 * stores and notifies only when the value differs. IsIgnored moves the item between its error
 * group and an "Ignored" group, and IsDetailItem announces itself. Each raises its event before
 * the property notification, so a listening owner has already reacted when views hear of the
 * change. Items nests nodes of the same type to form a tree and stays null for leaves.
 */
using System;
using System.Collections.Generic;

namespace SytaVel.Util.SampleData
{
    public class DataViewModel : Util.ViewModelBase
    {
        #region Fields
        private int id;
        private string name;
        private double age;
        private DataState dataState;
        private bool isValid;
        private DateTime date;
        private TimeSpan time;
        private IEnumerable<string> children;
        private System.Collections.ObjectModel.ObservableCollection<DataViewModel> items;
        private bool isIncluded;
        private string errorState;
        private string groupName;
        private bool isIgnored;
        private bool isDetailItem;
        #endregion


        /// <summary>
        /// Gives the text shown when the item is displayed without a template; null if Name was
        /// never set.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }


        /// <summary>
        /// Raised by IsIgnored after GroupName has been updated.
        /// </summary>
        public event EventHandler<EventArgs> GroupChangedEvent;
        /// <summary>
        /// Raised by IsDetailItem after the new flag is stored, so handlers read the new value.
        /// </summary>
        public event EventHandler<EventArgs> DetailItemChangedEvent;

        /// <summary>
        /// Invokes the given handlers with this item as sender and null, not EventArgs.Empty, as
        /// the arguments, and does nothing when none are attached; handlers must not rely on e.
        /// </summary>
        public void RaiseEvent(EventHandler<EventArgs> eventToInvoke)
        {
            var tmp = eventToInvoke;
            if (tmp != null)
            {
                tmp(this, null);
            }
        }


        #region Public Properties
        public int ID
        {
            get { return id; }
            set 
            { 
                if (value != id)
                { 
                    id = value; 
                    OnPropertyChanged("ID"); 
                } 
            }
        }

        public string Name
        {
            get { return name; }
            set 
            { 
                if (value != name)
                { 
                    name = value; 
                    OnPropertyChanged("Name"); 
                } 
            }
        }

        public double Age
        {
            get { return age; }
            set 
            { 
                if (value != age)
                { 
                    age = value; 
                    OnPropertyChanged("Age"); 
                } 
            }
        }

        public DataState State
        {
            get { return dataState; }
            set 
            { 
                if (value != dataState)
                { 
                    dataState = value; 
                    OnPropertyChanged("State"); 
                } 
            }
        }

        public bool IsValid
        {
            get { return isValid; }
            set 
            { 
                if (value != isValid)
                { 
                    isValid = value;
                    OnPropertyChanged("IsValid"); 
                } 
            }
        }

        public DateTime Date
        {
            get { return date; }
            set 
            { 
                if (value != date)
                { 
                    date = value; 
                    OnPropertyChanged("Date"); 
                } 
            }
        }

        public TimeSpan Time
        {
            get { return time; }
            set 
            { 
                if (value != time)
                {
                    time = value; 
                    OnPropertyChanged("Time"); 
                } 
            }
        }

        /// <summary>
        /// Compared by reference, so assigning a different sequence with the same strings still
        /// notifies.
        /// </summary>
        public IEnumerable<string> Children
        {
            get { return children; }
            set 
            { 
                if (value != children)
                { 
                    children = value; 
                    OnPropertyChanged("Children"); 
                } 
            }
        }

        /// <summary>
        /// Null for leaves; adding children raises the collection's own change events, not a
        /// notification for Items.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<DataViewModel> Items
        {
            get { return items; }
            set 
            { 
                if (value != items)
                { 
                    items = value; 
                    OnPropertyChanged("Items"); 
                } }
        }

        public bool IsIncluded
        {
            get { return isIncluded; }
            set 
            { 
                if (value != isIncluded)
                { 
                    isIncluded = value;
                    OnPropertyChanged("IsIncluded"); 
                } 
            }
        }

        public string ErrorState
        {
            get { return errorState; }
            set 
            { 
                if (value != errorState)
                { 
                    errorState = value;
                    OnPropertyChanged("ErrorState"); 
                } 
            }
        }

        /// <summary>
        /// The value GroupedSampleData groups by; IsIgnored overwrites it.
        /// </summary>
        public string GroupName
        {
            get { return groupName; }
            set
            {
                if (value != groupName)
                {
                    groupName = value;
                    OnPropertyChanged("GroupName");
                }
            }
        }

        /// <summary>
        /// Example: an item with ErrorState "Error" set to ignored gets GroupName "Ignored", and
        /// clearing it restores "Error"; a GroupName assigned directly in between is lost.
        /// GroupName changes before GroupChangedEvent fires, so the owner regroups under the new
        /// name.
        /// </summary>
        public bool IsIgnored
        {
            get { return isIgnored; }
            set
            {
                if (value != isIgnored)
                {
                    isIgnored = value;
                    if (isIgnored)
                    {
                        GroupName = "Ignored";
                    }
                    else
                    {
                        GroupName = ErrorState;
                    }
                    RaiseEvent(GroupChangedEvent);
                    OnPropertyChanged("IsIgnored");
                }
            }
        }

        /// <summary>
        /// The owner's handler may clear the flag on another item during this call, so when
        /// PropertyChanged for IsDetailItem goes out here, the owner's DetailItem already reflects
        /// the change.
        /// </summary>
        public bool IsDetailItem
        {
            get { return isDetailItem; }
            set
            {
                if (value != isDetailItem)
                {
                    isDetailItem = value;
                    RaiseEvent(DetailItemChangedEvent);
                    OnPropertyChanged("IsDetailItem");
                }
            }
        }
        #endregion
    }
}
