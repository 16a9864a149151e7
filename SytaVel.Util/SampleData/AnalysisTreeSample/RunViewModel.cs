/*
 * Models a three-level sample tree for binding: an AnalysisSetViewModel holds MergeSetViewModels,
 * each of those holds RunViewModels, and each run holds PointViewModels. Every property setter
 * stores the new value and calls OnPropertyChanged from ViewModelBase with the property's name
 * only when the value differs, so assigning an equal value produces no notification. Constructors
 * leave all collections null, so whoever builds the tree must assign each collection before adding
 * children.
 */
using System;
using System.Windows.Media;
using System.Collections.ObjectModel;
using SytaVel.Util.Util;

namespace SytaVel.Util.SampleData.AnalysisTreeSample
{
    public class RunViewModel : ViewModelBase
    {
        private string name;


	    public string Name
	    {
            get { return name; }
		    set 
		    { 
                // String != compares content, so setting an equal string built elsewhere does not
                // notify.
                if (value != name)
                {
                    name = value;
                    this.OnPropertyChanged("Name");
                } 
		    }
	    }

        private ImageSource image;
        public ImageSource Image
        {
            get { return image; }
            set
            {
                // ImageSource and Object values are compared by reference here, so a different
                // instance that looks the same still notifies.
                if (value != image)
                {
                    image = value;
                    this.OnPropertyChanged("Image");
                }
            }
        }

        private Object additionalHeader;
        public Object AdditionalHeader
        {
            get { return additionalHeader; }
            set
            {
                if (value != additionalHeader)
                {
                    additionalHeader = value;
                    this.OnPropertyChanged("AdditionalHeader");
                }
            }
        }
  
        /// <summary>
        /// The setter only fires when the whole collection is replaced; adding or removing points
        /// changes the existing ObservableCollection, which reports through its own
        /// CollectionChanged event instead.
        /// </summary>
        private ObservableCollection<PointViewModel> points;
        public ObservableCollection<PointViewModel> Points
        {
            get { return points; }
            set
            {
                if (value != points)
                {
                    points = value;
                    this.OnPropertyChanged("Points");
                }
            }
        }
        
        public RunViewModel(){ }
    }

    /// <summary>
    /// Sits between analysis sets and runs; it has the same Name, Image and AdditionalHeader shape
    /// as a run but holds runs instead of points.
    /// </summary>
    public class MergeSetViewModel : ViewModelBase
    {
        private string name;


        

	    public string Name
	    {
            get { return name; }
		    set 
		    { 
                if (value != name)
                {
                    name = value;
                    this.OnPropertyChanged("Name");
                } 
		    }
	    }

        private ImageSource image;
        public ImageSource Image
        {
            get { return image; }
            set
            {
                if (value != image)
                {
                    image = value;
                    this.OnPropertyChanged("Image");
                }
            }
        }

        private Object additionalHeader;
        public Object AdditionalHeader
        {
            get { return additionalHeader; }
            set
            {
                if (value != additionalHeader)
                {
                    additionalHeader = value;
                    this.OnPropertyChanged("AdditionalHeader");
                }
            }
        }
  
        private ObservableCollection<RunViewModel> runs;
        public ObservableCollection<RunViewModel> Runs
        {
            get { return runs; }
            set
            {
                if (value != runs)
                {
                    runs = value;
                    this.OnPropertyChanged("Runs");
                }
            }
        }

        public MergeSetViewModel() { }
     }

    /// <summary>
    /// Root of the tree; unlike the lower levels it has no Image property.
    /// </summary>
    public class AnalysisSetViewModel : ViewModelBase
    {
        private string name;
	    public string Name
	    {
            get { return name; }
		    set 
		    { 
                if (value != name)
                {
                    name = value;
                    this.OnPropertyChanged("Name");
                } 
		    }
	    }

        private ObservableCollection<MergeSetViewModel> mergeSets;
        public ObservableCollection<MergeSetViewModel> MergeSets
        {
            get { return mergeSets; }
            set
            {
                if (value != mergeSets)
                {
                    mergeSets = value;
                    this.OnPropertyChanged("MergeSets");
                }
            }
        }

        
        private Object additionalHeader;
        public Object AdditionalHeader
        {
            get { return additionalHeader; }
            set
            {
                if (value != additionalHeader)
                {
                    additionalHeader = value;
                    this.OnPropertyChanged("AdditionalHeader");
                }
            }
        }

        public AnalysisSetViewModel() { }
    }
}
