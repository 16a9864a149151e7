/*
 * An in-memory capillary model that implements ICapillaryModel without a backing entity or
 * persistence. A new instance gets its index (1 by default), one sample-id annotation and a Tomato
 * color. IncludeInMeltingScan, IsOutlier and Color raise their matching event only when the
 * assigned value differs from the stored one. Annotations is a read-only view over a private list
 * that only AddCustomAnnotation and RemoveCustomAnnotation change, and both save methods throw.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using PririVik.Renletia.DataModel;

namespace ApplicationFramework.Models
{
    public class FakeCapillary : ICapillaryModel
    {
        /// <summary>
        /// Annotations wraps this same list, so additions and removals show up through the
        /// read-only view at once.
        /// </summary>
        private readonly ObservableCollection<AnnotationModel> _annotationModels;

        private bool _includeInMeltingScan;
        private bool _isOutlier;
        private Color _color;

        /// <summary>
        /// Delegates to the index constructor with index 1.
        /// </summary>
        public FakeCapillary() : this(1)
        {
        }

        public FakeCapillary(int index)
        {
            Index = index;
            _annotationModels = new ObservableCollection<AnnotationModel>()
            {
                AnnotationModel.CreateForSampleId("Sample")
            };
            Annotations = new ReadOnlyObservableCollection<AnnotationModel>(_annotationModels);
            // Assigned through the property, so ColorChanged is raised, but no handler can be
            // attached yet during construction.
            Color = Colors.Tomato;
        }

        public int Index { get; private set; }

        public event EventHandler IncludeInMeltingScanChanged;

        public bool IncludeInMeltingScan
        {
            get { return _includeInMeltingScan; }
            set
            {
                // Setting the current value again leaves the field alone and raises no event.
                if (_includeInMeltingScan != value)
                {
                    _includeInMeltingScan = value;
                    OnIncludeInMeltingScanChanged();
                }
            }
        }

        protected virtual void OnIncludeInMeltingScanChanged()
        {
            // Copying to a local keeps a handler removed between the null check and the call from
            // being invoked as null.
            var handler = IncludeInMeltingScanChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool IsOutlier
        {
            get { return _isOutlier; }
            set
            {
                if (_isOutlier != value)
                {
                    _isOutlier = value;
                    OnIsOutlierChanged();
                }
            }
        }

        public event EventHandler IsOutlierChanged;

        protected virtual void OnIsOutlierChanged()
        {
            var handler = IsOutlierChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Never assigned in this class, so it stays null.
        /// </summary>
        public tCapillary Entity { get; private set; }

        public ReadOnlyObservableCollection<AnnotationModel> Annotations { get; private set; }

        public Color Color
        {
            get { return _color; }
            set
            {
                if (_color != value)
                {
                    _color = value;
                    OnColorChanged();
                }
            }
        }

        public event EventHandler ColorChanged;

        protected virtual void OnColorChanged()
        {
            var handler = ColorChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both persistence methods throw NotSupportedException whatever scope is passed.
        /// </summary>
        public void SaveAs(PririVik.Renletia.Helper.SQLManagement.ITransactionScope transactionScope)
        {
            throw new NotSupportedException();
        }

        public void Save(PririVik.Renletia.Helper.SQLManagement.ITransactionScope transactionScope)
        {
            throw new NotSupportedException();
        }

        public void AddCustomAnnotation(AnnotationModel annotation)
        {
            _annotationModels.Add(annotation);
        }

        public void RemoveCustomAnnotation(AnnotationModel annotation)
        {
            // Removes only the first matching entry; an annotation not in the list leaves it
            // unchanged.
            _annotationModels.Remove(annotation);
        }
    }
}
