using System;
using System.Collections.Generic;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Helper.SQLManagement;
using PririVik.DataAccess;

namespace ApplicationFramework.Models
{
	/// <summary>
	/// Wrapper around the annotation entity class providing easy value access.
	/// </summary>
	public partial class AnnotationModel
	{
		/// <summary>
		/// Setup annotations all share this fixed key and keep the sample ID in Caption.
		/// </summary>
		public const string SampleIdKey = "Sample ID";

		private Annotation _entity;

		/// <summary>
		/// Only the Setup and Custom roles are mapped. Any other role throws NotSupportedException
		/// both at construction and when the value is persisted.
		/// </summary>
		private readonly IDictionary<AnnotationRole.AnnotationRoles, Func<Annotation, string>> _keyGetters = new Dictionary<AnnotationRole.AnnotationRoles, Func<Annotation, string>>
		{
			{ AnnotationRole.AnnotationRoles.appdefined, (a) => SampleIdKey },
			{ AnnotationRole.AnnotationRoles.userdefined, e => e.Caption }
		};
		
		/// <summary>
		/// The value lives in Caption for the Setup role and in TextValue for the Custom role.
		/// </summary>
		private readonly IDictionary<AnnotationRole.AnnotationRoles, Func<Annotation, string>> _valueGetters = new Dictionary<AnnotationRole.AnnotationRoles, Func<Annotation, string>>
		{
			{ AnnotationRole.AnnotationRoles.appdefined, a => a.Caption },
			{ AnnotationRole.AnnotationRoles.userdefined, a => a.TextValue }
		};
		
		private readonly IDictionary<AnnotationRole.AnnotationRoles, Action<Annotation, string>> _valueSetters = new Dictionary<AnnotationRole.AnnotationRoles, Action<Annotation, string>>
		{
			{ AnnotationRole.AnnotationRoles.appdefined, (a, value) => { a.Caption = value; } },
			{ AnnotationRole.AnnotationRoles.userdefined, (e, value) => { e.TextValue = value; } }
		};

		/// <summary>
		/// Key and Value are read from the entity once, here. Later edits to the entity's fields
		/// are not picked up.
		/// </summary>
		public AnnotationModel(Annotation annotation)
		{
			_entity = annotation;
			InitializeKey();
			InitializeValue();
		}

		private string _value;
		/// <summary>
		/// The annotation value, for instance "87".
		/// </summary>
		public string Value
		{
			get
			{
				return _value;
			}
			private set
			{
				// During construction no handler is attached yet, so the first assignment notifies
				// nobody.
				if (_value == value)
					return;
				_value = value;
				OnValueChanged();
			}
		}
		public event EventHandler ValueChanged;

		protected virtual void OnValueChanged()
		{
			if (ValueChanged != null)
				ValueChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// Caption, for instance "Residue".
		/// </summary>
		public string Key { get; private set; }

		/// <summary>
		/// Whether the annotation is a custom annotation or comes from an acquisition parameter.
		/// </summary>
		public bool IsCustomAnnotation
		{
			get
			{
				return _entity.AnnotationRole == AnnotationRole.AnnotationRoles.userdefined;
			}
		}

		/// <summary>
		/// Create an annotation model for a custom anntoation.
		/// </summary>
		public static AnnotationModel CreateForCustom(string key, string value)
		{
            if (key == null) throw new ArgumentNullException("key");
            if (value == null) throw new ArgumentNullException("value");

			var annotation = new Annotation();
			annotation.Caption = key;
			annotation.AnnotationRole = PririVik.Renletia.DataModel.Types.AnnotationRole.AnnotationRoles.userdefined;
			annotation.AnnotationType = AnnotationType.AnnotationTypes.text;

			// Value is assigned after construction and replaces what was read from the new entity.
			// TextValue itself is only written by PersistValue.
			return new AnnotationModel(annotation)
			{
				Value = value
			};
		}

		/// <summary>
		/// Caption is left unset, so the value read at construction is replaced by sampleId, which
		/// defaults to empty.
		/// </summary>
		public static AnnotationModel CreateForSampleId(string sampleId = "")
		{
			var result = new AnnotationModel(new Annotation
			                                 	{
			                                 		AnnotationRole = AnnotationRole.AnnotationRoles.appdefined,
													AnnotationType = AnnotationType.AnnotationTypes.dimless,
													NumericValue = 1
			                                 	});

			result.Value = sampleId;
			return result;
		}

		/// <summary>
		/// Copy this model to a new model in the database and attach it to the capillary.
		/// </summary>
		public void SaveAsAndAttach(ITransactionScope transactionScope, tCapillary capillary, IDataAccess dataAccess)
		{
			// save the value into the entity
			PersistValue();

			// save the entity
			_entity = dataAccess.SaveCopy(_entity, transactionScope);

			// now attach the annotation to the capillary
			capillary.AddAnnotation(_entity);
		}

		/// <summary>
		/// Update this model and attach it to the capillary.
		/// </summary>
		public void SaveAndAttach(ITransactionScope transactionScope, tCapillary capillary, IDataAccess dataAccess)
		{
			// save the value into the entity
			PersistValue();

			// save the entity
			dataAccess.Save(_entity, transactionScope);

			// now attach the annotation to the capillary
			capillary.AddAnnotation(_entity);
		}

		private void InitializeKey()
		{
			Func<Annotation, string> keyGetter;
			if (!_keyGetters.TryGetValue(_entity.AnnotationRole, out keyGetter))
				throw new NotSupportedException();
			Key = keyGetter(_entity);
		}

		private void InitializeValue()
		{
			Func<Annotation, string> valueGetter;
			if (!_valueGetters.TryGetValue(_entity.AnnotationRole, out valueGetter))
				throw new NotSupportedException();
			Value = valueGetter(_entity);
		}

		/// <summary>
		/// Writes Value back into the field that belongs to its role. ValueChanged is raised even
		/// when nothing changed.
		/// </summary>
		private void PersistValue()
		{
			Action<Annotation, string> valueSetter;
			if (!_valueSetters.TryGetValue(_entity.AnnotationRole, out valueSetter))
				throw new NotSupportedException();
			valueSetter(_entity, Value);
			OnValueChanged();
		}
	}
}
