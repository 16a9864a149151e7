using System;
using System.Diagnostics;
using System.Threading.Tasks;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.Helper;
using PririVik.Renletia.Helper.SQLManagement;
using static PririVik.Renletia.Helper.Logging;

namespace PririVik.Renletia
{
  /// <summary>
  /// It's hard to fetch data from RENLETIA files and store it into combined plate in memory, because SQLite.dll does not accept objects
  /// with cyclic (i.e. circular or recursive) references. Therefore on the plate object we create handles for SynEntiy objects instead
  /// of referencing them 1:1. The handle allows to load and set associated object back to the connected file.
  /// </summary>
  public class RENLETIAHandle<T> : IDisposable where T : RenletiaBase, new()
  {
    private string _sqlId;
    private RenletiaBase.DataStorage _originStorage;

    /// <summary>
    /// Holds an object that has no stored origin yet; it is cleared once SaveObjectTo has written
    /// it.
    /// </summary>
    private T _objectPendingToBeSaved;

    /// <summary>
    /// A handle counts as null only when it has no usable stored origin and no pending object
    /// either.
    /// </summary>
    public bool IsNull
    {
      get
      {
        lock(_lockState)
        {
          return (string.IsNullOrEmpty(_sqlId) || _originStorage == null) && _objectPendingToBeSaved == null;
        }
      }
    }
    /// <summary>
    /// Guards _sqlId, _originStorage and _objectPendingToBeSaved against concurrent reads and
    /// writes.
    /// </summary>
    private readonly object _lockState = new object();

    /// <summary>
    /// Creates a handle to reference an RENLETIA File, which is required for File-to-File referencing!
    /// Mind that references from and to RENLETIA entities in-memory do not require any handling!
    /// </summary>
    public RENLETIAHandle( T renletiaObject)
    {
      // A null argument leaves every field unset, so the handle reports IsNull until an object is
      // created or saved.
      if (renletiaObject == null)
      {
        return;
      }
      
      // Abstract T is rejected because GetOrCreateObject must be able to run new T().
      if (typeof(T).IsAbstract)
      {
        // The RenletiaContext somehow needs non-abstract(base-)classes to create an Entity-diagram.
        TheTraceSource.TraceEvent(TraceEventType.Error, 0,
          "RENLETIAHandle<T> doesn't support polymorphism: Only non-abstract RENLETIA classes can be referenced!");
        throw new NotSupportedException(
          "RENLETIAHandle<T> doesn't support polymorphism: Only non-abstract RENLETIA classes can be referenced!");
      }
      _originStorage = renletiaObject.OriginDataStorage;
      _sqlId = renletiaObject.SqlId;

      // An object with no SqlId or no origin storage is kept in memory so that it can be saved
      // later.
      if(IsNull)
      {
        _objectPendingToBeSaved = renletiaObject;
      }
    }

    public string SqlId
    {
      get
      {
        lock (_lockState)
        {
          if (IsNull) return null;
          return _sqlId;
        }
      }
    }

    public RenletiaBase.DataStorage OriginDataStorage
    {
      get
      {
        lock (_lockState)
        {
          if (IsNull) return null;
          return _originStorage;
        }
      }
    }

    /// <summary>
    /// Returns the object this handle references. If this references no object,
    /// a new object will be created and saved whenever the handle's content is saved later.
    /// </summary>
    /// <returns></returns>
    public T GetOrCreateObject()
    {
      lock (_lockState)
      {
        // A pending object takes priority over any stored reference, so unsaved changes are never
        // replaced by a reload.
        if (_objectPendingToBeSaved != null) return _objectPendingToBeSaved;

        if (IsNull)
        {
          _objectPendingToBeSaved = new T();
          return _objectPendingToBeSaved;
        }
      }

      // The load happens outside the lock; a disposed origin is only logged here, so whatever Load
      // does on a closed storage is what reaches the caller.
      if (!_originStorage.IsConnected)
        TheTraceSource.TraceEvent(TraceEventType.Warning, 0,
          "It look like the original datastorage has been disposed! Don't do that whenever there's an RENLETIAHandle on an instance stored there!");
      return _originStorage.Load<T>(_sqlId);
    }

    /// <summary>
    /// Asynchronous version of <see cref="GetOrCreateObject"/>.
    /// </summary>
    /// <returns></returns>
    public Task<T> GetOrCreateObjectAsync()
    {
      lock (_lockState)
      {
        if (_objectPendingToBeSaved != null) return Task.FromResult(_objectPendingToBeSaved);

        if (IsNull)
        {
          _objectPendingToBeSaved = new T();
          return Task.FromResult(_objectPendingToBeSaved);
        }
      }

      if (!_originStorage.IsConnected)
        TheTraceSource.TraceEvent(TraceEventType.Warning, 0,
          "It look like the original datastorage has been disposed! Don't do that whenever there's an RENLETIAHandle on an instance stored there!");
      // The load runs on a thread-pool thread; the lock is not held while it runs.
      return Task.Run(() => _originStorage.Load<T>(_sqlId));
    }

    /// <summary>
    /// In order to save this handle's content to a file. If there's no prior object, you have to #1 PermanentlyStoreObjectTo(this)
    /// and then #2 store the object, that was passed in there.
    /// </summary>
    public void SaveObjectTo(ref T objToBeSaved, ITransactionScope transactionScope )
    {
      lock(_lockState)
      {
        // The object is written through the scope, then reloaded from the scope's storage, so the
        // caller's reference ends up pointing at the stored instance.
        transactionScope.SaveCopy(objToBeSaved);
        objToBeSaved = transactionScope.RENLETIADataStorage.Load<T>(objToBeSaved.SqlId);

        // From here on the handle points at the scope's storage, whatever its origin was before.
        _originStorage = transactionScope.RENLETIADataStorage;
        _sqlId = objToBeSaved.SqlId;
        _objectPendingToBeSaved = null;
      }
    }

    /// <summary>
    /// <see cref="IDisposable"/>
    /// </summary>
    public void Dispose()
    {
      // The origin storage belongs to whoever opened it and other handles share it, so the handle
      // only lets go of it.
      _originStorage = null;
      _sqlId = null;
      _objectPendingToBeSaved = null;
    }
  }
}
