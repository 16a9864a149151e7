// Stand-in for the instrument's control service (not rebuilt here): a WCF service on loopback that
// answers the INteControl and IRenletiaTransfer members 017 calls, with plain bookkeeping of one
// device (identity, temperature, gate, the template it runs, a temperature trace while running).
// Start: NteControlServiceStandIn.exe [port], default 9020; it serves net.tcp://127.0.0.1:port/PririVik/NTE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using PririVik.Core.Control.Service_References.NteServiceReference;
using PririVik.Renletia.DataModel;

namespace NteControlServiceStandIn
{
    /// <summary>Service side of INteControl, with the members 017 calls (wire names as in 017's reference).</summary>
    [ServiceContract(Name = "INteControl")]
    public interface INteControlService
    {
        [OperationContract] SessionState GetSessionState();
        [OperationContract] TraceData[] GetCurrentTraces();
        [OperationContract] DeviceInfo GetDeviceInfo();
        [OperationContract] OperationResults CancelActionTask();
    }

    /// <summary>Service side of IRenletiaTransfer, with the members 017 calls.</summary>
    [ServiceContract(Name = "IRenletiaTransfer")]
    public interface IRenletiaTransferService
    {
        [OperationContract] Stream GetDataStorage(string dataStorageFileName);
        [OperationContract] TransferAndExecuteTemplateResult TransferAndExecuteTemplate(TransferAndExecuteTemplateArguments request);
    }

