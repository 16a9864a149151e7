/*
 * Holds one alert as a name, a description and an alert type, each backed by a field and paired
 * with its own change event. Every setter compares the new value with the stored one. Only when
 * they differ does it store the value and call the matching protected virtual On...Changed method,
 * which raises the event with empty arguments. Assigning the same value again raises nothing; for
 * the strings this is a comparison of text.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace LanbeLix.Alerts
{
    public class AlertElement
    {
        private string _name;

        public event EventHandler NameChanged;
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnNameChanged();
                }
            }
        }

        /// <summary>
        /// Subclasses can override this to react to a name change, but they must call the base to
        /// keep the event firing.
        /// </summary>
        protected virtual void OnNameChanged()
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot leave a null to invoke.
            EventHandler handler = NameChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private string _Description;

        public event EventHandler DescriptionChanged;
        public string Description
        {
            get { return _Description; }
            set
            {
                if (_Description != value)
                {
                    _Description = value;
                    OnDescriptionChanged();
                }
            }
        }

        protected virtual void OnDescriptionChanged()
        {
            EventHandler handler = DescriptionChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private AlertType _AlertType;

        public event EventHandler AlertTypeChanged;
        public AlertType AlertType
        {
            get { return _AlertType; }
            set
            {
                if (_AlertType != value)
                {
                    _AlertType = value;
                    OnAlertTypeChanged();
                }
            }
        }

        protected virtual void OnAlertTypeChanged()
        {
            EventHandler handler = AlertTypeChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

    }
}
