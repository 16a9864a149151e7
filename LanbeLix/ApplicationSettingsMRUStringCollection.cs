/*
 * Exposes one StringCollection-typed settings property, found by name through reflection, as a
 * read/write value with a change event. Reads go straight to the settings object. Each write
 * stores the new collection, saves all settings, and then raises ValueChanged, so listeners hear
 * of a change only after it is persisted.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using BrinoZo.PropertyWrapper;

namespace LanbeLix
{
    public class ApplicationSettingsMRUStringCollection : IPropertyWrapper<StringCollection>
    {
        private readonly ApplicationSettingsBase _applicationSettings;
        private readonly PropertyInfo _propInfoPersistentStringCollection;

        public ApplicationSettingsMRUStringCollection(ApplicationSettingsBase applicationSettings, string nameOfStringCollection)
        {
            this._applicationSettings = applicationSettings;
            this._applicationSettings = applicationSettings;
            // The lookup needs both the name and a StringCollection property type, so a property
            // with that name but another type is not matched.
            this._propInfoPersistentStringCollection = this._applicationSettings.GetType()
                .GetProperty(nameOfStringCollection, typeof (StringCollection));
        }

        public StringCollection Value
        {
            get { return this._propInfoPersistentStringCollection.GetValue(this._applicationSettings) as StringCollection; }
            set
            {
                this._propInfoPersistentStringCollection.SetValue(this._applicationSettings, value);
                this._applicationSettings.Save();
                this.OnValueChanged();
            }
        }

        public event EventHandler ValueChanged;

        protected virtual void OnValueChanged()
        {
            var handler = this.ValueChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
