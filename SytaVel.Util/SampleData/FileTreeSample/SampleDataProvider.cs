/*
 * Models a sample file tree for binding: a FileViewModel holds ExperimentViewModels, and each
 * experiment holds ResultViewModels carrying an info text, an image and an IsIncluded flag. Each
 * setter stores the value and calls OnPropertyChanged from ViewModelBase with the property name
 * only when the value changes. No constructor creates the collections, so they start null.
 */
using System;
using System.Windows.Media;
using SytaVel.Util.Util;
using System.Collections.ObjectModel;

namespace SytaVel.Util.SampleData.FileTreeSample
{
    public class ExperimentViewModel : ViewModelBase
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

        /// <summary>
        /// Replacing Results notifies through this setter; adding items to the existing collection
        /// does not pass through here and relies on the collection's own change events.
        /// </summary>
        private ObservableCollection<ResultViewModel> results;
        public ObservableCollection<ResultViewModel> Results
        {
            get { return results; }
            set
            {
                if (value != results)
                {
                    results = value;
                    this.OnPropertyChanged("Results");
                }
            }
        }

        public ExperimentViewModel() { }
    }

    public class FileViewModel : ViewModelBase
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

        private ObservableCollection<ExperimentViewModel> experiments;
        public ObservableCollection<ExperimentViewModel> Experiments
        {
            get { return experiments; }
            set
            {
                if (value != experiments)
                {
                    experiments = value;
                    this.OnPropertyChanged("Experiments");
                }
            }
        }

        public FileViewModel() { }
    }


    public class ResultViewModel : ViewModelBase
    {
        private string info;
        public string Info
        {
            get { return info; }
            set
            {
                if (value != info)
                {
                    info = value;
                    this.OnPropertyChanged("Info");
                }
            }
        }

        /// <summary>
        /// Backs the Image property; the setter compares by reference, so assigning another
        /// ImageSource instance always notifies.
        /// </summary>
        private ImageSource iamge;
        public ImageSource Image
        {
            get { return iamge; }
            set
            {
                if (value != iamge)
                {
                    iamge = value;
                    this.OnPropertyChanged("Image");
                }
            }
        }

        private Boolean isIncluded;

        public Boolean IsIncluded
        {
            get { return isIncluded; }
            set
            {
                // Boolean compares by value: the field starts false, so setting true twice
                // notifies only on the first call.
                if (value != isIncluded)
                {
                    isIncluded = value;
                    this.OnPropertyChanged("IsIncluded");
                }
            }
        }

      
        public ResultViewModel() { }
    }

}
