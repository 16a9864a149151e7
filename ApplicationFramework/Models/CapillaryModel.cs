/*
 * Models one capillary backed by a tCapillary entity and a settings entity of type T. The color is
 * kept both as a WPF Color and as an int inside the settings entity, and changing it raises
 * ColorChanged. Annotations are held in a protected ObservableCollection that subclasses fill and
 * expose through the read-only Annotations wrapper. Public callers may only add or remove custom
 * annotations, and keys must stay unique. Outlier state and saving are left to subclasses.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using ApplicationFramework.Entities;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper.SQLManagement;
using BrinoZo;

namespace ApplicationFramework.Models
{
    public interface ICapillaryModel
    {
        int Index { get; }

        Color Color { get; set; }
        event EventHandler ColorChanged;

        tCapillary Entity { get; }

        ReadOnlyObservableCollection<AnnotationModel> Annotations { get; }

        bool IsOutlier { get; set; }
        event EventHandler IsOutlierChanged;
        void AddCustomAnnotation(AnnotationModel annotation);
        void RemoveCustomAnnotation(AnnotationModel annotation);

        void SaveAs(ITransactionScope transactionScope);
        void Save(ITransactionScope transactionScope);
    }

    public abstract class CapillaryModel<T> : ICapillaryModel where T: ISettingsEntity
    {
        /// <summary>
        /// Subclasses must create this collection and set Annotations to wrap it before any
        /// annotation is added or removed.
        /// </summary>
        protected ObservableCollection<AnnotationModel> _annotations;
        public ReadOnlyObservableCollection<AnnotationModel> Annotations
        {
            get;
            protected set;
        }

        public abstract bool IsOutlier { get; set; }
        public abstract event EventHandler IsOutlierChanged;

        public abstract void SaveAs(ITransactionScope transactionScope);
        public abstract void Save(ITransactionScope transactionScope);

        protected T SettingsEntity
        {
            get;
            set;
        }

        /// <summary>
        /// Index reads through this entity, so subclasses must set it before Index is used.
        /// </summary>
        public tCapillary Entity
        {
            get;
            protected set;
        }

        private Color _color;
        public Color Color
        {
            get { return _color; }
            // The value is stored only when it differs, so ColorChanged fires only on a real
            // change. SettingsEntity must already be set, or the write-through fails.
            set
            {
                if (_color != value)
                {
                    _color = value;
                    // The settings entity stores the color as an int produced by
                    // ColorHelper.ColorToInt.
                    SettingsEntity.Color = ColorHelper.ColorToInt(value);
                    OnColorChanged();
                }
            }
        }
        public event EventHandler ColorChanged;
        protected virtual void OnColorChanged()
        {
            EventHandler handler = ColorChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public int Index { get { return Entity.IndexOnParentContainer; } }

        protected void AddAnnotation(AnnotationModel annotation)
        {
            // Keys are unique across custom and non-custom annotations alike. Adding a second
            // "Residue" annotation throws even when the first came from an acquisition parameter.
            if (_annotations.Any(existingAnnotation => existingAnnotation.Key == annotation.Key))
            {
                throw new ArgumentException(String.Format("An annotation with caption '{0}' already exists", annotation.Key));
            }
            _annotations.Add(annotation);
        }

        public void AddCustomAnnotation(AnnotationModel annotation)
        {
            // Non-custom annotations can only be added by subclasses through AddAnnotation.
            if (!annotation.IsCustomAnnotation)
            {
                throw new ArgumentException("Only supports adding custom annotations", "annotation");
            }
            AddAnnotation(annotation);
        }

        public void RemoveCustomAnnotation(AnnotationModel annotation)
        {
            if (!annotation.IsCustomAnnotation)
            {
                throw new ArgumentException("Only supports removing custom annotations", "annotation");
            }
            // Removing an annotation that is not in the collection does nothing.
            _annotations.Remove(annotation);
        }

        protected CapillaryModel()
        {
        }
    }
}
