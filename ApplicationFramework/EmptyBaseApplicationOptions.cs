/*
 * Implements the same option interfaces as BaseApplicationOptions entirely in memory, with nothing
 * read from or written to a settings file. Each setter raises its change event only when the value
 * actually changes. The recent-projects manager is backed by a new, empty StringCollection, so it
 * starts empty on every construction.
 */
using System;
using System.Collections.Specialized;
using BrinoZo.PropertyWrapper;
using LanbeLix;
using LanbeLix.SciChart;
using SciChart.Drawing.HighQualityRasterizer;

namespace ApplicationFramework
{
    public class EmptyBaseApplicationOptions : IBaseApplicationOptions, IDirectXRenderingSettings
    {
        private bool _bananaMode;
        private bool _tryToUseDirectX;
        /// <summary>
        /// Starts as HighQualityRenderSurface, and its setter is private, so outside code cannot
        /// switch the renderer type here.
        /// </summary>
        private Type _defaultSoftwareRendererType = typeof(HighQualityRenderSurface);

        public EmptyBaseApplicationOptions()
        {
            // A ReadWriteProperty around a new StringCollection takes the place of a settings
            // entry, so the list is not tied to any settings file.
            this.MRUProjects = new MRUManager(10, new ReadWriteProperty<StringCollection>(new StringCollection()));
        }

        #region MRUProjects
        public MRUManager MRUProjects { get; private set; }
        #endregion

        #region BananaMode
        public bool BananaMode
        {
            get { return _bananaMode; }

            set
            {
                if (_bananaMode == value) return;

                _bananaMode = value;
                OnBananaModeChanged();
            }
        }
        public event EventHandler BananaModeChanged;
        protected virtual void OnBananaModeChanged() { var handler = BananaModeChanged; if (handler != null) handler(this, EventArgs.Empty); }
        #endregion

        #region DirectX
        /// <summary>
        /// Unlike BaseApplicationOptions, this starts false and is not saved anywhere.
        /// </summary>
        public bool TryToUseDirectX
        {
            get { return _tryToUseDirectX; }

            set
            {
                if (_tryToUseDirectX == value) return;

                _tryToUseDirectX = value;
                OnTryToUseDirectXChanged();
            }
        }
        public event EventHandler TryToUseDirectXChanged;
        protected virtual void OnTryToUseDirectXChanged() { var handler = TryToUseDirectXChanged; if (handler != null) handler(this, EventArgs.Empty); }
        #endregion

        #region DefaultSoftwareRenderer
        public Type DefaultSoftwareRendererType
        {
            get { return _defaultSoftwareRendererType; }
            private set
            {
                if (_defaultSoftwareRendererType == value)
                {
                    return;
                }
                _defaultSoftwareRendererType = value;
                OnDefaultSoftwareRendererTypeChanged();
            }
        }
        public event EventHandler DefaultSoftwareRendererTypeChanged;
        protected virtual void OnDefaultSoftwareRendererTypeChanged() { var handler = DefaultSoftwareRendererTypeChanged; if (handler != null) handler(this, EventArgs.Empty); }
        #endregion
    }
}
