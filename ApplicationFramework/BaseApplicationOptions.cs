/*
 * Keeps application options. The DirectX flag and the recent-projects list are backed by
 * Settings.Default, while BananaMode and the default software renderer live only in memory, and
 * each setter raises its event only on a real change. The constructor backs up the user config
 * once it loads. On a ConfigurationException it restores that backup, or shuts down a running WPF
 * application if that also fails, and then runs a one-time settings upgrade.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows;
using ApplicationFramework.Properties;
using BrinoZo.PropertyWrapper;
using LanbeLix;
using LanbeLix.SciChart;
using SciChart.Drawing.HighQualityRasterizer;
using SciChart.Drawing.HighSpeedRasterizer;

namespace ApplicationFramework
{
    public class BaseApplicationOptions : IBaseApplicationOptions, IDirectXRenderingSettings
    {
        private const string BackupFileName = "user - backup.config";
        private readonly MRUManager _mruManager;
        private bool _BananaMode;
        private SciChartSoftwareRenderer _defaultSoftwareRenderer;
        
        public BaseApplicationOptions()
        {
            try
            {
                // Used for its FilePath; opening the configuration can itself throw the
                // ConfigurationException handled below.
                var properties = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                // The value is discarded; reading a setting makes Settings load inside the try, so
                // a broken file reaches the catch below instead of failing on a later access.
                var updateNeeded = Settings.Default.UpdateSettings;
                if (File.Exists(properties.FilePath))
                {
                    // Copied only after both loads above succeeded, so the backup is replaced only
                    // by a file that loaded here.
                    File.Copy(properties.FilePath, GetFullBackupName(properties.FilePath), true);
                }
            }
            catch (ConfigurationException exception)
            {
                var configurationException = exception.InnerException as ConfigurationException;
                // The failing file name may be on the exception or on its inner
                // ConfigurationException; if neither has one, an empty string is passed on.
                var filename = exception.Filename ?? (configurationException != null ? configurationException.Filename : "");
                ClearSettingsAndRecoverBackup(filename);
            }
            // applied only on first app start
            if (Settings.Default.UpdateSettings)
            {
                // Upgrade takes values from an earlier version's user settings; clearing the flag
                // and saving stops later starts from running it again over current values.
                Settings.Default.Upgrade();
                Settings.Default.UpdateSettings = false;
                Settings.Default.Save();
            }
            _mruManager = new MRUManager(10, new ApplicationSettingsMRUStringCollection(Settings.Default, "MRUProjects"));
        }

        #region MRUProjects

        public MRUManager MRUProjects
        {
            get { return _mruManager; }
        }

        #endregion

        #region BananaMode

        public event EventHandler BananaModeChanged;

        /// <summary>
        /// Held only in memory, so it starts false on every run.
        /// </summary>
        public bool BananaMode
        {
            get { return _BananaMode; }

            set
            {
                if (_BananaMode == value) return;

                _BananaMode = value;
                OnBananaModeChanged();
            }
        }

        protected virtual void OnBananaModeChanged()
        {
            var handler = BananaModeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion

        #region DirectX

        /// <summary>
        /// Writes straight to Settings.Default and saves at once; comparing through the getter lets
        /// an override's getter decide whether anything changed.
        /// </summary>
        public virtual bool TryToUseDirectX
        {
            get { return Settings.Default.UseDirectX; }

            set
            {
                if (TryToUseDirectX == value) return;

                Settings.Default.UseDirectX = value;
                Settings.Default.Save();

                OnTryToUseDirectXChanged();
            }
        }

        public event EventHandler TryToUseDirectXChanged;
        protected virtual void OnTryToUseDirectXChanged()
        {
            var handler = TryToUseDirectXChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion

        #region DefaultSoftwareRenderer
        /// <summary>
        /// Held only in memory; a change raises DefaultSoftwareRendererTypeChanged before
        /// DefaultSoftwareRendererChanged, since the type is derived from this value.
        /// </summary>
        public SciChartSoftwareRenderer DefaultSoftwareRenderer
        {
            get { return _defaultSoftwareRenderer; }
            set
            {
                if (_defaultSoftwareRenderer == value)
                {
                    return;
                }
                _defaultSoftwareRenderer = value;
                OnDefaultSoftwareRendererChanged();
            }
        }
        
        public event EventHandler DefaultSoftwareRendererChanged;
        protected virtual void OnDefaultSoftwareRendererChanged()
        {
            OnDefaultSoftwareRendererTypeChanged();
            var handler = DefaultSoftwareRendererChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// HighSpeed maps to HighSpeedRenderSurface and HighQuality to HighQualityRenderSurface;
        /// any other value throws ArgumentOutOfRangeException.
        /// </summary>
        public Type DefaultSoftwareRendererType
        {
            get
            {
                switch (DefaultSoftwareRenderer)
                {
                    case SciChartSoftwareRenderer.HighSpeed:
                        return typeof (HighSpeedRenderSurface);
                    case SciChartSoftwareRenderer.HighQuality:
                        return typeof (HighQualityRenderSurface);
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        public event EventHandler DefaultSoftwareRendererTypeChanged;

        protected virtual void OnDefaultSoftwareRendererTypeChanged()
        {
            var handler = DefaultSoftwareRendererTypeChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// Deletes the broken file, copies the backup over it if one exists and reloads Settings;
        /// reading UpdateSettings again forces the load, so a still-broken file throws inside this
        /// try.
        /// </summary>
        private void ClearSettingsAndRecoverBackup(string settingsFilePath)
        {
            File.Delete(settingsFilePath);
            var backupFilePath = GetFullBackupName(settingsFilePath);
            try
            {
                if (File.Exists(backupFilePath))
                {
                    File.Copy(backupFilePath, settingsFilePath, true);
                    ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                }
                Settings.Default.Reload();
                var updateNeeded = Settings.Default.UpdateSettings;
            }
            catch (ConfigurationException)
            {
                // Removing the backup keeps the next start from restoring a file that just failed
                // to load. Without a running WPF application nothing is shown, and the constructor
                // carries on.
                if (File.Exists(backupFilePath))
                {
                    File.Delete(backupFilePath);
                }
                if (Application.Current != null)
                {
                    MessageBox.Show("There was an error with the settings in the software and they have been removed.  Software will shutdown. Please restart the software.\nIf on restart the message still appear, please contact your Pririvik Support Specialist.");
                    Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// Example: for dir/user.config the folder is dir, giving dir/user - backup.config;
        /// Path.Combine with a single argument returns it unchanged.
        /// </summary>
        private string GetFullBackupName(string defaultSettingsPath)
        {
            var folderName = Path.GetDirectoryName(defaultSettingsPath);
            var folderPath = folderName + Path.DirectorySeparatorChar;
            return Path.Combine(folderPath + BackupFileName);
        }
    }
}
