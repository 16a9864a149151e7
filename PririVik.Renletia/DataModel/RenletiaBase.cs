/*
 * Defines the abstract base for objects persisted to a SQLite file, together with a nested
 * DataStorage that maps them to tables by reflection over RenletiaPropertyMapping attributes on
 * their properties. Each instance carries audit fields, a lazily generated string ID and a dirty
 * flag, and mapped setters route through SetFieldValue so a real change marks the instance as
 * unsaved. DataStorage owns one SQLiteConnection guarded by a mutex, caches which mapped tables
 * exist and their minor schema versions, and tracks attached instances so an ID resolves to the
 * same object within one storage. Loading hands out lazy-loading dummies that fill themselves when
 * a reference getter touches them, while saving writes whole rows with INSERT OR REPLACE through a
 * TransactionScope, saving referenced objects first. Opening runs the table-existence
 * initialization before the version initialization, because the latter checks that cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Threading;
using PririVik.Renletia.DataModel.Types;
using PririVik.Renletia.Exceptions;
using PririVik.Renletia.Helper;
using static PririVik.Renletia.Helper.Logging;
using PririVik.Renletia.Helper.Migration;
using PririVik.Renletia.Helper.SQLManagement;
using BrinoZo;


namespace PririVik.Renletia.DataModel
{
    /// <summary>
    /// Root of every persisted type: DataStorage reads the mapping attributes on a subclass's
    /// properties to build columns, and the class-mapping attribute to find its table name and
    /// declared minor version, so a subclass becomes storable through these attributes alone.
    /// </summary>
    public abstract class RenletiaBase
    {
        #region Constructors

        /// <summary>
        /// Parameterless, because the loader and the copy methods build instances by type with
        /// Activator.CreateInstance(Type), which calls the public parameterless constructor of the
        /// concrete subclass; any storable subclass needs one.
        /// </summary>
        protected RenletiaBase() {}

        #endregion

        #region Public Constants, Properties and Fields

        /// <summary>
        /// Major version of the whole RENLETIA file-format
        /// </summary>
        public const int MajorVersionOfRenletiaAssembly = 1;

        /// <summary>
        /// Column name of the primary key; CopyPropertyValuesTo skips it so a copy keeps its own
        /// identity, SortPropertyMappingsByColumnName puts it first in the table definition, and
        /// every lookup by ID in DataStorage filters on it.
        /// </summary>
        public const string PrimaryKeyColumnName = "ID";

        /// <summary>
        /// The storage this instance is attached to; null means detached. Only the
        /// OriginDataStorage setter writes it, and that setter allows only attaching (null to
        /// storage) and detaching (storage to null).
        /// </summary>
        private DataStorage _originDataStorage;
        /// <summary>
        /// Null until SqlId is first read; the getter then fills it from GenerateNewSqlId, while
        /// dummies get it set directly by LazyLoadingDummyFactory.
        /// </summary>
        protected string _sqlId;
        private tOperator _createdBy;
        private tOperator _updatedBy;
        private string _tag;
        /// <summary>
        /// Starts true so a freshly constructed instance counts as unsaved and gets its
        /// UpdatedBy/UpdatedOn stamped on its first save; the dummy factory, the loader and Save
        /// set it back to false.
        /// </summary>
        private bool _wasChanged = true;
        /// <summary>
        /// Per-instance lock taken in LoadAllPropertyValues around the check-and-fill of one
        /// instance, so two loading threads do not write the same instance's properties at the same
        /// time.
        /// </summary>
        private readonly object _serializationLock = new object();
        /// <summary>
        /// DateTime.MinValue means "not set yet": EnsureAuditedIntegrity fills it on the first save
        /// and OverrideCreatedOn only writes while it still holds this value.
        /// </summary>
        private DateTime _createdOn = DateTime.MinValue;
        private DateTime _updatedOn = DateTime.MinValue;
        private string _caption = string.Empty;
        /// <summary>
        /// Starts as an empty list rather than null; the copy methods, the flat comparer and Save
        /// all cast and use this list and throw or report inequality when it is null.
        /// </summary>
        private ListOfReferences<Annotation> _annotations = new ListOfReferences<Annotation>();
        /// <summary>
        /// int.MinValue is the "not resolved yet" sentinel; the MinorVersion getter replaces it
        /// with the version declared for the concrete type on first read, unless a loaded row or a
        /// setter already put a value here.
        /// </summary>
        private int _minorVersion = int.MinValue;

        /// <summary>
        /// Dirty flag read by EnsureAuditedIntegrity, LoadAllPropertyValues and Load_polymorphic;
        /// its setter is private, so outside code can only change it indirectly through mapped
        /// setters, loading or saving.
        /// </summary>
        public bool WasChanged
        {
            get { return _wasChanged; }
            private set { _wasChanged = value; }
        }

        /// <summary>
        /// True while the instance is a lazy-loading dummy or after its storage invalidated it
        /// (ClearCache, or a save of an equal-ID instance with different values); its property
        /// values are then not trusted until MakeSureInstanceWasLoadedFromDatabase runs.
        /// </summary>
        private bool RequiresLoadingFromDatabase { get; set; }

        public DataStorage OriginDataStorage
        {
            get { return _originDataStorage; }
            private set
            {
                // Assigning the storage it already has, or null while detached, changes nothing
                // and returns quietly.
                if (ReferenceEquals(_originDataStorage, value))
                    return;

                // Moving an instance directly from one storage to another is refused; it has to be
                // detached first (Detach sets null), so a tracked instance never belongs to two
                // storages' trackers at once.
                if (_originDataStorage != null && value != null)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "OriginDataStorage_set(): Renletia instances are not allowed to change their OriginDataStorage reference without being detached first from their previous DataStorage!");
                    throw new RenletiaException("OriginDataStorage_set(): Renletia instances are not allowed to change their OriginDataStorage reference without being detached first from their previous DataStorage!");
                }

                _originDataStorage = value;
            }
        }

        [RenletiaPropertyMapping("ID", RenletiaDataTypes.Text, false, false, 0, "")]
        public string SqlId
        {
            get
            {
                // The first read generates and keeps an ID, so even reading SqlId on an unsaved
                // instance fixes its identity; a later save writes the row under that same ID, and
                // SqlIdComparer relies on it staying stable.
                if (_sqlId == null)
                {
                    _sqlId = GenerateNewSqlId().ToString();
                }
                return _sqlId;
            }
            protected set { _sqlId = value; }
        }

        [RenletiaPropertyMapping("CreatedBy", RenletiaDataTypes.Reference, false, false, 0, "")]
        public tOperator CreatedBy
        {
            // Reading this getter fills the referenced operator if it is still a dummy, which
            // needs that dummy's storage and may run a query; a dummy that has been detached makes
            // this read throw.
            get { return LoadReferencedInstanceIfNeeded(ref _createdBy); }
            // Goes through SetFieldValue, so assigning a different operator marks this instance
            // changed; EnsureAuditedIntegrity assigns it during a save.
            protected set { SetFieldValue(ref _createdBy, value); }
        }

        [RenletiaPropertyMapping("UpdatedBy", RenletiaDataTypes.Reference, false, false, 0, "")]
        public tOperator UpdatedBy
        {
            get { return LoadReferencedInstanceIfNeeded(ref _updatedBy); }
            protected set { SetFieldValue(ref _updatedBy, value); }
        }

        [RenletiaPropertyMapping("CreatedOn", RenletiaDataTypes.DateTime, false, false, 0, "")]
        public DateTime CreatedOn
        {
            get { return _createdOn; }
            protected set { SetFieldValue(ref _createdOn, value); }
        }

        [RenletiaPropertyMapping("UpdatedOn", RenletiaDataTypes.DateTime, false, false, 0, "")]
        public DateTime UpdatedOn
        {
            get { return _updatedOn; }
            protected set { SetFieldValue(ref _updatedOn, value); }
        }

        [RenletiaPropertyMapping("Caption", RenletiaDataTypes.Text, false, true, 0, "")]
        public virtual string Caption
        {
            get { return _caption; }
            set { SetFieldValue(ref _caption, value); }
        }

        [RenletiaPropertyMapping("Annotations", RenletiaDataTypes.ListOfReferences, false, true, 0, "")]
        public ListOfReferences<Annotation> Annotations
        {
            get { return _annotations; }
            set { SetFieldValue(ref _annotations, value); }
        }

        [RenletiaPropertyMapping("Tag", RenletiaDataTypes.Text, true, true, 0, "")]
        public string Tag
        {
            get { return _tag; }
            set { SetFieldValue(ref _tag, value); }
        }

        [RenletiaPropertyMapping("MinorVersion", RenletiaDataTypes.Integer, false, true, 0, "")]
        public int MinorVersion
        {
            get
            {
                // On first read the version comes from the class-mapping attribute of the runtime
                // type; an abstract type only logs a warning here and the lookup is still
                // attempted, because LookupMinorVersionByType is built from GetAllSubTypes rather
                // than the non-abstract list.
                if (_minorVersion == int.MinValue)
                {
                    Type renletiaType = GetType();
                    if (renletiaType.IsAbstract)
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Warning, 0, "RenletiaBase.MinorVersion: renletiaType cant be abstract.");
                    }
                    // A type missing from the lookup table makes the indexer throw
                    // KeyNotFoundException here.
                    _minorVersion = DataStorage.LookupMinorVersionByType[renletiaType];
                }
                return _minorVersion;
            }
            // The loader writes the row's stored value through this setter, and DataStorage.Save
            // lowers it when it exceeds the version the current assembly declares for the type.
            set { SetFieldValue(ref _minorVersion, value); }
        }

        #endregion

        #region Instance Operations

        /// <summary>
        /// Returns at once for loaded instances. For a dummy it asks the owning storage to fill all
        /// mapped properties; LoadPropertiesOfObject then clears RequiresLoadingFromDatabase. A
        /// dummy without storage, for example one detached by Delete or Dispose, cannot load and
        /// throws.
        /// </summary>
        private void MakeSureInstanceWasLoadedFromDatabase()
        {
            if (!RequiresLoadingFromDatabase)
                return;

            if (OriginDataStorage == null)
                throw new RenletiaException("Cannot lazy-load orphaned dummies!");

            // A false result from the storage is turned into an exception here, so callers of the
            // reference getters never receive a half-filled dummy silently.
            if (!OriginDataStorage.LoadAllPropertyValues(this))
                throw new RenletiaException("Failed to load data for a lazy-loading dummy instance!");
        }

        /// <summary>
        /// Saves through the storage this instance is attached to, in a transaction of its own; an
        /// instance that was never attached throws instead of choosing a storage.
        /// </summary>
        public void Save()
        {
            if (OriginDataStorage == null)
                throw new RenletiaException("Attempted to save an Renletia object, which is not yet associated with a DataStorage!");

            OriginDataStorage.Save(this);
        }

        /// <summary>
        /// Deletes this instance and every object that transitively references it, inside the
        /// caller's transaction; it relies on OriginDataStorage being set.
        /// </summary>
        public void Delete(TransactionScope transaction)
        {
            OriginDataStorage.Delete(this, transaction);
        }

        /// <summary>
        /// Deletes the instances of type T that reference this one, except those whose IDs appear
        /// in keep; each deletion again removes that referrer's own referrers.
        /// </summary>
        public void DeleteReferrers<T>(TransactionScope transaction, IEnumerable<string> keep = null) where T : RenletiaBase
        {
            OriginDataStorage.DeleteReferrers<T>(transaction, this, keep);
        }

        /// <summary>
        /// The returned object's ToString becomes the ID; by default that is the text form of a new
        /// GUID. Subclasses may override to produce other IDs, which must stay unique within the
        /// type's table because ID is the primary key.
        /// </summary>
        protected virtual object GenerateNewSqlId()
        {
            return Guid.NewGuid();
        }

        /// <summary>
        /// Uses object.Equals, so assigning an equal value (same number, equal string, or whatever
        /// equality the value's type defines) leaves the field and WasChanged untouched; only a
        /// real change sets the dirty flag.
        /// </summary>
        protected void SetFieldValue<T>(ref T field, T newValue)
        {
            if (Equals(field, newValue))
                return;

            field = newValue;
            WasChanged = true;
        }

        /// <summary>
        /// Returns the field itself after making sure a referenced dummy has been filled from its
        /// storage; a null field is returned unchanged without touching any storage.
        /// </summary>
        protected T LoadReferencedInstanceIfNeeded<T>(ref T refField) where T : RenletiaBase
        {
            if (refField != null)
                refField.MakeSureInstanceWasLoadedFromDatabase();

            return refField;
        }

        /// <summary>
        /// Builds a new instance of the same concrete type and copies only properties whose mapping
        /// has BelongsToTemplate set. Annotation lists are replaced by a new list object built from
        /// the template's list; all other values, references included, are assigned as they are, so
        /// template and copy share referenced objects. The copy is not attached to any storage.
        /// </summary>
        public virtual RenletiaBase CreateTemplateBasedCopy()
        {
            Type renletiaType = GetType();
            var copy = (RenletiaBase) Activator.CreateInstance(renletiaType);

            // Filters the shared, cached mapping dictionary into a separate dictionary, so the
            // cache itself is never modified.
            var templatePropertyInfosAndMappings = new ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping>(
                DataStorage.GetPropertyInfosAndMappings(renletiaType).Where(kvp => kvp.Value.BelongsToTemplate));

            foreach (var propAndMapping in templatePropertyInfosAndMappings)
            {
                PropertyInfo propInfo = propAndMapping.Key;
                // List-typed template properties are assumed to hold Annotation elements; another
                // element type only logs a warning, and the cast below assumes
                // ListOfReferences<Annotation>.
                if (propAndMapping.Value.DataType == RenletiaDataTypes.ListOfReferences)
                {
                    if (propInfo.PropertyType != typeof (ListOfReferences<Annotation>))
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Warning, 0, "CreateTemplateBasedCopy(): propInfo should be ListOfReferences but isn't.");
                    }

                    var templateList = (ListOfReferences<Annotation>) propInfo.GetValue(this, null);
                    if (templateList == null)
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Error, 0, "Template List to copy was null.");
                        throw new NullReferenceException("Template List to copy was null.");
                    }

                    // A new list object is built from the template's list, so later adding or
                    // removing annotations on the copy does not alter the template's list object.
                    propInfo.SetValue(copy, new ListOfReferences<Annotation>(templateList), null);
                }
                else
                {
                    // Non-list values are assigned through the property setters, which also marks
                    // the copy as changed whenever the value differs from the copy's default.
                    propInfo.SetValue(copy, propInfo.GetValue(this, null), null);
                }
            }
            return copy;
        }

        /// <summary>
        /// Creates an unattached instance of the same concrete type and copies every mapped value
        /// except the ID, so the copy receives its own new SqlId on first read and is saved as a
        /// separate row.
        /// </summary>
        public RenletiaBase CreateFullCopy()
        {
            var copy = Activator.CreateInstance(GetType()) as RenletiaBase;
            if (copy == null)
            {
                TheTraceSource.TraceEvent( TraceEventType.Error, 0, "CreateFullCopy(): copy is null");
                throw new NullReferenceException("CreateFullCopy(): copy is null");
            }

            CopyPropertyValuesTo(copy);
            return copy;
        }

        /// <summary>
        /// Requires identical concrete types because the PropertyInfo objects come from the source
        /// type's mapping and are applied to the target directly. The ID column is skipped so the
        /// target keeps its identity; every other mapped property, including the audit fields and
        /// MinorVersion, is copied. Assigning through the setters marks the target as changed
        /// wherever a value differs.
        /// </summary>
        public void CopyPropertyValuesTo(RenletiaBase targetInstance)
        {
            if (targetInstance == null)
                throw new NullReferenceException("CopyPropertyValuesTo(): target instance can't be null");

            Type sourceType = GetType();
            Type targetType = targetInstance.GetType();
            if (sourceType != targetType)
                throw new RenletiaException("CopyPropertyValuesTo(): Object must be of exactly the same concrete type!");

            foreach (var propInfoAndMapping in DataStorage.GetPropertyInfosAndMappings(sourceType))
            {
                var propMap = propInfoAndMapping.Value;
                var pInfo = propInfoAndMapping.Key;
                if (propMap.ColumnName.Equals(PrimaryKeyColumnName))
                    continue;

                // Annotation lists get a new list object on the target; a null source list throws
                // instead of leaving the target's list unchanged.
                if (propMap.DataType == RenletiaDataTypes.ListOfReferences)
                {
                    var originalListOfReferences = pInfo.GetValue(this) as ListOfReferences<Annotation>;
                    if (originalListOfReferences == null)
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Error, 0, "CopyPropertyValuesTo(): originalListOfReferences is null");
                        throw new NullReferenceException("CopyPropertyValuesTo(): originalListOfReferences is null");
                    }
                    pInfo.SetValue(targetInstance, new ListOfReferences<Annotation>(originalListOfReferences));
                }
                else
                {
                    pInfo.SetValue(targetInstance, pInfo.GetValue(this));
                }
            }
        }

        /// <summary>
        /// Runs at the start of every DataStorage save. A changed instance gets UpdatedBy and
        /// UpdatedOn stamped with the storage's operator and the current UTC time, while the
        /// creation fields are filled only when still empty. Because a new instance starts with
        /// WasChanged true, its first save gives equal CreatedOn and UpdatedOn; an unchanged
        /// instance keeps its old UpdatedOn.
        /// </summary>
        private void EnsureAuditedIntegrity(tOperator currentOperator)
        {
            // One timestamp serves both fields, so a first save stores identical created and
            // updated times rather than two values a few ticks apart.
            DateTime now = DateTime.UtcNow;
            if (WasChanged)
            {
                UpdatedBy = currentOperator;
                UpdatedOn = now;
            }

            // Reading CreatedBy goes through its getter, so a referenced operator dummy is loaded
            // before this null check.
            if (CreatedBy == null)
                CreatedBy = currentOperator;

            if (CreatedOn == DateTime.MinValue)
                CreatedOn = now;
        }

        /// <summary>
        /// Sets CreatedOn once while it is still empty, writing the field directly so WasChanged is
        /// not touched. A non-UTC value only logs a warning and is still stored; a timestamp that
        /// is already set stays unchanged and only an error is logged, no exception.
        /// </summary>
        public void OverrideCreatedOn(DateTime utcTimestamp)
        {
            if (utcTimestamp.Kind != DateTimeKind.Utc)
            {
                TheTraceSource.TraceEvent( TraceEventType.Warning, 0, "OverrideCreatedOn(DateTime utcTimestamp): timestamp is not UTC");
            }

            if (_createdOn == DateTime.MinValue)
            {
                _createdOn = utcTimestamp;
                return;
            }

            TheTraceSource.TraceEvent( TraceEventType.Error, 0, "Attempting to overwrite CreatedOn Timestamp!");
        }

        /// <summary>
        /// Creates an empty instance of the given type that knows only its ID. WasChanged is
        /// cleared because the constructor leaves it true, and a dummy must not count as unsaved or
        /// it would be stamped and written back; RequiresLoadingFromDatabase makes the first
        /// reference access fill it.
        /// </summary>
        private static RenletiaBase LazyLoadingDummyFactory(Type typeOfDummy, string sqlIdOfDummy)
        {
            var dummy = (RenletiaBase) Activator.CreateInstance(typeOfDummy);
            dummy.RequiresLoadingFromDatabase = true;
            dummy.SqlId = sqlIdOfDummy;
            dummy.WasChanged = false;
            return dummy;
        }

        /// <summary>
        /// Assigns a new list through the property setter instead of mutating the current list, so
        /// the change passes through SetFieldValue and the instance is marked changed.
        /// </summary>
        public void AddAnnotation(Annotation annotation)
        {
            Annotations = new ListOfReferences<Annotation>(BrinoZo.EnumerableExtensions.Concat(Annotations, new[] {annotation}));
        }

        /// <summary>
        /// Appends all given annotations in one new list and one setter call, so the dirty check
        /// runs once for the whole batch.
        /// </summary>
        public void AddAnnotations(params Annotation[] annotations)
        {
            Annotations = new ListOfReferences<Annotation>(BrinoZo.EnumerableExtensions.Concat(Annotations, annotations));
        }

        public bool RemoveAnnotation(Annotation annotation)
        {
            return RemoveAnnotations(new[] {annotation});
        }

        /// <summary>
        /// Except uses default equality and yields distinct elements, so the remaining list also
        /// loses duplicate entries. Example: [a, a, b] minus [c] gives [a, b]; the counts 2 and 3
        /// differ, so true is returned and duplicates vanish although nothing given was present.
        /// Equal counts return false and leave the property untouched.
        /// </summary>
        public bool RemoveAnnotations(params Annotation[] annotations)
        {
            var remainingAnnotations = new ListOfReferences<Annotation>(Annotations.Except(annotations));
            if (remainingAnnotations.Count == Annotations.Count)
                return false;

            Annotations = remainingAnnotations;
            return true;
        }

        /// <summary>
        /// Collects the matching annotations into an array first and removes them through the array
        /// overload, so it follows the same count-based return value.
        /// </summary>
        public bool RemoveAnnotations(Func<Annotation, bool> predicate)
        {
            return RemoveAnnotations(Annotations.Where(predicate).ToArray());
        }

        /// <summary>
        /// Replaces the whole list with exactly the given annotations; called without arguments it
        /// leaves an empty list.
        /// </summary>
        public void ClearAnnotations(params Annotation[] annotations)
        {
            Annotations = new ListOfReferences<Annotation>(annotations);
        }

        #endregion

        #region Public Operations

        /// <summary>
        /// Treats instances as equal when their SqlIds match under ordinal comparison, so a dummy
        /// and a filled instance of the same row are equal, and the hash is taken from SqlId to
        /// stay consistent with that. Reading SqlId on an instance that has none yet generates one
        /// as a side effect.
        /// </summary>
        public class SqlIdComparer<T> : EqualityComparer<T> where T : RenletiaBase
        {
            public override int GetHashCode(T obj)
            {
                return obj == null ? 0 : obj.SqlId.GetHashCode();
            }

            public override bool Equals(T obj1, T obj2)
            {
                if (ReferenceEquals(obj1, obj2))
                    return true;

                if (obj1.SqlId.Equals(obj2.SqlId, StringComparison.Ordinal))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Compares the persisted property values of two renletia-objects, ignoring their timestamps
        /// </summary>
        private class RenletiaBaseFlatPropertyEqualityComparer : EqualityComparer<RenletiaBase>
        {
            /// <summary>
            /// Matched against column names, so the two timestamp columns never affect equality;
            /// UpdatedBy and CreatedBy are still compared.
            /// </summary>
            private readonly string[] _propertiesToSkip = new[] {"UpdatedOn", "CreatedOn"};

            /// <summary>
            /// Returns the instance's own hash instead of one derived from property values; in this
            /// file the comparer is used only through Equals, in DataStorage.Save.
            /// </summary>
            public override int GetHashCode(RenletiaBase obj)
            {
                return obj == null ? 0 : obj.GetHashCode();
            }

            /// <summary>
            /// Checks reference identity, nulls, concrete type and MinorVersion first, then walks
            /// every mapped property of the type: annotation lists element by element in order,
            /// references by the referenced SqlId, blobs by their serialized bytes and all other
            /// values by object.Equals. The ID column falls into the last branch, so different
            /// SqlIds make instances unequal.
            /// </summary>
            public override bool Equals(RenletiaBase renletiaObj1, RenletiaBase renletiaObj2)
            {
                if (ReferenceEquals(renletiaObj1, renletiaObj2))
                    return true;

                if (renletiaObj1 == null || renletiaObj2 == null)
                    return false;

                if (renletiaObj1.GetType() != renletiaObj2.GetType())
                    return false;

                if (renletiaObj1.MinorVersion != renletiaObj2.MinorVersion)
                    return false;


                foreach (var propInfoAndMapping in DataStorage.GetPropertyInfosAndMappings(renletiaObj1.GetType()))
                {
                    var propMap = propInfoAndMapping.Value;
                    var pInfo = propInfoAndMapping.Key;
                    if (!_propertiesToSkip.Contains(propMap.ColumnName))
                    {
                        if (propMap.DataType == RenletiaDataTypes.ListOfReferences)
                        {
                            // A null list on either side counts as unequal, even when both lists
                            // are null.
                            var list1 = pInfo.GetValue(renletiaObj1) as ListOfReferences<Annotation>;
                            var list2 = pInfo.GetValue(renletiaObj2) as ListOfReferences<Annotation>;
                            if (list1 == null || list2 == null)
                                return false;

                            if (!list1.SequenceEqual(list2))
                                return false;
                        }
                        else if (propMap.DataType == RenletiaDataTypes.Reference)
                        {
                            // Reading a reference property runs its getter; for CreatedBy and
                            // UpdatedBy that fills the referenced operator if it is still a dummy.
                            var obj1 = pInfo.GetValue(renletiaObj1) as RenletiaBase;
                            var obj2 = pInfo.GetValue(renletiaObj2) as RenletiaBase;
                            if (obj1 == null && obj2 == null)
                                continue;

                            if (obj1 == null || obj2 == null)
                                return false;

                            //this should suffice to assume both are now the same
                            if (obj1.SqlId != obj2.SqlId)
                                return false;
                        }
                        else if (propMap.DataType == RenletiaDataTypes.Blob)
                        {
                            var blob1 = pInfo.GetValue(renletiaObj1) as IBlobable;
                            var blob2 = pInfo.GetValue(renletiaObj2) as IBlobable;
                            if (blob1 == null && blob2 == null)
                                continue;

                            if (blob1 == null || blob2 == null)
                                return false;

                            // Both sides are serialized anew for the comparison, so the cost grows
                            // with blob size on every call.
                            var bytes1 = blob1.ToBlob();
                            var bytes2 = blob2.ToBlob();
                            if (!bytes1.SequenceEqual(bytes2))
                                return false;
                        }
                        else
                        {
                            var v1 = pInfo.GetValue(renletiaObj1);
                            var v2 = pInfo.GetValue(renletiaObj2);
                            if (!Equals(v1, v2))
                                return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Owns one SQLite connection to one file plus everything cached about it: which mapped
        /// tables exist, each table's minor schema version and the attached instances. It is
        /// created only through the static Open, OpenRead, Create and OpenOrCreate methods, which
        /// return null instead of throwing when the file is missing (Open, OpenRead) or when table
        /// and version initialization fails.
        /// </summary>
        public class DataStorage : IDisposable
        {
            #region Constructors

            /// <summary>
            /// Validates arguments, resolves the path to an absolute one and opens the connection;
            /// the factories then run InitializeTableExistenceCache and InitializeVersionNumbers
            /// before handing the storage out.
            /// </summary>
            private DataStorage(string pathToDbFile, tOperator currentOperator, bool isReadOnly)
            {
                if (string.IsNullOrWhiteSpace(pathToDbFile))
                    throw new ArgumentNullException("pathToDbFile"); 
                if (currentOperator == null)
                    throw new ArgumentNullException("currentOperator"); 

                _pathToDbFile = Path.GetFullPath(pathToDbFile);
                _fileName = Path.GetFileName(_pathToDbFile);
                CurrentOperator = currentOperator;
                IsReadOnly = isReadOnly;

                // Foreign keys are enforced, the rollback journal uses delete mode (a file named
                // after the database with a "-journal" suffix exists while writing, which
                // EnsureRollbackOfAnyJournalFile looks for), and synchronous mode is normal; a
                // read-only connection rejects every write at the SQLite level.
                var connectionStringBuilder = new SQLiteConnectionStringBuilder
                {
                    DataSource = PathToDbFile,
                    ReadOnly = isReadOnly,
                    JournalMode = SQLiteJournalModeEnum.Delete,
                    ForeignKeys = true,
                    SyncMode = SynchronizationModes.Normal,
                    // The storage commits its own transactions; an ambient System.Transactions one (Mono's WCF net.tcp
                    // channels leave one on the thread that opens them) must not take them over.
                    Enlist = false
                };

                _theConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);

                // Opened once here and kept open until Dispose; IsConnected reports this state and
                // both initialization steps refuse to run without it.
                _theConnection.Open();
            }

            #endregion

            #region Public Constants, Properties and Fields

            #region Metadata-Keys

            /// <summary>
            /// ID of the metadata row that holds the file's major format version as an
            /// invariant-culture integer string.
            /// </summary>
            internal const string MetaDataKeyMajorVersion = "Version_Renletia_Major";

            /// <summary>
            /// Prefix of the metadata row IDs that store one minor version per table; the table
            /// name follows the prefix directly, and InitializeVersionNumbers strips the prefix to
            /// recover it.
            /// </summary>
            internal const string MetaDataKeyMinorVersionPrefix = "Version_Renletia_Minor_";

            /// <summary>
            /// Set when a table's minor version could not be written because the metadata or
            /// operator table did not exist yet; from then on every version write that finds both
            /// tables also records the versions of those two tables.
            /// </summary>
            private bool _isPendingToSaveVersionNumberOfMetadataAndOperatorTables = false;

            #endregion

            #region Lookup-Tables

            /// <summary>
            /// Reflection results per type, shared by every storage and comparer in the process;
            /// GetPropertyInfosAndMappings fills an entry the first time a type is asked for.
            /// </summary>
            private static readonly ConcurrentDictionary<Type, ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping>>
                _cacheOfPropertyInfosAndMappingsForEachType = new ConcurrentDictionary
                    <Type, ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping>>();

            /// <summary>
            /// Built once per process from all non-abstract RenletiaBase types. Two types sharing a
            /// table name make ToDictionary throw at type initialization.
            /// </summary>
            public static readonly Dictionary<Type, string> LookupTableByType = Reflection.GetAllNonAbstractSubTypes(typeof (RenletiaBase))
                                                                                    .ToDictionary(
                                                                                        t => t,
                                                                                        t =>
                                                                                        t.GetAttributeValue
                                                                                         <RenletiaClassMappingAttribute, string>(
                                                                                             classMapping =>
                                                                                             classMapping.TableName));
            /// <summary>
            /// Keyed by table name; resolves names read from the file, such as the schema listing,
            /// minor-version metadata keys and reference "_Table" columns, back to their concrete
            /// types.
            /// </summary>
            public static readonly Dictionary<string, Type> LookupTypeByTable = Reflection.GetAllNonAbstractSubTypes(typeof(RenletiaBase))
                                                                                    .ToDictionary(
                                                                                        t => t.GetAttributeValue
                                                                                                  <RenletiaClassMappingAttribute,
                                                                                                      string>(
                                                                                                      classMapping =>
                                                                                                      classMapping
                                                                                                          .TableName),
                                                                                        t => t);
            /// <summary>
            /// Built from GetAllSubTypes rather than the non-abstract list used by the two tables
            /// above; holds the minor version each class declares in its class-mapping attribute.
            /// </summary>
            public static readonly Dictionary<Type, int> LookupMinorVersionByType = Reflection.GetAllSubTypes(typeof(RenletiaBase))
                                                                                    .ToDictionary(
                                                                                        t => t,
                                                                                        t =>t.GetAttributeValue
                                                                                                 <RenletiaClassMappingAttribute,
                                                                                                     int>(
                                                                                                     classMapping =>
                                                                                                     classMapping
                                                                                                         .MinorVersion));

            #endregion
            #region Table-Versioning

            /// <summary>
            /// Returns the minor version recorded for a type's table; a type never recorded is
            /// entered as 0 and reported as 0, which GetPropertiesFromDatabase treats as "select
            /// only columns that exist since version 0".
            /// </summary>
            public int GetMinorVersionOfSqlTable(Type renletiaType)
            {
                return _cacheOfTableVersions.GetOrAdd(renletiaType, 0);
            }

            #endregion

            /// <summary>
            /// The path to the database file
            /// </summary>
            public string PathToDbFile
            {
                get { return _pathToDbFile; }
            }

            /// <summary>
            /// Mirrors the ReadOnly flag of the connection string; only the constructor sets it.
            /// </summary>
            public bool IsReadOnly { get; private set; }

            /// <summary>
            /// Major version of the RENLETIA File-Format
            /// </summary>
            public int MajorVersionOfDatastorage { get; private set; }

            /// <summary>
            /// Stamped into UpdatedBy and CreatedBy by every save through this storage; it can be
            /// reassigned while the storage stays open, and later saves then use the new operator.
            /// </summary>
            public tOperator CurrentOperator { get; set; }

            #endregion

            #region Consts, Enums, Statics, Instance-fields and Properties

            private readonly SQLiteConnection _theConnection;

            /// <summary>
            /// Nesting depth of GetConnection calls currently holding the mutex; GetConnection,
            /// ReleaseConnection and Dispose use it to record the owning thread, report unbalanced
            /// releases and release outstanding holds.
            /// </summary>
            private int _connectionGetCount;

            /// <summary>
            /// Thread that made the outermost GetConnection call; a nested call from another thread
            /// is compared against it and logged as a warning.
            /// </summary>
            private int _idOfThreadWhichCurrentlyOwnsTheMutex;

            private readonly string _fileName;

            private readonly string _pathToDbFile;

            /// <summary>
            /// Unnamed, process-local mutex guarding the single connection. A Mutex can be acquired
            /// again by the thread that already owns it, which lets a method holding the connection
            /// call Load or LoadMany, which take it again; each acquisition needs its own release
            /// from that thread.
            /// </summary>
            private readonly Mutex _mutexConnectionAccess = new Mutex();

            /// <summary>
            /// True for each mapped type whose table exists in the file; open seeds every known
            /// type with false and then marks the tables found, and EnsureTableExists flips an
            /// entry to true after creating that table.
            /// </summary>
            private readonly ConcurrentDictionary<Type, bool> _cacheOfTableExistance = new ConcurrentDictionary<Type, bool>();

            /// <summary>
            /// Minor schema version recorded per table; loaded from the metadata rows on open and
            /// updated whenever UpdateTableVersionMetadata writes a table's version.
            /// </summary>
            private readonly ConcurrentDictionary<Type, int> _cacheOfTableVersions = new ConcurrentDictionary<Type, int>();

            /// <summary>
            /// Tracks attached instances by SqlId so a row is represented by one object per
            /// storage; its operation lock is held around every find-or-attach, delete-detach,
            /// reload-all, reset and dispose sequence.
            /// </summary>
            private readonly CachedTracker _cachedTrackerOfLoadedInstances = new CachedTracker();

            /// <summary>
            /// Seeds every known type as missing, then, for an existing file, lists the tables in
            /// sqlite_master and marks the ones whose names match a mapped type. A newly created
            /// file skips the listing because it has no tables. Tables with names no class maps to
            /// are ignored by the Intersect.
            /// </summary>
            static void InitializeTableExistenceCache(DataStorage dataStorageToBeInitialized, bool isBeingCreated)
            {
                if (dataStorageToBeInitialized == null)
                    throw new ArgumentNullException("dataStorageToBeInitialized");

                if (!dataStorageToBeInitialized.IsConnected)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "DataStorage.InitializeTableExistenceCache(): SQLite, connection to databse is not open.");
                    throw new RenletiaException("DataStorage.InitializeTableExistenceCache(): SQLite, connection to databse is not open.");
                }
                
                // A second initialization logs an error and rebuilds the cache from scratch
                // instead of throwing.
                if (dataStorageToBeInitialized._cacheOfTableExistance.Any())
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "DataStorage.InitializeTableExistenceCache(): Initializing a DataStorage which seems already to have been initialized!");
                    dataStorageToBeInitialized._cacheOfTableExistance.Clear();
                }

                //initialize dictionary so that we don't have to keep checking for non-existing keys
                foreach (Type renletiaType in LookupTypeByTable.Values)
                {
                    dataStorageToBeInitialized._cacheOfTableExistance.AddOrUpdate(renletiaType, false, (key, oldValue) => false);
                }

                if (isBeingCreated)
                    return;

                var tablesFoundInDataStorage = new List<string>();
                // Every GetConnection in this class is paired with ReleaseConnection in a finally
                // block, so the mutex is released even when the query throws.
                var connection = dataStorageToBeInitialized.GetConnection();
                try
                {
                    using (var query = connection.CreateCommand())
                    {
                        query.CommandText = "SELECT name FROM sqlite_master WHERE type='table';";
                        using (SQLiteDataReader dataFromDb = query.ExecuteReader())
                        {
                            while (dataFromDb.Read())
                            {
                                tablesFoundInDataStorage.Add(dataFromDb.GetString(0));
                            }
                        }
                    }
                }
                finally
                {
                    dataStorageToBeInitialized.ReleaseConnection();
                }

                var existingRenletiaTypes = tablesFoundInDataStorage.Intersect(LookupTypeByTable.Keys)
                                                                .Select(existingTableName => LookupTypeByTable[existingTableName]);
                foreach (var type in existingRenletiaTypes)
                    dataStorageToBeInitialized._cacheOfTableExistance.AddOrUpdate(type, true, (key, oldValue) => true);
            }

            /// <summary>
            /// For a new file, writes the assembly's major version into metadata and stops. For an
            /// existing file, reads and parses the stored major version, then fills the per-table
            /// minor versions from the metadata rows carrying the minor-version prefix. A missing
            /// or unparsable major version throws, which the factories turn into a null result;
            /// rows for unknown tables, or for tables absent from the file, are skipped with a
            /// warning.
            /// </summary>
            static void InitializeVersionNumbers(DataStorage dataStorageToBeInitialized, bool isBeingCreated)
            {
                if (dataStorageToBeInitialized == null)
                    throw new ArgumentNullException("dataStorageToBeInitialized");

                if (! dataStorageToBeInitialized.IsConnected)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "DataStorage.GetVersionNumbersOfDatastorage(): SQLite, connection to databse is not open.");
                    throw new RenletiaException("DataStorage.GetVersionNumbersOfDatastorage(): SQLite, connection to databse is not open.");
                }

                // A second initialization logs an error and clears the version cache before
                // refilling it.
                if (dataStorageToBeInitialized._cacheOfTableVersions.Any())
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "DataStorage.GetVersionNumbersOfDatastorage(): Initializing a DataStorage which seems already to have been initialized!");
                    dataStorageToBeInitialized._cacheOfTableVersions.Clear();
                }

                if (isBeingCreated)
                {
                    // SetMetaData runs its own transaction and commits it, so the major-version
                    // row is already in the file when Create returns the storage.
                    dataStorageToBeInitialized.MajorVersionOfDatastorage = MajorVersionOfRenletiaAssembly;
                    dataStorageToBeInitialized.SetMetaData(MetaDataKeyMajorVersion, MajorVersionOfRenletiaAssembly.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return;
                }

                //pre-set to current assembly value
                dataStorageToBeInitialized.MajorVersionOfDatastorage = MajorVersionOfRenletiaAssembly;

                // The major version was pre-set to the assembly value just above because
                // GetMetaDataValue goes through Load, and LoadAllPropertyValues rejects any major
                // version other than the assembly's; with the default 0 the metadata read itself
                // would throw. The connection held here is taken again by that Load on the same
                // thread.
                var connection = dataStorageToBeInitialized.GetConnection();
                try
                {
                    //try get value
                    var majorV = dataStorageToBeInitialized.GetMetaDataValue(MetaDataKeyMajorVersion);
                    if (majorV == null)
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "DataStorage.GetVersionNumbersOfDatastorage(): Meta-data item for the major-version value is missing!");
                        throw new RenletiaException("DataStorage.GetVersionNumbersOfDatastorage(): Meta-data item for the major-version value is missing!");
                    }

                    //try parsing

                    int majorVn;
                    // NumberStyles.None accepts only plain digits: "1" parses, while " 1", "+1" or
                    // "-1" are rejected and fail the open.
                    if (! int.TryParse( majorV, NumberStyles.None, CultureInfo.InvariantCulture, out majorVn))
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "DataStorage.GetVersionNumbersOfDatastorage(): Major-version value can't be parsed into an integer value!");
                        throw new RenletiaException("DataStorage.GetVersionNumbersOfDatastorage(): Major-version value can't be parsed into an integer value!");
                    }
                    dataStorageToBeInitialized.MajorVersionOfDatastorage = majorVn;
                    


                    // The minor versions are read only after the major version parsed, so a file
                    // with an unreadable major version never gets a populated version cache.
                    using (var query = connection.CreateCommand())
                    {
                        // LIKE with a trailing % selects every metadata row whose ID begins with
                        // the minor-version prefix, i.e. one row per table that had its version
                        // recorded.
                        query.CommandText = string.Format("SELECT {0} , value FROM {1} WHERE {0} LIKE '{2}%';",
                                    PrimaryKeyColumnName,
                                    LookupTableByType[typeof(iDataStorageMetadata)],
                                    MetaDataKeyMinorVersionPrefix);


                        try
                        {
                            using (SQLiteDataReader dataFromDb = query.ExecuteReader())
                            {
                                while (dataFromDb.Read())
                                {
                                    string metaDataKey = dataFromDb.GetString(0);
                                    // Versions are stored as text by UpdateTableVersionMetadata; a
                                    // value that is not an integer makes Convert.ToInt32 throw a
                                    // FormatException, which escapes this method and makes the
                                    // factory return null.
                                    int minorVersion = Convert.ToInt32(dataFromDb.GetString(1));
                                    // The table name is the key suffix after the prefix, e.g.
                                    // "Version_Renletia_Minor_X" yields table "X".
                                    var tableName = metaDataKey.Substring(MetaDataKeyMinorVersionPrefix.Length);

                                    // A metadata key naming a table that no loaded class maps to
                                    // is skipped, so files written with extra classes still open.
                                    if (!LookupTypeByTable.ContainsKey(tableName))
                                    {
                                        TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "DataStorage.GetVersionNumbersOfDatastorage(): Ignoring a metadata-item with a minor-version value of {0} for a table named '{1}' which does not match any of the known RenletiaBase derived classes. DataStorage: {2}", minorVersion, tableName, dataStorageToBeInitialized.PathToDbFile);
                                        continue;
                                    }

                                    var type = LookupTypeByTable[tableName];

                                    // This check reads the existence cache, which is why
                                    // InitializeTableExistenceCache has to run first; a version
                                    // row for a table missing from the schema is skipped.
                                    if (!dataStorageToBeInitialized.CheckIfTableExists(type))
                                    {
                                        TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "DataStorage.GetVersionNumbersOfDatastorage(): Ignoring a metadata-item with a minor-version value of {0} for a table named '{1}' which actually does not exist in the SQL-schema. DataStorage: {2}", minorVersion, tableName, dataStorageToBeInitialized.PathToDbFile);
                                        continue;
                                    }

                                    // A table with no version row keeps no entry here and reads as
                                    // version 0 through GetMinorVersionOfSqlTable.
                                    dataStorageToBeInitialized._cacheOfTableVersions.AddOrUpdate(type, minorVersion, (objType, previousMinorVersion) => minorVersion);
                                }
                            }
                        }
                        catch (SQLiteException e)
                        {
                            // SQLite errors are logged with the file path and rethrown unchanged,
                            // so the factory's catch still sees the original exception.
                            TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "DataStorage.GetVersionNumbersOfDatastorage(): Failed loading minor version numbers of the table-schemas of datastorage {0}. {1}: {2}",
                                                        dataStorageToBeInitialized.PathToDbFile, e.GetType().Name, e.Message);
                            throw;
                        }
                    }
                }
                finally
                {
                    dataStorageToBeInitialized.ReleaseConnection();
                }
            }

            #endregion

            #region Public Operations

            #region LoadAndCreate
            /// <summary>
            /// Open an existing RENLETIA instance
            /// </summary>
            /// <param name="pathToDbFile"></param>
            /// <returns></returns>
            public static DataStorage Open(string pathToDbFile)
            {
                // Uses tOperator.UnspecifiedOperator as the operator stamped into audit fields by
                // later saves.
                return Open(pathToDbFile, tOperator.UnspecifiedOperator);
            }

            /// <summary>
            /// Returns null, not an exception, when the file does not exist or initialization
            /// fails; in the failure case the storage is disposed first so its connection is closed
            /// again.
            /// </summary>
            public static DataStorage Open(string pathToDbFile, tOperator currentOperator)
            {
                if (! File.Exists(pathToDbFile))
                {
                    TheTraceSource.TraceEvent( TraceEventType.Warning, 0, "DataStorage.Open(): RENLETIA data-storage file does not exist!");
                    return null;
                }

                var ds = new DataStorage(pathToDbFile,currentOperator, false);

                try
                {
                    InitializeTableExistenceCache(ds, false);
                    InitializeVersionNumbers(ds, false);
                }
                catch (Exception e)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 0, "DataStorage.Open(): Failed to initialize RENLETIA data-storage! {0}: {1}", e.GetType().Name, e.Message);
                    ds.Dispose();
                    return null;
                }

                return ds;
            }

            /// <summary>
            /// Open a dummy instance for accessing the content of RENLETIA without modifying it
            /// </summary>
            /// <param name="pathToDbFile"></param>
            /// <returns></returns>
            public static DataStorage OpenRead(string pathToDbFile)
            {
                // Same as the two-argument overload with tOperator.UnspecifiedOperator as the
                // operator.
                return OpenRead(pathToDbFile, tOperator.UnspecifiedOperator);
            }

            /// <summary>
            /// Open a dummy instance for accessing the content of RENLETIA without modifying it
            /// </summary>
            /// <param name="pathToDbFile"></param>
            /// <returns></returns>
            public static DataStorage OpenRead(string pathToDbFile, tOperator currentOperator)
            {
                // Identical flow to Open except that the connection is read-only, so any save
                // through the returned storage fails when SQLite rejects the write.
                if (!File.Exists(pathToDbFile))
                {
                    TheTraceSource.TraceEvent( TraceEventType.Warning, 0, "DataStorage.OpenRead(): RENLETIA data-storage file does not exist!");
                    return null;
                }

                var ds = new DataStorage(pathToDbFile, currentOperator, true);

                try
                {
                    InitializeTableExistenceCache(ds, false);
                    InitializeVersionNumbers(ds, false);
                }
                catch (Exception e)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 0, "DataStorage.OpenRead(): Failed to initialize RENLETIA data-storage! {0}: {1}", e.GetType().Name, e.Message);
                    ds.Dispose();
                    return null;
                }

                return ds;
            }

            /// <summary>
            /// Delete an existing file and create a new RENLETIA data-storage 
            /// </summary>
            /// <param name="pathToDbFile"></param>
            /// <returns></returns>
            public static DataStorage Create(string pathToDbFile)
            {
                // Same as the two-argument overload with tOperator.UnspecifiedOperator as the
                // operator.
                return Create(pathToDbFile, tOperator.UnspecifiedOperator);
            }

            /// <summary>
            /// Delete an existing file and create a new RENLETIA data-storage 
            /// </summary>
            /// <param name="pathToDbFile"></param>
            /// <returns></returns>
            public static DataStorage Create(string pathToDbFile, tOperator currentOperator)
            {
                // Any file at the path is deleted before the connection opens, so its data is gone
                // even when the initialization below fails and null is returned.
                if (File.Exists(pathToDbFile))
                    File.Delete(pathToDbFile);

                var ds = new DataStorage(pathToDbFile, currentOperator, false);

                try
                {
                    // Creation mode: the schema listing is skipped because the file is empty, and
                    // the major version is written instead of read.
                    InitializeTableExistenceCache(ds, true);
                    InitializeVersionNumbers(ds, true);
                }
                catch (Exception e)
                {
                    TheTraceSource.TraceEvent(  TraceEventType.Error, 0, "DataStorage.Create(): Failed to initialize RENLETIA data-storage! {0}: {1}", e.GetType().Name, e.Message);
                    ds.Dispose();
                    return null;
                }
                return ds;
            }

            /// <summary>
            /// Create a new SQLLite RENLETIA at the given path or open an existing one if there already is one.
            /// </summary>
            /// <param name="pathToDbFile"></param>
            /// <returns></returns>
            public static DataStorage OpenOrCreate(string pathToDbFile)
            {
                // Same as the two-argument overload with tOperator.UnspecifiedOperator as the
                // operator.
                return OpenOrCreate(pathToDbFile, tOperator.UnspecifiedOperator);
            }

            /// <summary>
            /// Create a new SQLLite RENLETIA at the given path or open an existing one if there already is one.
            /// </summary>
            /// <param name="pathToDbFile"></param>
            /// <returns></returns>
            public static DataStorage OpenOrCreate(string pathToDbFile, tOperator currentOperator)
            {
                // The choice depends on file existence alone; an existing file that fails to open
                // yields null and is not recreated.
                if (File.Exists(pathToDbFile))
                {
                    return Open(pathToDbFile, currentOperator);
                }
                return Create(pathToDbFile, currentOperator);
            }

            /// <summary>
            /// Returns false when no "-journal" file sits next to the database; otherwise a storage
            /// is opened and disposed at once, and true reports only that a journal was present.
            /// Open may return null on failure, which the using statement accepts.
            /// </summary>
            public static bool EnsureRollbackOfAnyJournalFile(string pathToDbFile)
            {
                // We could make this much faster by doing what the Transactionscope does, and do it without the whole 
                // "Schema cache is already initialized stuff". 
                // But this function shouldn't be used much anyways
                if (!File.Exists(pathToDbFile + "-journal"))
                    return false;
                using (Open(pathToDbFile))
                {
                    // nothing to-do. This does rollback any existing journals, as long as no DB write operation was running at once
                }
                return true;
            }

            #endregion

            /// <summary>
            /// Acquires the connection mutex, retrying in 100 ms slices and logging each slow
            /// attempt, then counts the acquisition and returns the one shared connection. Each
            /// call must be balanced by exactly one ReleaseConnection from the same thread, because
            /// only the owning thread can release a Mutex.
            /// </summary>
            public SQLiteConnection GetConnection()
            {
                // try to get access to the SQLiteConnection
                // we do this for at most 100ms so we can determine concurrent connection problems early.
                // Otherwise, logging/tracing threads might block for a looong time
                while (!_mutexConnectionAccess.WaitOne(100))
                {
                    TheTraceSource.TraceEvent( TraceEventType.Information, 20000, "Renletia.DataStorage.GetConnection(): It is taking more than 100ms to access the SQLiteConnection to {0}. Looks like it is beeing locked by another concurrent operation. Retrying...", PathToDbFile);
                }

                // The count is changed only while the mutex is held; the outermost acquisition
                // (count 1) records its thread ID, and a later nested acquisition from a different
                // thread is reported as a warning.
                _connectionGetCount++;
                if (_connectionGetCount == 1)
                {
                    _idOfThreadWhichCurrentlyOwnsTheMutex = Thread.CurrentThread.ManagedThreadId;
                }
                else if (_idOfThreadWhichCurrentlyOwnsTheMutex != Thread.CurrentThread.ManagedThreadId)  
                {
                    TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "Renletia.DataStorage.GetConnection(): Two different threads are concurrently using the same SQLiteConnection instance to access {0}!", PathToDbFile);
                }
                
                return _theConnection; 
            }

            /// <summary>
            /// Decrements the nesting count before releasing the mutex; a count below zero is only
            /// logged and the release is still attempted.
            /// </summary>
            public void ReleaseConnection()
            {
                _connectionGetCount--;

                if (_connectionGetCount < 0)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "Renletia.DataStorage.ReleaseConnection(): Error in SQLiteConnection reference counting!. Seems like we are calling ReleaseConnection() more often than GetConnection() !");
                }

                _mutexConnectionAccess.ReleaseMutex();
            }

            /// <summary>
            /// Reflects the live connection state, so it turns false after Dispose closes the
            /// connection.
            /// </summary>
            public bool IsConnected { get { return _theConnection.State == ConnectionState.Open; } }

            /// <summary>
            /// Returns a new TransactionScope bound to this storage; the caller disposes it and
            /// calls CommitTransaction to keep the work, as the Save, SaveMany and SetMetaData
            /// wrappers do.
            /// </summary>
            public TransactionScope BeginTransaction()
            {
                return new TransactionScope(this);
            }

            /// <summary>
            /// Copies the open database into another file through SQLite's online backup, 1000
            /// pages per step with 100 ms between retries, using a destination connection with
            /// foreign keys, journaling and sync turned off. The return value is always true;
            /// failures surface as exceptions.
            /// </summary>
            public bool CopyDbFileTo(string copyFileName)
            {
                if (string.IsNullOrWhiteSpace(copyFileName))
                    throw new ArgumentNullException();

                SQLiteConnection source = _theConnection;
                using (SQLiteConnection dest = new SQLiteConnection(string.Format("Data Source='{0}' ; Foreign Keys=False ; Journal Mode=Off ; Synchronous=Off ; Enlist=False ;",copyFileName)))
                {
                    dest.Open();
                    source.BackupDatabase(dest, "main", "main", 1000, null, 100);
                }
                
                return true;         
            }

            #endregion

            #region Internal and Private Operations

            /// <summary>
            /// OrderByDescending on a bool puts true first, so ID leads and the remaining columns
            /// follow by name under the default string comparer; e.g. Tag, ID, Caption become ID,
            /// Caption, Tag.
            /// </summary>
            internal static IEnumerable<RenletiaPropertyMapping> SortPropertyMappingsByColumnName(IEnumerable<RenletiaPropertyMapping> propertyMappings)
            {
                return propertyMappings.OrderByDescending(property => property.ColumnName == PrimaryKeyColumnName) //make sure that ID is first column
                                       .ThenBy(property => property.ColumnName);
            }

            /// <summary>
            /// Builds one SQL batch: CREATE TABLE with the columns derived from the mappings, then
            /// one CREATE INDEX per queryable reference column plus UpdatedOn, all with IF NOT
            /// EXISTS so existing objects do not make it fail. It runs inside the caller's
            /// transaction and then records the class's minor version in metadata.
            /// </summary>
            private static void CreateSQLTable(Type renletiaType, TransactionScope transactionScope)
            {
                using (new ActivityScope("Creating SQL table to host instances of " + renletiaType.Name))
                {
                    var sortedPropertyMappings = SortPropertyMappingsByColumnName(GetPropertyInfosAndMappings(renletiaType).Values);
                    List<string> columns;
                    List<string> indexColumns;
                    GenerateDataDefinitionStatementsForColumns(sortedPropertyMappings, out columns, out indexColumns);

                    var tableName = LookupTableByType[renletiaType];

                    //create table and indices
                    var sqlCreateTable = "CREATE TABLE IF NOT EXISTS " + tableName + " (" + String.Join(",", columns.ToArray()) + ");";

                    // UpdatedOn always receives an index, matching the UpdatedOn filter in
                    // GetInstancesChangedSince and the MAX in GetMostRecentUpdateTimestamp.
                    indexColumns.Add("UpdatedOn");

                    //create index for all referenced objects
                    foreach (var column in indexColumns)
                    {
                        //Indices for foreign keys improve performance dramatically
                        sqlCreateTable += "CREATE INDEX IF NOT EXISTS index_" + tableName + "_" + column + " ON " + tableName + " (" + column + ");";
                    }

                    using (var sqlCommand = new SQLiteCommand(sqlCreateTable))
                    {
                        var result = transactionScope.ExecuteCommand(sqlCommand);
                        if (result < 0)
                        {
                            TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "CreateSQLTable(Type renletiaType, TransactionScope transactionScope): Error executing sqlCommand.");
                        }
                    }

                    // The freshly created table matches the class's current declaration, so its
                    // declared minor version is recorded.
                    UpdateTableVersionMetadata(renletiaType, LookupMinorVersionByType[renletiaType], transactionScope);
                }
            }

            /// <summary>
            /// Writes the table's minor version into metadata when both the metadata and operator
            /// tables exist. Before they do, the write is skipped and the pending flag set, so once
            /// both exist the versions of those two tables are written alongside. The in-memory
            /// version cache is updated in every case, even when nothing was written.
            /// </summary>
            internal static void UpdateTableVersionMetadata(Type renletiaType, int minorVersion, TransactionScope transactionScope)
            {
                var tableName = LookupTableByType[renletiaType];

                if (transactionScope.RENLETIADataStorage.CheckIfTableExists(typeof (iDataStorageMetadata)) &&
                    transactionScope.RENLETIADataStorage.CheckIfTableExists(typeof (tOperator)))
                {
                    // The row ID is the prefix followed by the table name, and the value is the
                    // version number as text.
                    transactionScope.SetMetaData(MetaDataKeyMinorVersionPrefix + tableName, minorVersion.ToString());

                    if (transactionScope.RENLETIADataStorage._isPendingToSaveVersionNumberOfMetadataAndOperatorTables)
                    {
                        transactionScope.SetMetaData(
                                                     MetaDataKeyMinorVersionPrefix +
                                                     LookupTableByType[typeof (iDataStorageMetadata)],
                                                     LookupMinorVersionByType[typeof (iDataStorageMetadata)].ToString());
                        transactionScope.SetMetaData(
                                                     MetaDataKeyMinorVersionPrefix +
                                                     LookupTableByType[typeof (tOperator)],
                                                     LookupMinorVersionByType[typeof (tOperator)].ToString());
                    }
                }
                else
                {
                    transactionScope.RENLETIADataStorage._isPendingToSaveVersionNumberOfMetadataAndOperatorTables = true;
                }

                //We don't use transaction here because it is not needed and we want to save a few cycles
                transactionScope.RENLETIADataStorage._cacheOfTableVersions.AddOrUpdate(renletiaType, minorVersion, (key, value) => minorVersion);
            }

            /// <summary>
            /// Emits one column definition per mapping: the quoted name, its SQLite type, NULL or
            /// NOT NULL, PRIMARY KEY for ID and an optional DEFAULT. A reference also gets a
            /// nullable TEXT companion column with a "_Table" suffix that holds the referenced
            /// object's table. E.g. a nullable reference "Owner" yields "Owner" TEXT NULL and
            /// "Owner_Table" TEXT NULL, and Owner is indexed unless marked non-queryable.
            /// </summary>
            internal static void GenerateDataDefinitionStatementsForColumns(IEnumerable<RenletiaPropertyMapping> propertyMappings, out List<string> tableColumns, out List<string> indexColumns)
            {
                tableColumns = new List<string>();
                indexColumns = new List<string>();

                foreach (var propertyMapping in propertyMappings)
                {
                    // A list mapping flagged nullable is only logged; its column is still created
                    // NOT NULL below.
                    if (propertyMapping.DataType == RenletiaDataTypes.ListOfReferences && propertyMapping.IsNullable)
                    {
                        TheTraceSource.TraceEvent(TraceEventType.Warning, 0, "Lists of references aren't allowed to be nullable!");
                    }

                    // Column names are double-quoted, so names that are SQL keywords still work as
                    // column names.
                    string column = "\"" + propertyMapping.ColumnName + "\" ";
                    column += SQLiteTypeToSQLiteString(propertyMapping.DataType);

                    if (propertyMapping.DataType != RenletiaDataTypes.ListOfReferences && propertyMapping.IsNullable ) // lists of references always are NOT NULL (they are just empty when there aren't any)
                    {
                        column += " NULL";
                    }
                    else
                    {
                        column += " NOT NULL";
                    }

                    // The primary key on ID is what lets INSERT OR REPLACE in Save replace an
                    // existing row with the same ID instead of adding a second row.
                    if (propertyMapping.ColumnName.Equals(PrimaryKeyColumnName))
                    {
                        column += " PRIMARY KEY";
                    }

                    if (!string.IsNullOrWhiteSpace(propertyMapping.DdlDefaultValue))
                    {
                        // The default is inserted as raw SQL text, so a text default has to carry
                        // its own quotes in the mapping.
                        column = column + " DEFAULT " + propertyMapping.DdlDefaultValue;
                    }

                    tableColumns.Add(column);

                    if (propertyMapping.DataType == RenletiaDataTypes.Reference)
                    {
                        // The companion column stays nullable whatever the reference mapping says,
                        // because a null reference stores NULL in both columns.
                        column = "\"" + propertyMapping.ColumnName + "_Table\" ";
                        column += SQLiteTypeToSQLiteString(RenletiaDataTypes.Text);
                        column += " NULL";
                        tableColumns.Add(column);

                        if (!propertyMapping.IsNonQueryable)
                            indexColumns.Add(propertyMapping.ColumnName);
                    }
                    // lists of references are saved to the same column because their child items may be different renletiaTypes. The only thing we can do is store their id's delimited with a ";" 
                }
            }

            /// <summary>
            /// Creates the type's table the first time an instance of it is saved, then marks it as
            /// existing in this storage's cache. The transaction must belong to this storage, since
            /// the CREATE runs in it while the cache being updated is this instance's own.
            /// </summary>
            private void EnsureTableExists(Type objType, TransactionScope transactionScope)
            {
                if (! ReferenceEquals(transactionScope.RENLETIADataStorage, this))
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "EnsureTableExists(Type objType, TransactionScope transactionScope): transactionScopes DataStorage doesn't match instance.");
                    throw new RenletiaException("EnsureTableExists(Type objType, TransactionScope transactionScope): transactionScopes DataStorage doesn't match instance.");
                }

                if (CheckIfTableExists(objType))
                    return;

                CreateSQLTable(objType, transactionScope);
                
                //We don't use transaction here because it is not needed and we want to save a few cycles
                _cacheOfTableExistance.AddOrUpdate(objType, true, (key, oldValue) => true);
            }

            /// <summary>
            /// GetOrAdd with false means asking about a type never seen records it as missing
            /// instead of throwing, so callers can filter type lists with this method directly.
            /// </summary>
            internal bool CheckIfTableExists(Type objectType)
            {
                return _cacheOfTableExistance.GetOrAdd(objectType, false);
            }

            /// <summary>
            /// Snapshot list of the types whose tables are known to exist, built fresh on every
            /// read.
            /// </summary>
            public IReadOnlyList<Type> RenletiaTypesWithExistingTables
            {
                get
                {
                    return _cacheOfTableExistance.Where(kvp=>kvp.Value).Select(kvp=>kvp.Key).ToList();
                }
            }

            /// <summary>
            /// Returns the shared cached dictionary for the type; callers only read it, because
            /// every storage and comparer in the process works on the same object.
            /// </summary>
            internal static ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping> GetPropertyInfosAndMappings(Type renletiaType)
            {
                return _cacheOfPropertyInfosAndMappingsForEachType.GetOrAdd(renletiaType, PropertyInfosAndMappingsFactory);
            }

            /// <summary>
            /// Collects the public and non-public instance properties of the type that carry a
            /// mapping attribute; more than one mapping on a property throws. Attributes are read
            /// from the property as the type declares it, so a subclass overriding a mapped virtual
            /// property such as Caption must repeat the attribute on the override, or that column
            /// leaves the mapping.
            /// </summary>
            private static ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping> PropertyInfosAndMappingsFactory(Type renletiaType)
            {
                var pInfoAndMappingCollection = new ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping>();

                var properties = renletiaType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (var propertyInfo in properties)
                {
                    //we only need mappings which where defined as attribute, not inherited ones
                    var renletiaAttributes = propertyInfo.GetCustomAttributes(typeof(RenletiaPropertyMapping), false).Cast<RenletiaPropertyMapping>().ToArray();
                    if (! renletiaAttributes.Any())
                        continue;
                    
                    if (renletiaAttributes.Length > 1)
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "PropertyInfosAndMappingsFactory(Type renletiaType): More than one RenletiaPropertyMapping-Attribute found.");
                        throw new RenletiaException("PropertyInfosAndMappingsFactory(Type renletiaType): More than one RenletiaPropertyMapping-Attribute found.");
                    }

                    // Each PropertyInfo is distinct, so TryAdd always succeeds here.
                    pInfoAndMappingCollection.TryAdd(propertyInfo, renletiaAttributes[0]);
                }
                return pInfoAndMappingCollection;
            }

            /// <summary>
            /// References and lists map to TEXT because they store IDs; a value not listed here
            /// yields an empty string, which leaves the column without a declared type.
            /// </summary>
            private static string SQLiteTypeToSQLiteString(RenletiaDataTypes sQLiteTypes)
            {
                var result = "";
                if (sQLiteTypes == RenletiaDataTypes.Blob)
                    result = "BLOB";
                else if (sQLiteTypes == RenletiaDataTypes.Boolean)
                    result = "BOOLEAN";
                else if (sQLiteTypes == RenletiaDataTypes.DateTime)
                    result = "DATETIME";
                else if (sQLiteTypes == RenletiaDataTypes.Double)
                    result = "DOUBLE";
                else if (sQLiteTypes == RenletiaDataTypes.Reference)
                    result = "TEXT";
                else if (sQLiteTypes == RenletiaDataTypes.ListOfReferences)
                    result = "TEXT";
                else if (sQLiteTypes == RenletiaDataTypes.Integer)
                    result = "INT";
                else if (sQLiteTypes == RenletiaDataTypes.Text)
                    result = "TEXT";
                return result;
            }

            /// <summary>
            /// Under the tracker lock, returns the instance already tracked for this ID or creates
            /// and attaches a dummy, so repeated lookups of one ID yield the same object. The
            /// lookup is by ID only; typeOfDummy is used only when a new dummy is created. A
            /// tracked instance belonging to another storage throws.
            /// </summary>
            public RenletiaBase GetExistingInstanceOrCreateLazyLoadingDummy(Type typeOfDummy, string sqlIdOfDummy)
            {
                lock (_cachedTrackerOfLoadedInstances.CachedTrackerOperationLock)
                {
                    RenletiaBase foundObj = _cachedTrackerOfLoadedInstances.Get<RenletiaBase>(sqlIdOfDummy);
                    if (foundObj == null)
                    {
                        foundObj = RenletiaBase.LazyLoadingDummyFactory(typeOfDummy, sqlIdOfDummy);
                        Attach(foundObj); 
                    }
                    else if (! ReferenceEquals(foundObj.OriginDataStorage, this))
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "GetExistingInstanceOrCreateLazyLoadingDummy(Type typeOfDummy, string sqlIdOfDummy):renletiaObjs DataStorage doesn't match instance");
                        throw new RenletiaException("GetExistingInstanceOrCreateLazyLoadingDummy(Type typeOfDummy, string sqlIdOfDummy):renletiaObjs DataStorage doesn't match instance");
                    }
                    
                    return foundObj;
                }
            }

            #region Loading
            
            /// <summary>
            /// Wraps LoadMany for one ID and returns the first instance or null when none survived
            /// loading; a missing table or a missing row throws RenletiaObjectNotFoundException
            /// from LoadMany.
            /// </summary>
            public T Load<T>(string sqlId, Type trueType = null) where T: RenletiaBase
            {
                List<T> result = LoadMany<T>(new List<string> { sqlId }, trueType);

                if (result.Count != 0 && result.Count != 1)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "Load<T>(string sqlId, Type trueType = null) where T : RenletiaBase: More than one instance of an object was loaded." );
                }

                return result.FirstOrDefault();
            }

            /// <summary>
            /// trueType picks the table and concrete class when T is a base type and must equal T
            /// or derive from it. Each ID resolves to its tracked instance or a new dummy, then all
            /// are filled by one batched query. Instances still marked as needing loading
            /// afterwards are dropped with a warning, so the result can be shorter than the ID
            /// list; otherwise it keeps the input order.
            /// </summary>
            public List<T> LoadMany<T>(List<string> sqlIds, Type trueType = null) where T : RenletiaBase
            {
                if (trueType == null)
                    trueType = typeof(T);
                else if (trueType != typeof(T))
                { 
                    if (!trueType.IsSubclassOf(typeof(T)))
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "LoadMany<T>(List<string> sqlIds, Type trueType = null) where T : RenletiaBase: trueType is not equal or subclass of T, cannot create instance.");
                        throw new RenletiaException("LoadMany<T>(List<string> sqlIds, Type trueType = null) where T : RenletiaBase: trueType is not equal or subclass of T, cannot create instance.");
                    }
                }

                // An empty ID list returns an empty list. A missing table throws
                // RenletiaObjectNotFoundException instead.
                if (sqlIds.Count == 0)
                {
                    // An empty ID list returns at once without consulting the table cache, so
                    // callers get an empty list even when the table does not exist.
                    TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "DataStorage.LoadMany<{0}>() was called with an empty list of SQL-IDs to be loaded from DataStorage {1}", trueType.Name, PathToDbFile);
                    // may happen easily when a list of reference properties was null and not empty
                    return new List<T>();
                }

                if (!CheckIfTableExists(trueType))
                {
                    // may happen easily when an empty renletia data-storage without any tables is opened
                    TheTraceSource.TraceEvent(  TraceEventType.Information, 20000, "DataStorage.LoadMany<{0}>(): Attempted to load {1} objects from a datastorage which does not contain any. (No table)", trueType.Name, sqlIds.Count);
                    throw new RenletiaObjectNotFoundException(String.Format("Can't load any objects of type {0} from DataStorage at {1} because there are none (Table does not exist, yet.)", trueType.Name, PathToDbFile));
                }

                var objectsToLoad = new List<RenletiaBase>();
                foreach (string sqlId in sqlIds)
                {
                    // Tracked instances are reused, so loading an ID that is already in memory
                    // returns that same object; whether it is reread depends on its flags in
                    // LoadAllPropertyValues.
                    RenletiaBase i = GetExistingInstanceOrCreateLazyLoadingDummy(trueType, sqlId);
                    objectsToLoad.Add(i);
                }

                var result = LoadAllPropertyValues(objectsToLoad);

                if (!result)
                {
                    return new List<T>();
                }

                // Any instance still flagged as needing loading counts as failed and is removed
                // from the result.
                var errorCount = objectsToLoad.RemoveAll(o => o.RequiresLoadingFromDatabase);
                if (errorCount != 0)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "LoadMany<T>(List<string> sqlIds, Type trueType = null) where T : RenletiaBase: Failed to load " + errorCount + " RENLETIA objects!");
                }

                return objectsToLoad.Cast<T>().ToList();
            }
            
            
            /// <summary>
            /// Single-instance entry used by MakeSureInstanceWasLoadedFromDatabase for lazy
            /// loading.
            /// </summary>
            internal bool LoadAllPropertyValues(RenletiaBase objectToLoad) { return LoadAllPropertyValues(new List<RenletiaBase>{objectToLoad}); } //might raise a concurrency issue

            /// <summary>
            /// Requires every instance to have an ID and all to share one concrete type, because a
            /// single query against one table serves the whole batch. Batches above 900 are split
            /// into chunks of 900 and loaded recursively; the property query runs only when the
            /// first instance that actually needs loading is reached.
            /// </summary>
            private bool LoadAllPropertyValues(List<RenletiaBase> objectsToLoad)
            {
                if (!objectsToLoad.Any())
                    return true;

                if (objectsToLoad.Any(o => o.SqlId == null))
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "LoadAllPropertyValues(List<RenletiaBase> objectsToLoad): SqlId of object is null.");
                    throw new RenletiaException("LoadAllPropertyValues(List<RenletiaBase> objectsToLoad): SqlId of object is null.");
                }

                if (objectsToLoad.Select(o => o.GetType()).Distinct().Count() != 1)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "LoadAllPropertyValues(List<RenletiaBase> objectsToLoad): Not all objects of same type.");
                    throw new RenletiaException("LoadAllPropertyValues(List<RenletiaBase> objectsToLoad): Not all objects of same type.");
                }

                //Too many items for SQLite?
                if (objectsToLoad.Count > 900)
                {
                    // Keeps the @id parameters of each query below SQLite's long-standing default
                    // limit of 999 host parameters. Example: 2000 instances become chunks of 900,
                    // 900 and 200, and the result is false if any chunk returned false.
                    var totalResult = true;
                    for (var i = 0;;i++)
                    {
                        var loadChunk = objectsToLoad.Skip(i*900).Take(900).ToList();
                        if (! loadChunk.Any())
                            break;
                        
                        if (!LoadAllPropertyValues(loadChunk))
                            totalResult = false;
                    }
                    return totalResult;
                }


                // Everything below runs inside an activity scope labelled with the type name and
                // batch size.
                using (new ActivityScope($"LoadAllPropertyValues({objectsToLoad.First().GetType().Name}[{objectsToLoad.Count}])"))
                {
                    // Files whose stored major version differs from the assembly's in either
                    // direction are refused before any query runs.
                    if (MajorVersionOfDatastorage > MajorVersionOfRenletiaAssembly)
                        throw new ArgumentException("RENLETIA File not supported. Bigger MajorNumber found");
                    if (MajorVersionOfDatastorage < MajorVersionOfRenletiaAssembly)
                        throw new ArgumentException("ToDo: RENLETIA File needs to be converted to new MajorVersion");

                    // All IDs of the batch are queried together, including those of instances that
                    // turn out not to need loading.
                    var allSqlIds = objectsToLoad.Select(x => x.SqlId).ToList();
                    var firstType = objectsToLoad[0].GetType();
                    var propertyInfosAndMappings = GetPropertyInfosAndMappings(firstType);
                    Dictionary<string, Dictionary<string, object>> propertyValues = null;

                    foreach (var objectToLoad in objectsToLoad)
                    {
                        lock (objectToLoad._serializationLock)
                        {
                            // Instances already loaded and unchanged are skipped; instances with
                            // unsaved changes are overwritten from the file just like dummies,
                            // which discards those changes.
                            if ((objectToLoad.RequiresLoadingFromDatabase) || (objectToLoad.WasChanged))
                            {
                                if (propertyValues == null)
                                    if (! GetPropertiesFromDatabase(allSqlIds, firstType, propertyInfosAndMappings, out propertyValues))
                                        return false;

                                LoadPropertiesOfObject(objectToLoad, propertyInfosAndMappings, propertyValues);
                            }
                        }
                    }

                    return true;
                }
            }
            
            private bool GetPropertiesFromDatabase(List<string> sqlIDOfObjectsToLoad, Type typeToLoad, ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping> propertyInfosAndMappings, out Dictionary<string, Dictionary<string, object>> rowColumnList)
            {
                // One condition per ID joined with OR, e.g. three IDs give "ID=@id0 OR ID=@id1 OR
                // ID=@id2", each bound as a parameter below.
                var queryWhereCondition = string.Join(" OR ", sqlIDOfObjectsToLoad.Select((sqlId, index) => "ID=@id" + index));
                // Columns newer than the table's recorded minor version are left out of the
                // SELECT, so an older file is never asked for columns it lacks.
                int minorVersionOfSqlTableSchema = GetMinorVersionOfSqlTable(typeToLoad);
                // register columns from mapping which are required in this minor version
                var columnsWhichAreRequiredByCurrentMinorVersion = propertyInfosAndMappings.Values.Where(propMap => propMap.ExistsSinceMinorVersion <= minorVersionOfSqlTableSchema).ToList();

                var columns = columnsWhichAreRequiredByCurrentMinorVersion.Select(c => c.ColumnName).ToList(); // copies array
                columns.AddRange(columnsWhichAreRequiredByCurrentMinorVersion.Where(sqlCol => sqlCol.DataType == RenletiaDataTypes.Reference)
                                                           .Select(c => c.ColumnName + "_Table"));

                // Pre-creates one empty column map per requested ID; the IDs must be distinct,
                // since ToDictionary throws on a repeated key. An entry still empty after the
                // query marks a row that was not found.
                rowColumnList = sqlIDOfObjectsToLoad.ToDictionary(sqlId => sqlId, sqlId => new Dictionary<string, object>());
                var connection = GetConnection();
                try
                {
                    using (var sqlCommand = connection.CreateCommand())
                    {
                        sqlCommand.CommandText = String.Format("SELECT {0} FROM {1} WHERE {2}", String.Join(",", columns.ToArray()), LookupTableByType[typeToLoad], queryWhereCondition);
                        for (var index = 0; index < sqlIDOfObjectsToLoad.Count; index++)
                        {
                            sqlCommand.Parameters.AddWithValue("@id" + index, sqlIDOfObjectsToLoad[index]);
                        }
                        try
                        {
                            using (SQLiteDataReader dataFromDb = sqlCommand.ExecuteReader())
                            {
                                while (dataFromDb.Read())
                                {
                                    // Each row is matched to its entry by the text of its ID
                                    // column, and every selected column, including the "_Table"
                                    // companions, is copied raw.
                                    Dictionary<string, object> columnList = rowColumnList[dataFromDb[PrimaryKeyColumnName].ToString()];
                                    foreach (var column in columns)
                                    {
                                        columnList.Add(column, dataFromDb[column]);
                                    }
                                }
                            }
                        }
                        catch (SQLiteException e)
                        {
                            // SQLite errors, such as a requested column that the schema lacks, are
                            // wrapped as RenletiaSchemaException with the type and file path.
                            throw new RenletiaSchemaException("Failed to load an RENLETIA-object of type '" + typeToLoad.FullName + "' from data-storage at " + PathToDbFile + Environment.NewLine + "Reason:" + Environment.NewLine + e.Message, e);
                        }
                    }
                }
                finally
                {
                    ReleaseConnection();
                }

                // IDs without a row throw RenletiaObjectNotFoundException listing them, so the
                // method returns true whenever it returns at all.
                var whereArgs = rowColumnList.Where(c => c.Value.Count == 0).ToList();
                if (whereArgs.Any())
                {
                    throw new RenletiaObjectNotFoundException(string.Format("RenletiaBase.DataStorage.GetPropertiesFromDatabase(): Could not find and {0} objects with SqlId: {1}", typeToLoad.Name, string.Join(" ; ", whereArgs.Select(c => c.Key))));
                }

                // Every found row must carry every requested column before any property is
                // written.
                if (rowColumnList.Any(x => !(x.Value.Count == columns.Count)))
                {
                    throw new RenletiaException("RenletiaBase.DataStorage.GetPropertiesFromDatabase(): Query failed to obtain as many columns as there are properties to be loaded from SQL!");
                }
                return true;
            }

            /// <summary>
            /// Writes each stored value of one row into its property, converting by data type, then
            /// runs the minor-version migration and marks the instance loaded and unchanged.
            /// Assigning through the setters marks the instance changed along the way; the final
            /// reset of WasChanged undoes that. The instance must belong to this storage.
            /// </summary>
            private void LoadPropertiesOfObject(RenletiaBase objToLoad, ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping> propertyInfosAndMappings, Dictionary<string, Dictionary<string, object>> rowColumnList)
            {
                if (!ReferenceEquals(objToLoad.OriginDataStorage, this))
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "LoadPropertiesOfObject(): Object OriginDataStorage doesn't match instance.");
                    throw new RenletiaException("LoadPropertiesOfObject(): Object OriginDataStorage doesn't match instance.");
                }

                // The row's own MinorVersion column, not the table's version, decides which
                // properties this row has; a row written under version 1 skips mappings that exist
                // only since version 2, leaving those properties at their current values.
                var minorVersionOfRow = (int) rowColumnList[objToLoad.SqlId]["MinorVersion"];
                foreach (var propAndMapping in propertyInfosAndMappings)
                {
                    PropertyInfo propertyInfo = propAndMapping.Key;
                    RenletiaPropertyMapping renletiaPropertyMapping = propAndMapping.Value;

                    if (renletiaPropertyMapping.ExistsSinceMinorVersion > minorVersionOfRow)
                        continue; // Don't load properties which don't exist in the database on the rows^table-schema version (because its from an older version)

                    object persistedPropertyValue = rowColumnList[objToLoad.SqlId][renletiaPropertyMapping.ColumnName];
                    if (persistedPropertyValue is DBNull)
                    {
                        persistedPropertyValue = null;
                    }

                    if (persistedPropertyValue is DateTime)
                    {
                        // DateTime values are converted to UTC; one read back as Local or
                        // Unspecified kind is shifted by the local offset, while one already of
                        // Utc kind is kept.
                        persistedPropertyValue = ((DateTime) persistedPropertyValue).ToUniversalTime();
                    }


                    // A null or empty ID becomes null; otherwise the "_Table" column names the
                    // referenced class, and the reference resolves to the tracked instance or a
                    // new dummy without loading it, which keeps loading of object graphs lazy.
                    if (renletiaPropertyMapping.DataType == RenletiaDataTypes.Reference)
                    {
                        if (persistedPropertyValue == null)
                        {
                            propertyInfo.SetValue(objToLoad, null);
                            continue;
                        }

                        string idOfReferencedobj = persistedPropertyValue.ToString();
                        if (string.IsNullOrEmpty(idOfReferencedobj))
                        {
                            propertyInfo.SetValue(objToLoad, null);
                        }
                        else
                        {
                            // DBNull turns into an empty string under ToString, so an ID stored
                            // without its table name also ends in the unknown-class exception
                            // below.
                            var tableName = rowColumnList[objToLoad.SqlId][renletiaPropertyMapping.ColumnName + "_Table"].ToString();
                            if (!LookupTypeByTable.ContainsKey(tableName))
                            {
                                throw new RenletiaSchemaException("Couldn't resolve a reference to an unknown RENLETIA class named '" + tableName + "' in data-storage at " + PathToDbFile);
                            }
                            Type refType = LookupTypeByTable[tableName];

                            RenletiaBase refObj = GetExistingInstanceOrCreateLazyLoadingDummy(refType, idOfReferencedobj);
                            propertyInfo.SetValue(objToLoad, refObj);
                        }
                    }
                    else if (renletiaPropertyMapping.DataType == RenletiaDataTypes.ListOfReferences)
                    {
                        // Lists are stored as IDs joined with ";" in a NOT NULL column, so a NULL
                        // here throws, while an empty or whitespace string yields an empty list.
                        if (persistedPropertyValue == null)
                        {
                            TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "LoadPropertiesOfObject(...): persistedPropertyValue is null");
                            throw new NullReferenceException("persistedPropertyValue is null");
                        }

                        string idsOfReferencedobjects = persistedPropertyValue.ToString();



                        // An empty string means an empty list; the property is then set to a new
                        // empty list.
                        if (! string.IsNullOrWhiteSpace(idsOfReferencedobjects))
                        {
                            // Example: "a;b" loads the two instances a and b; "a;;b" contains an
                            // empty entry, which is rejected below unless the mapping allows
                            // nulls.
                            var sqlIdsOfReferencedObjects = idsOfReferencedobjects.Split(';');
                            if (! renletiaPropertyMapping.IsNullable && sqlIdsOfReferencedObjects.Any(string.IsNullOrWhiteSpace))
                            {
                                throw new RenletiaSchemaException("The ListOfReferences property at " + objToLoad.GetType().Name + "." + propertyInfo.Name + " doesn't allow null-references!");
                            }

                            var argumentTypes = propertyInfo.PropertyType.GetGenericArguments();
                            if (argumentTypes.Length != 1)
                            {
                                TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "LoadPropertiesOfObject(...): More than one argumentType found.");
                            }
                            Type elementType = argumentTypes[0];

                            //load full real objects (not proxies)
                            var loadedObjects = LoadMany<RenletiaBase>(sqlIdsOfReferencedObjects.ToList(), elementType);
                            // The loaded elements are cast to Annotation, so a list mapping has to
                            // hold Annotation-derived types.
                            var annotations = new ListOfReferences<Annotation>(loadedObjects.Cast<Annotation>());
                            propertyInfo.SetValue(objToLoad, annotations);
                        }
                        else
                        {
                            propertyInfo.SetValue(objToLoad, new ListOfReferences<Annotation>());
                        }
                    }
                    else if (renletiaPropertyMapping.DataType == RenletiaDataTypes.Blob)
                    {
                        if (persistedPropertyValue == null)
                        {
                            propertyInfo.SetValue(objToLoad, null);
                        }
                        else
                        {
                            // The property's declared type needs a public parameterless
                            // constructor; the instance is created empty and filled with FromBlob
                            // from the stored bytes.
                            var blob = (byte[]) persistedPropertyValue;

                            var blobObj = (IBlobable) Activator.CreateInstance(propertyInfo.PropertyType);
                            blobObj.FromBlob(blob);
                            propertyInfo.SetValue(objToLoad, blobObj);
                        }
                    }
                    else if (renletiaPropertyMapping.DataType == RenletiaDataTypes.Text)
                    {
                        if (persistedPropertyValue == null)
                            propertyInfo.SetValue(objToLoad, null);
                        else
                        {
                            // Text values go through the property type's TypeConverter, so a
                            // string property gets the text as is and other types, such as enums,
                            // are parsed from the ToString form Save wrote.
                            object castedPropValue = TypeDescriptor.GetConverter(propertyInfo.PropertyType).ConvertFrom(persistedPropertyValue);
                            propertyInfo.SetValue(objToLoad, castedPropValue);
                        }
                    }
                    else if (renletiaPropertyMapping.DataType == RenletiaDataTypes.Double)
                    {
                        // A NULL double loads as NaN.
                        if (persistedPropertyValue == null)
                            propertyInfo.SetValue(objToLoad, double.NaN);
                        else
                            propertyInfo.SetValue(objToLoad, persistedPropertyValue);
                    }
                    else // e.g. bool int and DateTime
                    {
                        // Boolean, integer and date values are assigned as the provider returns
                        // them, so the provider's type for the column has to match the property
                        // type.
                        propertyInfo.SetValue(objToLoad, persistedPropertyValue);
                    }
                }
                // Migration runs after all stored values are set and before the flags are reset,
                // so changes it makes do not leave the instance marked as changed.
                MigrationManager.MigrateInstanceThroughAllMinor(objToLoad);

                objToLoad.RequiresLoadingFromDatabase = false;
                objToLoad.WasChanged = false;
            }
            #endregion

            /// <summary>
            /// Load an instance from any class implementing the given interface.<para />
            /// This methods queries all tables in this DataStorage until an instance with the
            /// matching sqlId is found, therefore it is slower than the .Load() - method
            /// </summary>
            /// <typeparam name="T"></typeparam>
            /// <param name="sqlId"></param>
            /// <returns></returns>
            public T Load_polymorphic<T>(string sqlId) where T : RenletiaBase
            {
                // A null or empty ID returns null. A tracked instance that is loaded and unchanged
                // is returned directly; otherwise every existing table of a non-abstract subtype
                // of T is probed for the ID in the order GetAllNonAbstractSubTypes yields them,
                // and the first match is loaded with its concrete type. No match returns null.
                if (string.IsNullOrEmpty(sqlId))
                {
                    return null;
                }

                T result = _cachedTrackerOfLoadedInstances.Get<T>(sqlId);
                if (result != null)
                {
                    if (!ReferenceEquals(result.OriginDataStorage, this))
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "Load_polymorphic<T>(string sqlId): Found matching object in cache, but its OriginDataStorage doesn't match the DataStorage from which this is being loaded!");
                        throw new RenletiaException("Load_polymorphic<T>(string sqlId): Found matching object in cache, but its OriginDataStorage doesn't match the DataStorage from which this is being loaded!");
                    }
                    // A cached dummy or changed instance falls through to the table probe and is
                    // then refreshed by Load.
                    if (!(result.RequiresLoadingFromDatabase || result.WasChanged))
                        return result;
                }

                var tablesToBeQueried = Reflection.GetAllNonAbstractSubTypes(typeof(T)).Where(CheckIfTableExists).ToList();

                if (! tablesToBeQueried.Any())
                {
                    return null;
                }

                Type trueTypeOfFoundObject = null;

                var connection = GetConnection();
                try
                {
                    foreach (Type type in tablesToBeQueried)
                    {
                        string tableName = LookupTableByType[type];
                        using (SQLiteCommand sqlCommand = connection.CreateCommand())
                        {
                            sqlCommand.CommandText = "SELECT " + PrimaryKeyColumnName + " FROM " + tableName +
                                                     " WHERE " + PrimaryKeyColumnName + "=@sqlId";
                            sqlCommand.Parameters.AddWithValue("@sqlId", sqlId);
                            using (SQLiteDataReader dataFromDb = sqlCommand.ExecuteReader())
                            {
                                if (dataFromDb.HasRows)
                                {
                                    trueTypeOfFoundObject = type;
                                    break;
                                }
                                dataFromDb.Close();
                            }
                        }
                    }
                    if (trueTypeOfFoundObject == null)
                    {
                        return null;
                    }

                    // Load takes the connection again on this thread while it is still held here;
                    // the mutex allows that re-entry, and the finally below releases only this
                    // method's hold.
                    return Load<T>(sqlId, trueTypeOfFoundObject); //re-load with trueType for correct instantiation
                }
                finally
                {
                    ReleaseConnection();
                }
            }

            /// <summary>
            /// Fills every tracked instance that still needs loading, under the tracker lock so
            /// attaches from other threads wait; an instance attached to another storage makes it
            /// throw before further instances are loaded.
            /// </summary>
            internal void FullyLoadAllLazyLoadingDummies()
            {
                lock (_cachedTrackerOfLoadedInstances.CachedTrackerOperationLock)
                {
                    foreach ( RenletiaBase instance in _cachedTrackerOfLoadedInstances.GetTrackedInstances())
                    {
                        if (! ReferenceEquals(instance.OriginDataStorage, this))
                        {
                            throw new RenletiaException("FullyLoadAllLazyLoadingDummies(): Sanity-check failed: OriginDataStorage of tracked instance " + instance.GetType().Name + "(" + instance.SqlId + ") doesn't match this DataStorage!");
                        }
                        instance.MakeSureInstanceWasLoadedFromDatabase();
                    }
                }
            }

            #region Saving
            /// <summary>
            /// Writes one instance as a whole row with INSERT OR REPLACE after stamping audit
            /// fields, creating the table if needed and bringing the recorded table version up to
            /// the class's version. Referenced objects are saved first, or saved as copies when
            /// attachToDataStorage is false, and the row stores their IDs and table names.
            /// Afterwards, other tracked instances with the same ID whose values differ from the
            /// saved one are flagged for reloading.
            /// </summary>
            internal void Save(RenletiaBase objToSave, TransactionScope transactionScope, bool attachToDataStorage)
            {
                using (new ActivityScope($"Save(): object={objToSave.GetType().Name}({objToSave.SqlId}) attachToDataStorage={attachToDataStorage} targetDataStorage='{transactionScope.RENLETIADataStorage.PathToDbFile}' originDataStorage='{(objToSave.OriginDataStorage == null ? "null" : objToSave.OriginDataStorage.PathToDbFile)}'"))
                {
                if (!ReferenceEquals(this, transactionScope.RENLETIADataStorage))
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "Save(RenletiaBase objToSave, TransactionScope transactionScope):objToSave DataStorage doesn't match instance");
                    throw new RenletiaException("Save(RenletiaBase objToSave, TransactionScope transactionScope):objToSave DataStorage doesn't match instance");
                }

                // Audit stamping depends on WasChanged, so it has to run before the flag is
                // cleared further down.
                objToSave.EnsureAuditedIntegrity(CurrentOperator);

                // An instance attached to another storage is only logged and is still written into
                // this file.
                if (attachToDataStorage)
                {
                    if (objToSave.OriginDataStorage == null)
                    {
                        Attach(objToSave);
                    }
                    else if (!ReferenceEquals(objToSave.OriginDataStorage, this))
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "Attempted to attach instance {0}({1}) to DataStorage at '{2}' which is not allowed since it is already attached to DataStorage at '{3}'", objToSave.GetType().Name, objToSave.SqlId, PathToDbFile, objToSave.OriginDataStorage.PathToDbFile);
                    }
                }

                Type objType = objToSave.GetType();
                EnsureTableExists(objType, transactionScope);

                // A MinorVersion above the version this assembly declares is lowered to it, e.g.
                // an instance carrying v3 when the class declares v2 is saved as v2, so a later
                // load picks columns by a version this assembly defines.
                if (objToSave.MinorVersion > LookupMinorVersionByType[objType])
                {
                    TheTraceSource.TraceEvent( TraceEventType.Warning, 30000, "Save(RenletiaBase objToSave, TransactionScope transactionScope): Downgrading an instance of {0} from minor-version v.{1} to v.{2}! Object was originally generated by a more recent RENLETIA-assembly version and is now being saved by an older one!", objType.Name, objToSave.MinorVersion, LookupMinorVersionByType[objType]);
                    objToSave.MinorVersion = LookupMinorVersionByType[objType];
                }

                // An older table has its recorded version raised to the class's version; no
                // columns are added here.
                if (transactionScope.RENLETIADataStorage.GetMinorVersionOfSqlTable(objType) < LookupMinorVersionByType[objType])
                {
                    UpdateTableVersionMetadata(objType, LookupMinorVersionByType[objType], transactionScope);
                }

                // Cleared before the referenced objects are saved and the row is written.
                objToSave.WasChanged = false;

                var propertyInfosAndMappings = GetPropertyInfosAndMappings(objType);

                using (var command = new SQLiteCommand())
                {
                    var columns = new List<string>();
                    var parameters = new List<string>();
                    // Columns and parameter names are appended in the same pass, so their order
                    // matches whatever order the shared mapping dictionary yields.
                    foreach (KeyValuePair<PropertyInfo, RenletiaPropertyMapping> propAndMapping in propertyInfosAndMappings)
                    {
                        PropertyInfo property = propAndMapping.Key;
                        RenletiaPropertyMapping mapping = propAndMapping.Value;
                        if (mapping == null)
                        {
                            continue;
                        }

                        columns.Add(mapping.ColumnName);
                        parameters.Add("@" + mapping.ColumnName);
                        var parameter = new SQLiteParameter("@" + mapping.ColumnName);
                        if (mapping.DataType == RenletiaDataTypes.Reference)
                        {
                            var referencedObject = (RenletiaBase)property.GetValue(objToSave);
                            if (referencedObject == null)
                            {
                                parameter.Value = DBNull.Value;
                            }
                            else
                            {
                                // The referenced object is saved before its ID is stored, so the
                                // referenced row is written in the same transaction as the
                                // referring one.
                                parameter.Value = SaveReferencedObject(referencedObject, attachToDataStorage, transactionScope);
                            }

                            columns.Add(mapping.ColumnName + "_Table");
                            parameters.Add("@" + mapping.ColumnName + "_Table");
                            var tableNameParameter = new SQLiteParameter("@" + mapping.ColumnName + "_Table");
                            if (referencedObject == null)
                            {
                                tableNameParameter.Value = DBNull.Value;
                            }
                            else
                            {
                                // The concrete type's table is recorded, so an instance of a
                                // subclass held in a base-typed property is reloaded as that
                                // subclass.
                                tableNameParameter.Value = LookupTableByType[referencedObject.GetType()];
                            }
                            command.Parameters.Add(tableNameParameter);
                        }
                        else if (mapping.DataType == RenletiaDataTypes.ListOfReferences)
                        {
                            if (property.PropertyType.GetGenericTypeDefinition() != typeof (ListOfReferences<>))
                            {
                                TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "Save(...): Property not of type ListOfReferences");
                            }
                            if (property.PropertyType.GenericTypeArguments[0] != typeof (Annotation))
                            {
                                TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "Save(...): Property not of type ListOfReferences<Annotation>");
                            }

                            var listOfreferences = (IReadOnlyCollection<RenletiaBase>)property.GetValue(objToSave);
                            if (listOfreferences == null)
                            {
                                TheTraceSource.TraceEvent( TraceEventType.Error, 0, "List of reference is null!");
                                throw new NullReferenceException("List of reference is null!");
                            }

                            if (!mapping.IsNullable && listOfreferences.Contains(null))
                            {
                                throw new RenletiaSchemaException("The ListOfReferences property at " + objType.Name + "." + property.Name + " doesn't allow null-references!");
                            }

                            // Lists longer than 10000 items are refused before any element is
                            // saved, e.g. 10001 annotations throw RenletiaSchemaException.
                            if (listOfreferences.Count > 10000)
                            {
                                throw new RenletiaSchemaException("RENLETIA is unable to store ListOfReferences with more than 10000 items!!");
                            }

                            var referenceSqlIds = new List<string>(capacity: listOfreferences.Count);
                            foreach (RenletiaBase refObj in listOfreferences)
                            {
                                if (refObj == null)
                                {
                                    // A null element keeps its position as an empty slot, e.g. [a,
                                    // null, b] is stored as "a;;b", which the loader accepts only
                                    // for nullable mappings.
                                    referenceSqlIds.Add(string.Empty);
                                }
                                else
                                {
                                    SaveReferencedObject(refObj, attachToDataStorage, transactionScope);
                                    referenceSqlIds.Add(refObj.SqlId);
                                }
                            }
                            var stringOfIds = string.Join(";",referenceSqlIds);
                            parameter.Value = stringOfIds;
                        }
                        else if (mapping.DataType == RenletiaDataTypes.Blob)
                        {
                            var blobableObject = (IBlobable)property.GetValue(objToSave);
                            if (blobableObject == null)
                            {
                                parameter.Value = DBNull.Value;
                            }
                            else
                            {
                                parameter.Value = blobableObject.ToBlob();
                            }
                        }
                        else if (mapping.DataType == RenletiaDataTypes.Text)
                        {
                            var propValue = property.GetValue(objToSave);
                            if (propValue == null)
                            {
                                parameter.Value = DBNull.Value;
                            }
                            else
                            {
                                // Text properties of other types are stored by ToString and read
                                // back through a TypeConverter, so the two forms have to
                                // round-trip.
                                parameter.Value = propValue.ToString();
                            }
                        }
                        else // e.g. int ,doubles,bools or datetime
                        {
                            object propValue = property.GetValue(objToSave);
                            if (propValue == null)
                            {
                                parameter.Value = DBNull.Value;
                            }
                            else
                            {
                                parameter.Value = propValue;
                            }
                        }
                        command.Parameters.Add(parameter);
                    }

                    //Initialize insert into statement
                    command.CommandText = "INSERT OR REPLACE INTO ["
                                          + LookupTableByType[objType]
                                          + "] ("
                                          + String.Join(",",columns.ToArray())
                                          + ") VALUES ("
                                          + String.Join(",",parameters.ToArray())
                                          + ");";
                    // The statement inserts a new row or replaces the whole existing row with the
                    // same ID; the table name is bracket-quoted and every value is bound as a
                    // parameter.
                    transactionScope.ExecuteCommand(command);
                }

                // Edge case:
                // After saving the object to the Datastorage, all equivalent objects need to reevaluate whether the also need to be loaded
                // because they just have been generated from information previously persisted which now may have been changed and saved back.
                var equalityComparer = new RenletiaBaseFlatPropertyEqualityComparer();
                // Equality ignores the timestamp columns, so an instance differing only in
                // CreatedOn or UpdatedOn is not flagged; objToSave equals itself and stays loaded.
                foreach (RenletiaBase equivalentInstance in _cachedTrackerOfLoadedInstances.GetTrackedInstances(objToSave.SqlId).Where(equivalentInstance => !equalityComparer.Equals(equivalentInstance, objToSave)))
                {
                    equivalentInstance.RequiresLoadingFromDatabase = true;
                }
                }
            }

            /// <summary>
            /// With attaching enabled, a referenced object that is unattached or already attached
            /// here is saved through the transaction; one attached to another storage is logged and
            /// saved as a copy instead. Without attaching, every referenced object is saved as a
            /// copy. Either way its SqlId is returned for the referring column.
            /// </summary>
            private string SaveReferencedObject(RenletiaBase referencedObject, bool attachToDataStorage, TransactionScope transactionScope)
            {
                if (attachToDataStorage)
                {
                    //important to attach the object before it is being stored
                    if (referencedObject.OriginDataStorage == null || ReferenceEquals(referencedObject.OriginDataStorage, this))
                    {
                        transactionScope.Save(referencedObject);    // if the object has not yet been attached to a DataStorage, it will be attached now 
                                                                    //  ... if the object is already attached to one, nothing will change and .Save() will just be performed normally 
                                                                    //      But if it is attached to another DataStorage, an Exception will be thrown to avoid the confusion of 
                                                                    //      the same instance in two different DataStorages!
                    }
                    else
                    {
                        TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "Save(RenletiaBase objToSave, TransactionScope transactionScope, bool attachToDataStorage): Can't attach referenced instance {0}({1}) to DataStorage at {2}, because it is already attached to another DataStorage at {3} Saving without attaching as a fall-back strategy!", referencedObject.GetType().Name, referencedObject.SqlId, PathToDbFile, referencedObject.OriginDataStorage.PathToDbFile);
                        transactionScope.SaveCopy(referencedObject);
                    }
                }
                else
                {
                    transactionScope.SaveCopy(referencedObject);
                }

                return referencedObject.SqlId;
            }

            /// <summary>
            /// Attaching to the same storage again returns at once; otherwise the instance gets
            /// this storage as origin and starts being tracked by ID, so later lookups of that ID
            /// return it. An instance attached elsewhere throws.
            /// </summary>
            private void Attach( RenletiaBase instanceToAttach)
            {
                if (instanceToAttach == null)
                    throw new ArgumentNullException("instanceToAttach");

                if (ReferenceEquals(instanceToAttach.OriginDataStorage, this))
                    return;

                if (instanceToAttach.OriginDataStorage != null)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "Attach(): Can't attach object which is already attached to a different DataStorage!");
                    throw new RenletiaException("Attach(): Can't attach object which is already attached to a different DataStorage!");
                }

                instanceToAttach.OriginDataStorage = this;

                _cachedTrackerOfLoadedInstances.StartTrackingInstance(instanceToAttach);
            }

            /// <summary>
            /// Stops tracking and clears the origin, after which a dummy can no longer lazy-load
            /// and the instance can be attached to another storage.
            /// </summary>
            private void Detach(RenletiaBase instanceToDetach)
            {
                if (instanceToDetach == null)
                    throw new ArgumentNullException("instanceToDetach");

                if (! ReferenceEquals(instanceToDetach.OriginDataStorage, this))
                    throw new ArgumentOutOfRangeException("instanceToDetach", "Can't detach an instance which was not currently attached to this DataStorage!");

                if (instanceToDetach.RequiresLoadingFromDatabase)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Verbose, 20000, "Detaching a lazy-loading dummy for {0}({1}) from DataStorage at {2}", instanceToDetach.GetType().Name, instanceToDetach.SqlId, PathToDbFile);
                }

                _cachedTrackerOfLoadedInstances.StopTrackingInstance(instanceToDetach);

                instanceToDetach.OriginDataStorage = null;
            }

            /// <summary>
            /// Save renletiaObj
            /// </summary>
            /// <param name="instanceToBeSaved">Object to save</param>
            public void Save(RenletiaBase instanceToBeSaved)
            {
                // Instances attached to another storage are refused before any transaction opens;
                // the save then runs in one transaction committed here, and an exception skips the
                // commit.
                if (instanceToBeSaved.OriginDataStorage != null && !ReferenceEquals(instanceToBeSaved.OriginDataStorage, this))
                {
                    throw new RenletiaException(string.Format("DataStorage.Save(RenletiaBase): The given instance {0}({1}) is already attached to a different DataStorage at {2} and therefore can't be saved to this DataStorage {3}", instanceToBeSaved.GetType().Name, instanceToBeSaved.SqlId, instanceToBeSaved.OriginDataStorage.PathToDbFile, PathToDbFile));
                }

                using (TransactionScope ts = BeginTransaction())
                {
                    //It is possible for the object to be stored through the transaction scope, which does not attach it automatically
                    ts.Save(instanceToBeSaved);
                    ts.CommitTransaction();
                }
            }

            /// <summary>
            /// Saves an object and returns a new copy
            /// </summary>
            /// <typeparam name="T">Any kind of RenletiaBase</typeparam>
            /// <param name="instanceToBeSavedCopied">The object to be saved</param>
            /// <returns></returns>
            public T SaveCopy<T>(T instanceToBeSavedCopied) where T : RenletiaBase
            {
                // After the copy's transaction commits, the same ID is loaded from this storage
                // with the object's concrete type; the returned instance is this storage's tracked
                // object for that ID, not the argument.
                using (TransactionScope ts = BeginTransaction())
                {
                    ts.SaveCopy(instanceToBeSavedCopied);
                    ts.CommitTransaction();
                }

                // Return a copy of the object that was stored
                return Load<T>(instanceToBeSavedCopied.SqlId, instanceToBeSavedCopied.GetType());
            }

            /// <summary>
            /// Saves a collection of RenletiaObjects
            /// </summary>
            /// <param name="collectionOfObjectsToBeSaved"></param>
            public void SaveMany(IEnumerable<RenletiaBase> collectionOfObjectsToBeSaved)
            {
                // All objects share one transaction committed once at the end; an object attached
                // elsewhere throws midway, and the commit for the earlier ones is then never
                // reached.
                using (TransactionScope ts = BeginTransaction())
                {
                    foreach (RenletiaBase renletiaObj in collectionOfObjectsToBeSaved)
                    {
                        if (renletiaObj.OriginDataStorage != null && !ReferenceEquals(renletiaObj.OriginDataStorage, this))
                        {
                            throw new RenletiaException(string.Format("DataStorage.Save(RenletiaBase): The given instance {0}({1}) is already attached to a different DataStorage at {2} and therefore can't be saved to this DataStorage {3}", renletiaObj.GetType().Name, renletiaObj.SqlId, renletiaObj.OriginDataStorage.PathToDbFile, PathToDbFile));
                        }

                        ts.Save(renletiaObj);
                    }
                    ts.CommitTransaction();
                }
            }

            /// <summary>
            /// Saves copies of a collection of RenletiaObjects
            /// </summary>
            /// <param name="collectionOfObjectsToBeSavedCopied"></param>
            public void SaveCopyMany(IEnumerable<RenletiaBase> collectionOfObjectsToBeSavedCopied)
            {
                using (TransactionScope ts = BeginTransaction())
                {
                    SaveCopyMany(ts, collectionOfObjectsToBeSavedCopied);

                    ts.CommitTransaction();
                }
            }

            /// <summary>
            /// Saves each object as a copy in the caller's transaction and leaves committing to the
            /// caller.
            /// </summary>
            public void SaveCopyMany(TransactionScope transactionScope, IEnumerable<RenletiaBase> collectionOfObjectsToBeSavedCopied)
            {
                foreach (RenletiaBase renletiaObj in collectionOfObjectsToBeSavedCopied)
                {
                    transactionScope.SaveCopy(renletiaObj);
                }
            }
            #endregion

            /// <summary>
            /// Deletes an object from the RENLETIA-instance together with all objects referencing it.
            /// </summary>
            /// <param name="entity">RenletiaBase to delete</param>
            /// <param name="transaction">The TransactionScope through which deletion will be performed</param>
            public void Delete(RenletiaBase entity, TransactionScope transaction)
            {
                // We want to delete the object itself,
                // as well as all objects that HAVE to be deleted with it 
                // (because they would have a pointer to it if they weren't deleted)
                // Basically: delete the complete subtree
                var objectsToDelete = new List<RenletiaBase> {entity};
                // Breadth-first walk: the list grows while it is iterated and each object's
                // referrers are appended once, tracked by SqlId. E.g. deleting A, referenced by B,
                // which is referenced by C, deletes A, B and C. Rows are deleted in discovery
                // order inside the caller's transaction, then every deleted object is detached, so
                // entity must be attached to this storage.
                var foundSqlIds = new HashSet<string> {entity.SqlId};
                for (var i = 0; i < objectsToDelete.Count; i++)
                {
                    var objectToDelete = objectsToDelete[i];

                    // Referrers are found by GetObjWithRefToGivenObj, which loads them into this
                    // storage and so attaches them before they are detached below.
                    var referrers = GetObjWithRefToGivenObj<RenletiaBase>(objectToDelete);
                    foreach (var referrer in referrers)
                    {
                        if (! foundSqlIds.Add(referrer.SqlId))
                            continue;
                        objectsToDelete.Add(referrer);
                    }
                }
                foreach (var sqlObject in objectsToDelete)
                {
                    using (var sqlCommand = new SQLiteCommand(
                                                              string.Format("DELETE FROM '{0}' WHERE ID = @sqlId",LookupTableByType[sqlObject.GetType()])))
                    {
                        sqlCommand.Parameters.AddWithValue("@sqlId", sqlObject.SqlId);
                        transaction.ExecuteCommand(sqlCommand);
                    }
                }

                //we might delete connected object-trees with a single delete operation
                lock (_cachedTrackerOfLoadedInstances.CachedTrackerOperationLock)
                {
                    foreach (var deletedObject in objectsToDelete)
                    {
                        Detach(deletedObject);
                    }
                }
            }

            /// <summary>
            /// Be careful not to delete Annotations or other RENLETIA-templates!<para />
            /// Delete all renletiaObjects which currently are referencing this entity.
            /// Use the keep-list as a white-list of RENLETIA-objects referencing this entity which should NOT be deleted
            /// Examples:  <para />
            /// DeleteReferrers(Myannotation) deletes all master-curves or fit-curves pointing to this MyAnnotation <para />
            /// DeleteReferrers(MasterCurve) deletes all measurements pointing to this MasterCurve
            /// </summary>
            /// <param name="transaction">The TransactionScope through which deletion will be performed</param>
            /// <param name="entity">RenletiaObj that is referenced by Ntdbobjs</param>
            /// <param name="keep">All SQLIDs of Renletia-objects referencing this entity but which should not be deleted</param>
            public void DeleteReferrers<T>(TransactionScope transaction, RenletiaBase entity, IEnumerable<string> keep = null) where T : RenletiaBase
            {
                // keep is copied into a HashSet so the per-referrer lookup is constant time;
                // referrers attached to another storage are skipped, and each remaining one is
                // removed with Delete, which also removes its own referrers.
                keep = new HashSet<string>(keep ?? Enumerable.Empty<string>());
                var refrencingObjs = GetObjWithRefToGivenObj<T>(entity).Where(referrer => !keep.Contains(referrer.SqlId));
                foreach (var refrencingObj in refrencingObjs)
                {
                    if (!ReferenceEquals(refrencingObj.OriginDataStorage, this))
                        continue;
                    Delete(refrencingObj, transaction);
                }
            }

            #region Metadata

            /// <summary>
            /// Checks for the row with an ID query first, with single quotes doubled for the SQL
            /// literal (e.g. a'b becomes 'a''b'), so a missing key returns null instead of the
            /// not-found exception Load would throw.
            /// </summary>
            public string GetMetaDataValue(string key)
            {
                if (string.IsNullOrWhiteSpace(key))
                    throw new ArgumentNullException("key");

                if (!GetGuidAndTypeOfMatchingInstances<iDataStorageMetadata>(string.Format("{0}='{1}'", PrimaryKeyColumnName, key.Replace("'", "''"))).Any())
                    return null;

                return Load<iDataStorageMetadata>(key).Value;
            }

            /// <summary>
            /// Writes the key in a transaction of its own and commits it at once.
            /// </summary>
            public void SetMetaData(string key, string value)
            {
                using (TransactionScope ts = BeginTransaction())
                {
                    ts.SetMetaData (key, value);
                    ts.CommitTransaction();
                }
            }

            #endregion

            /// <summary>
            /// Returns all objects of type T referencing the given object
            /// </summary>
            /// <typeparam name="T">The object to be queried</typeparam>
            /// <param name="referencedObject"></param>
            /// <param name="referencingPropertyName">Name of the property In which referenced obj is referenced</param>
            /// <returns>List of all objects referencing refereincedObject</returns>
            public IList<T> GetObjWithRefToGivenObj<T>(RenletiaBase referencedObject, string referencingPropertyName = null)
                where T : RenletiaBase
            {
                // For each non-abstract subtype of T with an existing table, picks the mapped
                // properties whose declared type is the referenced object's type or a base of it,
                // or only the named property, and selects rows where any of those columns holds
                // the referenced SqlId. Matches are loaded with their concrete type in one
                // LoadMany per table. Annotation lists are not searched by default, since their
                // property type is a list.
                Type typeOfReferencedObject = referencedObject.GetType();
                Type typeT = typeof(T);

                using (new ActivityScope(typeOfReferencedObject.Name + ".GetObjWithRefToGivenObj<" + typeT.Name + ">"))
                {
                    var refereingObjects = new List<T>();
                    var tablesToBeQueried = Reflection.GetAllNonAbstractSubTypes(typeT).Where(CheckIfTableExists).ToList();

                    if (!tablesToBeQueried.Any())
                    {
                        return refereingObjects;
                    }

                    var connection = GetConnection();
                    try
                    {
                        foreach (Type type in tablesToBeQueried )
                        {
                            string lookupTable = LookupTableByType[type];

                            //Find Objects allowed to reference this object in RenletiaMappings
                            var propertyInfosAndMappings = GetPropertyInfosAndMappings(type);
                            ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping> referencingPropertyInfosAndMappings;
                            if (string.IsNullOrEmpty(referencingPropertyName))
                            {
                                referencingPropertyInfosAndMappings = new ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping>(
                                    propertyInfosAndMappings.Where(kvp => kvp.Key.PropertyType == typeOfReferencedObject || typeOfReferencedObject.IsSubclassOf(kvp.Key.PropertyType)));
                            }
                            else
                            {
                                referencingPropertyInfosAndMappings = new ConcurrentDictionary<PropertyInfo, RenletiaPropertyMapping>(
                                    propertyInfosAndMappings.Where(kvp => kvp.Key.Name.Equals(referencingPropertyName, StringComparison.InvariantCulture)));

                                // A named property whose type does not fit the referenced object
                                // is only logged; its column is still queried.
                                if ( referencingPropertyInfosAndMappings.Any( kvp => kvp.Key.PropertyType != typeOfReferencedObject && ! typeOfReferencedObject.IsSubclassOf(kvp.Key.PropertyType)))
                                {
                                    TheTraceSource.TraceEvent( TraceEventType.Warning, 20000, "GetObjWithRefToGivenObj<T>() where T : RenletiaBase: On class {0} there's a property named {1} which doesn't match the type of the referenced object {2} being queried!",type.Name, referencingPropertyName, typeOfReferencedObject.Name);
                                }
                            }

                            // Set up filter criteria, find the columns we need to filter for
                            var referencingColumns = referencingPropertyInfosAndMappings.Select(referencingPropertyInfoAndMapping => referencingPropertyInfoAndMapping.Value.ColumnName)
                                                                                        .ToList();

                            if (!referencingColumns.Any())
                                continue;

                            var sqlIdsReferencingThisObectAndThusEqualInOurSense = new List<string>();

                            // Run Query for reference-properties that are suitable for typeOfReferencedObject
                            using (SQLiteCommand sqlCommand = connection.CreateCommand())
                            {
                                sqlCommand.CommandText =
                                    String.Format("SELECT {0}", PrimaryKeyColumnName) + " FROM " + lookupTable;

                                // Referencing a tOperator matches CreatedBy and UpdatedBy on every
                                // type, giving e.g. "WHERE CreatedBy=@referencedSqlId OR
                                // UpdatedBy=@referencedSqlId"; only the ID columns are compared,
                                // not their "_Table" companions.
                                sqlCommand.CommandText += " WHERE " + String.Join(" OR ", referencingColumns.Select(colName => String.Format("{0}=@referencedSqlId", colName)));
                                sqlCommand.Parameters.AddWithValue("@referencedSqlId", referencedObject.SqlId);

                                using (SQLiteDataReader dataFromDb = sqlCommand.ExecuteReader())
                                {
                                    while (dataFromDb.Read())
                                    {
                                        var id = dataFromDb.GetString(0);
                                        sqlIdsReferencingThisObectAndThusEqualInOurSense.Add(id);
                                    }
                                }
                            }

                            //load all matching objects in a single query (or a few dozen when we are over sqlites limit of parameters)
                            if (sqlIdsReferencingThisObectAndThusEqualInOurSense.Any())
                            {
                                // LoadMany re-enters the connection mutex on this thread and
                                // splits more than 900 IDs into several queries.
                                var loadedEquivalentObjects = LoadMany<T>(sqlIdsReferencingThisObectAndThusEqualInOurSense, type);
                                refereingObjects.AddRange(loadedEquivalentObjects);
                            }
                        }
                    }
                    finally
                    {
                        ReleaseConnection();
                    }

                    return refereingObjects;
                }
            }

            #region GetInstancesFromSQLite-Via-SQL
            /// <summary>
            /// Find the sqlIds of objects matching the given Where-Clause
            /// </summary>
            /// <typeparam name="T">Any kind of RenletiaObject</typeparam>
            /// <param name="whereClause"></param>
            /// <returns> List of tuples. Each tuple consists of one objects sqlId the corresponding concrete type which was found in the instance</returns>
            public List<Tuple<Type, string>> GetGuidAndTypeOfMatchingInstances<T>(string whereClause)
                where T : RenletiaBase
            {
                // Runs SELECT ID with the caller's WHERE text on each existing table of a
                // non-abstract subtype of T and returns (type, ID) pairs in table order. The
                // clause is inserted verbatim, so it has to be valid for every queried table and
                // quote its own literals, as GetMetaDataValue does; a blank clause returns all
                // rows.
                Type typeT = typeof(T);
                
                using (
                    new ActivityScope("GetGuidAndTypeOfMatchingInstances<" + typeT.Name + ">(WHERE " + whereClause + ")"))
                {
                    var guidAndTypeOfMatchingObjs = new List<Tuple<Type, string>>();
                    var tablesToBeQueried = Reflection.GetAllNonAbstractSubTypes(typeT).Where(CheckIfTableExists).ToList();

                    if (!tablesToBeQueried.Any())
                    {
                        return guidAndTypeOfMatchingObjs;
                    }

                    var connection = GetConnection();
                    try
                    {
                        foreach (Type type in tablesToBeQueried)
                        {
                            string lookupTable = LookupTableByType[type];
                            using (SQLiteCommand sqlCommand = connection.CreateCommand())
                            {
                                sqlCommand.CommandText = "SELECT " + PrimaryKeyColumnName + " FROM " + lookupTable;
                                if (!string.IsNullOrWhiteSpace(whereClause))
                                {
                                    sqlCommand.CommandText += " WHERE " + whereClause;
                                }
                                using (SQLiteDataReader dataFromDb = sqlCommand.ExecuteReader())
                                {
                                    while (dataFromDb.Read())
                                    {
                                        guidAndTypeOfMatchingObjs.Add(new Tuple<Type, string>(type, dataFromDb.GetString(0)));
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        ReleaseConnection();
                    }
                    return guidAndTypeOfMatchingObjs;
                }
            }

            /// <summary>
            /// Return all instances which matches the given where clause 
            /// </summary>
            /// <typeparam name="T">Any kind of RenletiaBase</typeparam>
            /// <param name="whereClause"></param>
            /// <returns>List of objects</returns>
            public List<T> GetInstances<T>(string whereClause) where T : RenletiaBase
            {
                // Each match is loaded separately with its concrete type and forced to be fully
                // filled, so the cost is one query per object.
                List<Tuple<Type, string>> typeAndGuidsOfMatchingObjs = GetGuidAndTypeOfMatchingInstances<T>(whereClause);

                var result = new List<T>();
                foreach (Tuple<Type, string> typeAndSqlId in typeAndGuidsOfMatchingObjs)
                {
                    T obj = Load<T>(typeAndSqlId.Item2, typeAndSqlId.Item1);
                    obj.MakeSureInstanceWasLoadedFromDatabase();
                    result.Add(obj);
                }

                return result;
            }

            /// <summary>
            /// Get all actions that are completed 
            /// </summary>
            /// <typeparam name="T">Any renletia-action</typeparam>
            public List<T> GetAllCompletedActions<T>() where T:aBase
            {
                // T must be a concrete type with its own table; rows whose State column equals 0
                // are selected and then loaded one by one with T as their type. A missing table
                // returns an empty list.
                var typeOfAction = typeof (T);
                if (typeOfAction.IsAbstract)
                {
                    TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "GetAllCompletedActions<T>() where T : aBase: typeOfAction cant be abstract");
                    throw new RenletiaException("GetAllCompletedActions<T>() where T : aBase: typeOfAction cant be abstract");
                }

                var result = new List<T>();

                if (!CheckIfTableExists(typeOfAction))
                {
                    return result;
                }

                var connection = GetConnection();
                try
                {
                    string tableName = LookupTableByType[typeOfAction];

                    var idsToBeLoaded = new List<string>();
                    using (SQLiteCommand sqlCommand = connection.CreateCommand())
                    {
                        // The table name is single-quoted here, which SQLite accepts as an
                        // identifier in this position.
                        sqlCommand.CommandText = "SELECT " + PrimaryKeyColumnName + " FROM "
                                                 + "'" + tableName + "' WHERE " +"State=0";
                        using (SQLiteDataReader reader = sqlCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                idsToBeLoaded.Add(reader.GetString(0));
                            }
                        }
                    }
                    result.AddRange(idsToBeLoaded.Select(id => Load<T>(id)));
                }
                finally
                {
                    ReleaseConnection();
                }
                
                return result;
            }

            /// <summary>
            /// Gets all objects of the given type which were changed after the given timestamp
            /// </summary>
            /// <typeparam name="T">Type of objects</typeparam>
            /// <param name="utcCutOffDate">The timestamp</param>
            /// <returns>A list of RENLETIA-objects which were changed after the given timestamp</returns>
            public List<T> GetInstancesChangedSince<T>( DateTime utcCutOffDate) where T : RenletiaBase
            {
                // For each existing subtype table, selects IDs with UpdatedOn later than the
                // cutoff, bound as a DateTime parameter, and loads each fully with its concrete
                // type. The comparison is strict, so a row stamped exactly at the cutoff is
                // excluded.
                Type typeT = typeof(T);
                using (new ActivityScope("GetInstancesChangedSince<" + typeT.Name + ">(" + utcCutOffDate.ToString("s") + " UTC)"))
                {
                    var result = new List<T>();
                    var tablesToBeQueried = Reflection.GetAllNonAbstractSubTypes(typeT).Where(CheckIfTableExists).ToList();

                    if (!tablesToBeQueried.Any())
                    {
                        return result;
                    }

                    var connection = GetConnection();
                    try
                    {
                        foreach (Type type in tablesToBeQueried)
                        {
                            string tableName = LookupTableByType[type];
                            var idsToBeLoaded = new List<string>();
                            using (SQLiteCommand sqlCommand = connection.CreateCommand())
                            {
                                sqlCommand.CommandText = "SELECT " + PrimaryKeyColumnName + " FROM "
                                                         + tableName + " WHERE UpdatedOn > @CutOffDate";
                                var cutOffParam = new SQLiteParameter("@CutOffDate")
                                                  {
                                                      DbType = DbType.DateTime,
                                                      Value = utcCutOffDate
                                                  };
                                sqlCommand.Parameters.Add(cutOffParam);

                                using (SQLiteDataReader reader = sqlCommand.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        idsToBeLoaded.Add(reader.GetString(0));
                                    }
                                }
                            }

                            foreach (var id in idsToBeLoaded)
                            {
                                var loadedObject = Load<T>(id, type);
                                loadedObject.MakeSureInstanceWasLoadedFromDatabase();
                                result.Add(loadedObject);
                            }
                        }
                    }
                    finally
                    {
                        ReleaseConnection();
                    }
                    return result;
                }
            }
            /// <summary>
            /// Finds the most recent timestamp of all instances of the given type which are found in this DataStorage<para />
            /// Potentially also returns instances which were updated by a newer versions of the RENLETIA-assembly
            /// </summary>
            /// <typeparam name="T">Type to query</typeparam>
            /// <returns>the newest UTC timestamp of all instances of the given type</returns>
            public DateTime GetMostRecentUpdateTimestamp<T>() where T : RenletiaBase
            {
                // Takes MAX(UpdatedOn) per existing subtype table and keeps the latest value,
                // converted to UTC; an empty table returns NULL and is skipped, and with no tables
                // at all the result stays DateTime.MinValue.
                Type typeofClassOfWhichWehaveToFindMostRecentInstance = typeof(T);
                using (new ActivityScope("GetMostRecentUpdateTimestamp<" + typeofClassOfWhichWehaveToFindMostRecentInstance.Name + ">()"))
                {
                    var result = DateTime.MinValue;
                    var tablesToBeQueried =
                        Reflection.GetAllNonAbstractSubTypes(typeofClassOfWhichWehaveToFindMostRecentInstance)
                                  .Where(CheckIfTableExists)
                                  .ToList();

                    if (!tablesToBeQueried.Any())
                    {
                        return result;
                    }

                    var connection = GetConnection();
                    try
                    {
                        foreach (Type type in tablesToBeQueried)
                        {
                            string tableName = LookupTableByType[type];
                            using (SQLiteCommand sqlCommand = connection.CreateCommand())
                            {
                                sqlCommand.CommandText = "SELECT Max(UpdatedOn) FROM " + tableName;

                                using (SQLiteDataReader reader = sqlCommand.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        if (reader.IsDBNull(0))
                                            continue;

                                        DateTime timeStamp = reader.GetDateTime(0).ToUniversalTime();
                                        if (timeStamp > result)
                                            result = timeStamp;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        ReleaseConnection();
                    }
                    return result;
                }
            }
            #endregion

            /// <summary>
            /// Reset all instances to lazy-loading-dummies<para />
            /// This means that changes, made to any object in this DataStorage which haven't been saved will be reverted, 
            /// leaving you with a completely empty (apart from meta-information for the classes you work with) RENLETIA-instance.<br />
            /// Keep this in mind when writing your application.
            /// </summary>
            public void ClearCache()
            {
                // Instances stay attached and tracked; only their reload flag is set, so the next
                // reference access or Load rereads them from the file.
                lock (_cachedTrackerOfLoadedInstances.CachedTrackerOperationLock)
                {
                    foreach (var instance in _cachedTrackerOfLoadedInstances.GetTrackedInstances())
                    {
                        instance.RequiresLoadingFromDatabase = true;
                    }
                }
            }

            /// <summary>
            /// Under the tracker lock, detaches every tracked instance so none can lazy-load from
            /// the closed file, closes the connection, releases any connection holds still counted,
            /// and finally disposes the tracker.
            /// </summary>
            public void Dispose()
            {
                using (new ActivityScope("DataStorage.Dispose(" + PathToDbFile + ")"))
                {
                    lock (_cachedTrackerOfLoadedInstances.CachedTrackerOperationLock)
                    {
                        var trackedObjects = _cachedTrackerOfLoadedInstances.GetTrackedInstances();
                        if (trackedObjects.Any() )
                        {
                            TheTraceSource.TraceEvent( TraceEventType.Verbose, 20000, "About to detach {0} instances still being tracked by DataStorage at {1}", trackedObjects.Count, PathToDbFile);
                        }

                        //Detach all objects
                        foreach (var instance in trackedObjects )
                        {
                            Detach(instance);
                        }

                        //Close the connection
                        TheTraceSource.TraceEvent( TraceEventType.Verbose, 20000, "About to close SQLite connection..." );
                        _theConnection.Dispose();

                        // A count above zero means some GetConnection was not yet released; it is
                        // logged and the holds are released one by one until the count reaches
                        // zero.
                        if (_connectionGetCount != 0)
                        {
                            TheTraceSource.TraceEvent( TraceEventType.Error, 20000, "The DataStorage being disposed has a reference count of {0} instead of zero! Are any other threads currently accessing this SQLLite connection?!", _connectionGetCount);

                            while (_connectionGetCount > 0)
                                ReleaseConnection();
                        }
                        
                        _cachedTrackerOfLoadedInstances.Dispose();
                    }
                }
            }

            /// <summary>
            /// Resolves the argument to an absolute path the same way the constructor does, so a
            /// relative path is taken against the current directory, then compares with ordinal,
            /// case-sensitive equality. Blank input or a path GetFullPath rejects returns false
            /// instead of throwing.
            /// </summary>
            public bool EqualPathToDbFile(string pathToOtherDataStorage)
            {
                if (string.IsNullOrWhiteSpace(pathToOtherDataStorage))
                    return false;
                if (string.IsNullOrWhiteSpace(PathToDbFile))
                    return false;
                string otherDataStorage;
                try
                {
                    otherDataStorage = System.IO.Path.GetFullPath(pathToOtherDataStorage);
                }
                catch (Exception)
                {
                    return false;
                }

                return string.Equals(PathToDbFile, otherDataStorage);
            }

            #endregion

        }

        #endregion
    }

}
