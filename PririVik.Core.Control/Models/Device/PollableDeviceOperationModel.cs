/*
 * Tracks one operation running on a measuring device and mirrors its progress into a local project
 * data store. A model is either attached at once to a device, with the remote storage file name
 * and topmost action id, or rebuilt from a saved topmost action; if that action is not final, it
 * is reattached when a device with the same serial number appears in the device manager. PollAsync
 * then loops about once a second. Each pass downloads the device's storage file, copies the
 * topmost action, its child actions and the containers used by completed sample-insert steps into
 * the target in one transaction, and reloads the action to derive State. State, IsFinal and
 * IsCancelable raise their events only on a real change, and finishing cancels the loop and
 * unhooks the device events.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using PririVik.DataAccess;
using PririVik.Renletia.DataModel;
using BrinoZo;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PririVik.Core.Control.Service_References.NteServiceReference;

namespace PririVik.Core.Control.Models.Device
{
    [UsedImplicitly]
    public class PollableDeviceOperationModel : AsyncFinishable, IPollableDeviceOperationModel
    {
        private readonly TraceSource _logger = BrinoZoControlModule.Resolve<TraceSource>();

        private readonly IDataStorageWrapper _target;

        private IDeviceModel _device;

        private DeviceOperationState _state;

        private Task _pollingTask;
        /// <summary>
        /// 0 until FinishingAsync first runs, then 1; it is swapped atomically so that only the
        /// first finish cancels and awaits the polling task.
        /// </summary>
        private int _finished;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private NotifyCollectionChangedHelper<IDeviceModel> _deviceModelsChangedHelper;

        private aBase _topmostAction;

        private bool _isFinal;

        private bool _isCancelable;

        /// <summary>
        /// Starts Pending with no device, so IsCancelable stays false until Attach supplies a
        /// device and a topmost action.
        /// </summary>
        protected PollableDeviceOperationModel(IDataStorageWrapper target)
        {
            if (target == null) throw new ArgumentNullException("target");
            _target = target;
            State = DeviceOperationState.Pending;
        }

        /// <summary>
        /// State comes from the stored action's state; a null remoteDataStorageFileName or a final
        /// state leaves the model detached, and it then never polls by itself.
        /// </summary>
        protected PollableDeviceOperationModel(IDataStorageWrapper target, aBase topmostAction, string remoteDataStorageFileName)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (topmostAction == null) throw new ArgumentNullException("topmostAction");
            if (topmostAction.Device == null) throw new ArgumentException("Device is unset on topmost action", "topmostAction");
            _target = target;
            TopmostAction = topmostAction;
            State = topmostAction.State.ToMeasurementState();
            DeviceMeasured = new DeviceInformationModel(topmostAction.Device);

            // Reattaching is only worth it while the operation can still produce new data on the
            // device.
            if (!State.IsFinal() && remoteDataStorageFileName != null)
                ReattachAsSoonAsDeviceAvailable(remoteDataStorageFileName);
        }

        /// <summary>
        /// Attaches immediately and keeps the callback that OnReachedFinalState invokes; polling
        /// does not start until PollAsync is called.
        /// </summary>
        public PollableDeviceOperationModel(IDataStorageWrapper target, IDeviceModel device, TransferAndExecuteTemplateResult result, Action<IPollableDeviceOperationModel> onReachedFinalState = null) : this(target)
        {
            Attach(device, result.DataStorageFileName, result.TopmostActionSqlId);
            _onReachedFinalState = onReachedFinalState;
        }

        public aBase TopmostAction
        {
            get { return _topmostAction; }
            private set
            {
                _topmostAction = value;
                UpdateIsCancelable();
            }
        }

        /// <summary>
        /// Accepts only a newer copy of the same action, so TopmostAction must already be set and
        /// the SqlIds must match, or it throws.
        /// </summary>
        protected void UpdateTopmostAction(aBase topmostAction)
        {
            if (topmostAction.SqlId != TopmostAction.SqlId) throw new ArgumentException("topmostAction");
            TopmostAction = topmostAction;
        }

        public string DataStorageFileName { get; private set; }

        public DeviceOperationState State
        {
            get { return _state; }
            // StateChanged is raised before IsFinal and IsCancelable are updated, so StateChanged
            // handlers that read IsFinal still see the previous value.
            private set
            {
                if (value == _state) return;
                _state = value;
                OnStateChanged();
                IsFinal = value.IsFinal();
                UpdateIsCancelable();
            }
        }
        public event EventHandler StateChanged;

        protected virtual void OnStateChanged()
        {
            EventHandler handler = StateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool IsFinal
        {
            get { return _isFinal; }
            private set
            {
                if (_isFinal == value) return;
                _isFinal = value;
                OnIsFinalChanged();
            }
        }
        public event EventHandler IsFinalChanged;

        protected virtual void OnIsFinalChanged()
        {
            EventHandler handler = IsFinalChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool IsCancelable
        {
            get { return _isCancelable; }
            private set
            {
                if (_isCancelable == value) return;
                _isCancelable = value;
                OnIsCancelableChanged();
            }
        }
        public event EventHandler IsCancelableChanged;

        protected virtual void OnIsCancelableChanged()
        {
            EventHandler handler = IsCancelableChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public IDeviceInformationModel DeviceMeasured { get; private set; }

        /// <summary>
        /// Async poll the device for updates until it reaches a final state. After that it performs a save as from the device.
        /// </summary>
        /// <returns>Returns this (so this can be inlined as an expression).</returns>
        public async Task<IPollableDeviceOperationModel> PollAsync()
        {
            // _pollingTask is assigned before the await, so any later call sees it and throws; an
            // operation that is already final cannot be polled at all.
            if (_pollingTask != null || State.IsFinal())
                throw new InvalidOperationException("Polling can only be started once.");
            _pollingTask = Poll();
            await _pollingTask;
            // The final-state hook runs only when polling ended by reaching a final state, not
            // when it ended through cancellation; the target's original file is brought up to date
            // in both cases.
            if (State.IsFinal())
            {
                await OnReachedFinalState();
            }
            await _target.EnsureOriginalDbFileIsUpToDateAsync();
            return this;
        }

        private async Task Poll()
        {
            var totalPollTimeStopwatch = Stopwatch.StartNew();
            while (!_cancellationTokenSource.Token.IsCancellationRequested && !State.IsFinal())
            {
                _logger.TraceEvent(TraceEventType.Verbose, 0, "PollableDeviceOperationModel.Poll(): Started updating measurement");
                try
                {
                    // A failed pass, such as a download or transfer error, is logged, and the loop
                    // retries after the delay; only OutOfMemoryException escapes and ends polling.
                    await UpdateMeasurementDataAsync();
                }
                catch (OutOfMemoryException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    BrinoZoControlModule.Resolve<TraceSource>().TraceEvent(TraceEventType.Error, 0,
                        "PollableDeviceOperationModel.Poll(): Failed when polling data: {0}", exception);
                }
                _logger.TraceEvent(TraceEventType.Verbose, 0, "PollableDeviceOperationModel.Poll(): Finished updating measurement");
                // It should do one last update when we reached a final state.
                if (State.IsFinal()) break;
                // After roughly an hour of polling, about 3600 one-second waits plus update time,
                // the large object heap is compacted once and the timer restarts.
                if (totalPollTimeStopwatch.Elapsed > TimeSpan.FromHours(1))
                {
                    CompactLargeObjectHeap();
                    totalPollTimeStopwatch.Restart();
                }
                // The pause does not use the cancellation token, so a cancel is noticed at the top
                // of the loop after the current delay ends.
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        protected static void CompactLargeObjectHeap()
        {
            // CompactOnce applies to the next full blocking collection only, which GC.Collect
            // triggers at once; the setting then resets to its default.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
        }

        public async Task CancelAsync()
        {
            // IsCancelable is cleared before the checks, so even a rejected request leaves it
            // false until the next recalculation by a state change, an action update or a change
            // of the device's action id.
            IsCancelable = false;
            if (_device == null) throw new InvalidOperationException("_deviceModel");
            if (State != DeviceOperationState.Pending && State != DeviceOperationState.Running)
                throw new InvalidOperationException("Measurement needs to be pending or running in order to cancel it.");
            // The device's current topmost action id must equal this model's, so that no other
            // operation on the same device is cancelled.
            if (TopmostAction.SqlId != _device.TopmostActionSqlId)
                throw new InvalidOperationException("The device is currently running an operation that does not belong to this measurement.");
            await Task.Run(() => _device.CancelCurrentAction());
        }

        private void UpdateIsCancelable()
        {
            // True only while Pending or Running, with both an action and a device present, and
            // while the device is still running this action's id.
            IsCancelable = (State == DeviceOperationState.Pending || State == DeviceOperationState.Running) && TopmostAction != null && _device != null && TopmostAction.SqlId == _device.TopmostActionSqlId;
        }

        public virtual async Task UpdateMeasurementDataAsync()
        {
            if (_device == null)
                throw new InvalidOperationException("_device");
            if (_target == null)
                throw new InvalidOperationException("_target");
            // Download and transfer run on a worker thread; a null local file name from the device
            // means nothing to transfer, and the pass leaves TopmostAction and State unchanged.
            var topmostActionAfterPoll = await Task.Run<aBase>(() =>
            {
                string localTempDataStorageFileName = _device.DownloadRemoteDataStorage(DataStorageFileName);
                if (localTempDataStorageFileName == null) return null;
                aBase topmostActionAfterTransfer;
                // Transfer and commit share one transaction on the target; if the transfer throws,
                // the transaction is disposed without CommitTransaction having run, and the
                // exception reaches Poll's error log.
                using (var transaction = BrinoZoControlModule.Resolve<IDataAccess>().BeginTransaction(_target))
                {
                    topmostActionAfterTransfer = UpdateProject(transaction, localTempDataStorageFileName);
                    transaction.CommitTransaction();
                }
                // The transfer usually removes the file already; File.Delete does not throw for a
                // file that no longer exists.
                File.Delete(localTempDataStorageFileName);
                return topmostActionAfterTransfer;
            });
            if (topmostActionAfterPoll == null) return;
            TopmostAction = topmostActionAfterPoll;
            var measurementState = TopmostAction.State.ToMeasurementState();
            // OnReachingFinalState runs before State changes, so subclasses act while State still
            // holds the previous value and before StateChanged fires.
            if (measurementState.IsFinal())
            {
                OnReachingFinalState();
            }
            State = measurementState;
        }

        protected override async Task FinishingAsync()
        {
            if (_deviceModelsChangedHelper != null)
            {
                _deviceModelsChangedHelper.Dispose();
            }
            if (_device != null)
            {
                _device.TopmostActionSqlIdChanged -= OnDeviceModelTopmostActionSqlIdChanged;
            }
            // Later calls only repeat the unsubscribes, which have no further effect.
            if (Interlocked.Exchange(ref _finished, 1) == 0 && _pollingTask != null)
            {
                _cancellationTokenSource.Cancel();
                await _pollingTask;
            }
        }

        /// <summary>
        /// Only one device may ever be attached. Loading the action through the TopmostAction
        /// setter recalculates IsCancelable with the new device already in place, before
        /// DeviceMeasured and DataStorageFileName are set.
        /// </summary>
        public void Attach(IDeviceModel device, string remoteDataStorageFileName, string topmostActionSqlId)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (_device != null) throw new NotImplementedException("Not expecting the device to change");
            _device = device;
            _device.TopmostActionSqlIdChanged += OnDeviceModelTopmostActionSqlIdChanged;
            TopmostAction = _target.DataStorage.Load_polymorphic<aBase>(topmostActionSqlId);
            DeviceMeasured = new DeviceInformationModel(device);
            DataStorageFileName = remoteDataStorageFileName;
        }

        /// <summary>
        /// Hook that lets subclasses change what is copied; the base version runs the static
        /// transfer for the current action id and returns the action reloaded from the target.
        /// </summary>
        protected virtual aBase UpdateProject(PririVik.Renletia.Helper.SQLManagement.ITransactionScope transactionOnTarget, string localTemporaryFileName)
        {
            return TransferMeasurementDataFromDownloadedDataStorageIntoProjectFile(TopmostAction.SqlId, localTemporaryFileName, transactionOnTarget);
        }

        /// <summary>
        /// Opens the downloaded temp file without a lock, writes a copy of each given container in
        /// one transaction, and calls FinishAsync on that store in the finally block.
        /// </summary>
        protected static void UpdateCapillariesOfTemporaryFile(string localTemporaryFileName, IEnumerable<tContainer> capillaries)
        {
            var dataAccess = BrinoZoControlModule.Resolve<IDataAccess>();
            var target = dataAccess.OpenWithoutLocker(localTemporaryFileName);
            try
            {
                using (var transaction = dataAccess.BeginTransaction(target))
                {
                    foreach (var capillary in capillaries)
                    {
                        transaction.SaveCopy(capillary);
                    }
                    transaction.CommitTransaction();
                }
            }
            finally
            {
                ((IAsyncFinishable)target).FinishAsync();
            }
        }

        /// <summary>
        /// Invokes the constructor's callback, if any, synchronously and returns an already
        /// completed task; overrides can do asynchronous work here instead.
        /// </summary>
        protected virtual Task OnReachedFinalState()
        {
            if (_onReachedFinalState != null) _onReachedFinalState(this);
            // Make it so other polling tasks can be started and inlined (heyho async springsalad)
            return Task.FromResult(true);
        }

        /// <summary>
        /// Empty hook, called just before State switches to a final value.
        /// </summary>
        protected virtual void OnReachingFinalState()
        {

        }

        private readonly Action<IPollableDeviceOperationModel> _onReachedFinalState;

        /// <summary>
        /// Tries to reattach at once; otherwise it watches the device manager's collection, retries
        /// on each change, and disposes the watcher once a matching device is found.
        /// </summary>
        private void ReattachAsSoonAsDeviceAvailable(string dataStorageFileName)
        {
            var deviceManager = BrinoZoControlModule.Resolve<IDeviceManager>();
            if (Reattach(deviceManager, dataStorageFileName)) return;
            // Continue this polling first after the same device is available again.
            _deviceModelsChangedHelper = NotifyCollectionChangedHelper<IDeviceModel>.Create(deviceManager.DeviceModels, (IDeviceModel device) =>
            {
                if (Reattach(deviceManager, dataStorageFileName))
                {
                    _deviceModelsChangedHelper.Dispose();
                }
            }, null);
        }

        private bool Reattach(IDeviceManager deviceManager, string dataStorageFileName)
        {
            // Matches only on the serial number of the device recorded on the topmost action; the
            // first match wins.
            var device = deviceManager.DeviceModels.FirstOrDefault(availableDevice => availableDevice.SerialNumber == TopmostAction.Device.SerialNumber);
            if (device == null) return false;
            Attach(device, dataStorageFileName, TopmostAction.SqlId);
            // Polling starts here and goes on without this method waiting for it.
            PollAsync();
            return true;
        }

        /// <summary>
        /// Copies an action tree from a downloaded storage file into the target transaction and
        /// returns the target's freshly loaded topmost action; a blank id or file name, or a null
        /// transaction, throws.
        /// </summary>
        public static aBase TransferMeasurementDataFromDownloadedDataStorageIntoProjectFile(string sqlIdOfTopmostAction, string localDataStorageFileName, PririVik.Renletia.Helper.SQLManagement.ITransactionScope transactionOnTarget)
        {
            if (String.IsNullOrWhiteSpace(sqlIdOfTopmostAction))
                throw new ArgumentNullException("sqlIdOfTopmostAction");
            if (String.IsNullOrWhiteSpace(localDataStorageFileName))
                throw new ArgumentNullException("localDataStorageFileName");
            if (transactionOnTarget == null)
                throw new ArgumentNullException("transactionOnTarget");

            // Read from the temporaryDataStorage the measured information
            using (var temporaryDataStorageCopy = aBase.DataStorage.OpenRead(localDataStorageFileName))
            {
                ////////////////////////////////////////////////////////////////////////////////
                // read the beginning
                ////////////////////////////////////////////////////////////////////////////////
                var topmostActionOnTemporaryFile = temporaryDataStorageCopy.Load_polymorphic<aBase>(sqlIdOfTopmostAction);
                // Without the topmost action in the downloaded copy there is nothing to transfer.
                if (topmostActionOnTemporaryFile == null) throw new Exception("Failed to query the topmost action from local DataStorage copy");

                ////////////////////////////////////////////////////////////////////////////////
                // now read the aHandling-Actions and in case they are containing updates of tContainers init the update
                ////////////////////////////////////////////////////////////////////////////////
                var allAffectedActions = topmostActionOnTemporaryFile.GetAllChildActions();
                // The child-action list does not include the topmost action itself, so it is
                // appended here and gets saved too.
                allAffectedActions.Add(topmostActionOnTemporaryFile);
                // Only completed InsertKnownSample or InsertSample_TemplateBased steps that name a
                // container contribute; for each one, its bottommost child containers are saved
                // before any action is saved.
                foreach (var container in allAffectedActions
                    .OfType<aHandling>()
                    .Where(handlingAction =>
                        // The steps are refering a totalImageNumber of 0 and stay in the state running.
                        // IN the AbstractAction no noImagesTotal is available so hopefully a containter is enough to identify the USED containers!
                        (handlingAction.Operation.Equals(aHandling.Operations.InsertKnownSample) || handlingAction.Operation.Equals(aHandling.Operations.InsertSample_TemplateBased)) &&
                        handlingAction.State.Equals(aBase.States.Completed) &&
                        handlingAction.Container != null)
                    .Select(handlingAction => handlingAction.Container))
                {
                    foreach (var childContainer in container.GetBottommostChildContainers())
                    {
                        transactionOnTarget.SaveCopy(childContainer);
                    }
                }
                foreach (var action in allAffectedActions)
                {
                    transactionOnTarget.SaveCopy(action);
                }
            }
            // A failed delete is ignored, so a successful transfer is still returned.
            try
            {
                File.Delete(localDataStorageFileName);
            }
            catch (Exception)
            {
                // Ignore this, we will let the recycle bin take care of this eventually
            }
            // Loads through the target's store within the transaction, so the caller gets the
            // target's version rather than the object read from the temp file.
            return transactionOnTarget.RENLETIADataStorage.Load_polymorphic<aBase>(sqlIdOfTopmostAction);
        }

        /// <summary>
        /// The device moving to another action id, or back to this one, changes whether cancelling
        /// is allowed.
        /// </summary>
        private void OnDeviceModelTopmostActionSqlIdChanged(object sender, EventArgs args)
        {
            UpdateIsCancelable();
        }
    }
}