    /// <summary>
    /// One device. A transferred template is stored as the device's data storage and its entry
    /// action runs step by step: each download of that storage moves the run on by one step
    /// (the next action starts, or the running one ends), until the entry action is final.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class StandInDevice : INteControlService, IRenletiaTransferService
    {
        private readonly object _lock = new object();
        private readonly DeviceInfo _info;
        private readonly string _folder;
        private int _storageCount;
        private double _temperature = 25, _setpoint = 25;
        private bool _gateOpen;
        private string _containerId, _lastStartedId, _lastStartedTag;
        private string _runFile, _runningId;
        private TraceData _trace;
        private DateTime _runStart;

        public StandInDevice(DeviceInfo info, string folder)
        {
            _info = info;
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        public DeviceInfo GetDeviceInfo() { return _info; }

        public SessionState GetSessionState()
        {
            lock (_lock)
                return new SessionState
                {
                    CurrentDeviceId = _info.SerialNumber,
                    CurrentUtcTime = DateTime.UtcNow,
                    CurrentTemperature = _temperature,
                    ThermostatSetpoint = _setpoint,
                    IsTemperatureGood = Math.Abs(_temperature - _setpoint) < 0.5,
                    GateIsOpen = _gateOpen,
                    GateIsClosed = !_gateOpen,
                    CurrentTopmmostContainerId = _containerId,
                    CurrentlyExecutingActionId = _runningId,
                    LastActionStartedId = _lastStartedId,
                    LastActionStartedTag = _lastStartedTag
                };
        }

        /// <summary>While a template runs, each call samples the temperature into the run's trace.</summary>
        public TraceData[] GetCurrentTraces()
        {
            lock (_lock)
            {
                if (_runningId == null) return new TraceData[0];
                _trace.Trace_XValues = _trace.Trace_XValues.Concat(new[] { (float)(DateTime.UtcNow - _runStart).TotalSeconds }).ToArray();
                _trace.Trace_YValues = _trace.Trace_YValues.Concat(new[] { (float)_temperature }).ToArray();
                return new[] { _trace };
            }
        }

        public OperationResults CancelActionTask()
        {
            lock (_lock)
            {
                if (_runningId == null) return OperationResults.ObjectNotFound;
                using (var ds = RenletiaBase.DataStorage.Open(_runFile))
                {
                    var top = ds.Load_polymorphic<aBase>(_runningId);
                    foreach (var action in RunOrder(top).Where(a => a.State == aBase.States.Pending || a.State == aBase.States.Running))
                        Finish(ds, action, aBase.States.Cancelled);
                }
                _runningId = null;
                return OperationResults.Succeeded;
            }
        }

        public TransferAndExecuteTemplateResult TransferAndExecuteTemplate(TransferAndExecuteTemplateArguments request)
        {
            lock (_lock)
            {
                if (_runningId != null)
                    return new TransferAndExecuteTemplateResult { Succeeded = false, ErrorMessage = "Device is busy", CurrentWorkingDataStorage = new MemoryStream() };
                var file = Path.Combine(_folder, string.Format("DLS_Id_{0:000}.renletia", ++_storageCount));
                using (var fs = File.Create(file))
                    request.RenletiaTemplate.CopyTo(fs);
                using (var ds = RenletiaBase.DataStorage.Open(file))
                {
                    var top = ds == null ? null : ds.Load_polymorphic<aBase>(request.EntryPointSqlId);
                    if (top == null)
                        return new TransferAndExecuteTemplateResult { Succeeded = false, ErrorMessage = "Entry point " + request.EntryPointSqlId + " not found in the template", CurrentWorkingDataStorage = new MemoryStream() };
                    _runFile = file;
                    _runningId = _lastStartedId = top.SqlId;
                    _lastStartedTag = top.Tag;
                    _runStart = DateTime.UtcNow;
                    _trace = new TraceData { Guid = Guid.NewGuid().ToString(), TraceType = TraceTypes.TemperatureOverTime, Caption_Main = top.Caption, Caption_AxisX = "Time [s]", Caption_AxisY = "Temperature [°C]", AcquisitionModeId = _info.AvailableAcquisitionModeSqlIds.FirstOrDefault(), Trace_XValues = new float[0], Trace_YValues = new float[0] };
                }
                return new TransferAndExecuteTemplateResult
                {
                    Succeeded = true,
                    DataStorageFileName = Path.GetFileName(file),
                    TopmostActionSqlId = _runningId,
                    CurrentWorkingDataStorage = new MemoryStream(File.ReadAllBytes(file))
                };
            }
        }

        public Stream GetDataStorage(string dataStorageFileName)
        {
            lock (_lock)
            {
                var file = Path.Combine(_folder, Path.GetFileName(dataStorageFileName));
                if (!File.Exists(file)) throw new FaultException("No data storage " + dataStorageFileName);
                if (file == _runFile && _runningId != null) Step();
                return new MemoryStream(File.ReadAllBytes(file));
            }
        }

        /// <summary>The entry action, then its children depth-first in index order.</summary>
        private static IEnumerable<aBase> RunOrder(aBase action)
        {
            yield return action;
            foreach (var child in action.GetChildActions().OrderBy(c => c.IndexOnParentAction))
                foreach (var a in RunOrder(child))
                    yield return a;
        }

        /// <summary>Starts the next pending step, or ends the running leaf step and its finished parents.</summary>
        private void Step()
        {
            using (var ds = RenletiaBase.DataStorage.Open(_runFile))
            {
                var top = ds.Load_polymorphic<aBase>(_runningId);
                var order = RunOrder(top).ToList();
                var running = order.LastOrDefault(a => a.State == aBase.States.Running);
                if (running != null && !running.GetChildActions().Any(c => c.State == aBase.States.Pending || c.State == aBase.States.Running))
                {
                    var failed = running.GetChildActions().Any(c => c.State == aBase.States.Failed) || !Apply(running);
                    Finish(ds, running, failed ? aBase.States.Failed : aBase.States.Completed);
                    if (failed)
                        foreach (var rest in order.Where(a => a.State == aBase.States.Pending))
                            Finish(ds, rest, aBase.States.Cancelled);
                }
                else
                {
                    var next = order.First(a => a.State == aBase.States.Pending);
                    next.State = aBase.States.Running;
                    next.UtcStarted = DateTime.UtcNow;
                    ds.Save(next);
                }
                if (top.State != aBase.States.Running && top.State != aBase.States.Pending)
                    _runningId = null;
            }
        }

        private static void Finish(RenletiaBase.DataStorage ds, aBase action, aBase.States state)
        {
            action.State = state;
            action.UtcFinished = DateTime.UtcNow;
            ds.Save(action);
        }

        /// <summary>What a finished step does to the device; false when the device cannot do it.</summary>
        private bool Apply(aBase action)
        {
            var thermostat = action as aThermostat;
            if (thermostat != null)
            {
                if (thermostat.Tsp < _info.ThermostatSetpointMin || thermostat.Tsp > _info.ThermostatSetpointMax) return false;
                _setpoint = _temperature = thermostat.Tsp;
            }
            var handling = action as aHandling;
            if (handling != null)
            {
                _gateOpen = handling.Operation == aHandling.Operations.RemoveSample;
                if (handling.Operation == aHandling.Operations.RemoveSample) _containerId = null;
                else if (handling.Container != null) _containerId = handling.Container.SqlId;
            }
            return true;
        }
    }

    /// <summary>Hosts one StandInDevice with both endpoints under a base address (net.tcp://host:port/PririVik/NTE).</summary>
    public sealed class NteControlServiceHost : IDisposable
    {
        private readonly ServiceHost _host;

        public NteControlServiceHost(StandInDevice device, Uri baseAddress, Binding binding)
        {
            _host = new ServiceHost(device, baseAddress);
            _host.AddServiceEndpoint(typeof(INteControlService), binding, "NteControl");
            _host.AddServiceEndpoint(typeof(IRenletiaTransferService), binding, "RenletiaTransfer");
            _host.Open();
        }

        public void Dispose()
        {
            _host.Close();
        }

        /// <summary>Serves one device on 127.0.0.1 with the binding of 017's client configuration, until Enter.</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9020;
            var info = new DeviceInfo
            {
                SerialNumber = "SN-0001", MacAddress = "0001295196AA", NteVersion = "NTE v2.3.1",
                DeviceTypeSqlId = "PrometheusPlex", TopmostContainerTypeSqlId = "Cc_Prom48",
                AvailableAcquisitionModeSqlIds = new[] { "cTS_ms_ratio", "cR" },
                ThermostatSetpointMin = 15, ThermostatSetpointMax = 95, TopmostContainerPositionCoordinates = new[] { 26.0, 0, 2 }
            };
            var folder = Path.Combine(Path.GetTempPath(), "NteControlServiceStandIn_" + Guid.NewGuid().ToString("N"));
            var binding = new NetTcpBinding(SecurityMode.None) { HostNameComparisonMode = HostNameComparisonMode.Exact, MaxBufferSize = 67108864, MaxReceivedMessageSize = 67108864 };
            binding.ReaderQuotas.MaxStringContentLength = binding.ReaderQuotas.MaxArrayLength = 67108864;
            var baseAddress = new Uri("net.tcp://127.0.0.1:" + port + "/PririVik/NTE");
            using (new NteControlServiceHost(new StandInDevice(info, folder), baseAddress, binding))
            {
                Console.WriteLine("Instrument control service stand-in on " + baseAddress + ", Enter ends it.");
                Console.ReadLine();
            }
            Directory.Delete(folder, true);
        }
    }
}
