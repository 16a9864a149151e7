/*
 * Dialog that shows an unhandled exception as text and lets the user agree to send it. The caller
 * sets its properties before ShowDialog, and they notify bindings through PropertyChanged.
 * ExceptionText is computed on each read, so the setters of ExceptionObject and MachineName also
 * raise a change for it. The button sets DialogResult to true, which the caller reads as consent.
 * After the first location change, any move not made by the centring behaviour switches automatic
 * centring off.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.ComponentModel;

namespace LanbeLix.ApplicationUI
{
    /// <summary>
    /// Interaction logic for ExceptionUnhandledWindow.xaml
    /// </summary>
    public partial class ExceptionUnhandledWindow : INotifyPropertyChanged
    {
        private Exception _exceptionObject;
        private string _machineName;
        private string _applicationName = "";
        private bool _dontSendIsEnabled;
        private string _dontSendTooltip;

        public ExceptionUnhandledWindow()
        {
            InitializeComponent();
        }

        public Exception ExceptionObject
        {
            get { return _exceptionObject; }
            set
            {
                if (_exceptionObject != value)
                {
                    _exceptionObject = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged("ExceptionText");
                }
            }
        }

        public string ApplicationName
        {
            get { return _applicationName; }
            set
            {
                if (_applicationName != value)
                {
                    _applicationName = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string MachineName
        {
            get { return _machineName; }
            set
            {
                if (_machineName != value)
                {
                    _machineName = value;
                    RaisePropertyChanged();
                    RaisePropertyChanged("ExceptionText");
                }
            }
        }

        public bool DontSendIsEnabled
        {
            get { return _dontSendIsEnabled; }
            set
            {
                if (_dontSendIsEnabled != value)
                {
                    _dontSendIsEnabled = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string DontSendTooltip
        {
            get { return _dontSendTooltip; }
            set
            {
                if (_dontSendTooltip != value)
                {
                    _dontSendTooltip = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string ExceptionText
        {
            get { return BuildExceptionText(); }
        }

        /// <summary>
        /// Produces, for example, a 'Machine: X' line, a 'Version: v' line and then the exception's
        /// ToString text. The machine line is left out when the name is null or empty, and the
        /// exception part when there is none.
        /// </summary>
        private string BuildExceptionText()
        {
            var strBld = new StringBuilder();
            if (!string.IsNullOrEmpty(MachineName))
            {
                strBld.AppendLine(string.Format("Machine: {0}", MachineName));
            }
            strBld.AppendLine(string.Format("Version: {0}", BrinoZo.PrettyVersion.GetPrettyVersion()));

            if (ExceptionObject != null)
            {
                strBld.Append(ExceptionObject);
            }
            return strBld.ToString();
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Makes ShowDialog return true; closing the window any other way yields a result other
            // than true.
            DialogResult = true;
            Close();
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// an argument.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        private void ExceptionUnhandledWindow_OnLocationChanged(object sender, EventArgs e)
        {
            if (!IsLoaded) return; //Happens at the startup when IsLoaded is False.
            if (CenterOnSizeChangeBehaviour.GetIsRelocatingWindow(this)) return;
            // Tag works as a first-move marker: the first counted location change is the window's
            // own placement and only sets it, while any later one is a user move.
            if (Tag == null)
            {
                Tag = new object();
            }
            else
            {
                //Turn off behaviour when window is moved manually by user.
                CenterOnSizeChangeBehaviour.SetCenterOnSizeChange(this, false);
            }
        }
    }
}
