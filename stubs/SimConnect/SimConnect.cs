// Stand-in for the simulator's managed SimConnect library (Microsoft.FlightSimulator.SimConnect).
// No simulator runs here: this replays the recorded flight named by SIMCONNECT_REPLAY into the
// program's own SimConnect code, with only the members that code calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE
    {
        INT32,
        FLOAT64,
        STRING64,
        STRING256
    }

    public enum SIMCONNECT_PERIOD
    {
        SIM_FRAME
    }

    public enum SIMCONNECT_DATA_REQUEST_FLAG
    {
        CHANGED
    }

    public class SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public string szString;
    }

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
    public delegate void RecvSystemStateEventHandler(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data);

    /// <summary>
    /// One session. Every event is raised from ReceiveMessage, on the caller's thread: the open
    /// once, then the answers to system-state requests, then at most one data packet per call,
    /// sampled from the replay at the time elapsed since the data request.
    /// </summary>
    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        private readonly object _sync = new object();
        private readonly FlightReplay _replay;
        private readonly Dictionary<uint, List<KeyValuePair<string, SIMCONNECT_DATATYPE>>> _definitions =
            new Dictionary<uint, List<KeyValuePair<string, SIMCONNECT_DATATYPE>>>();
        private readonly Dictionary<uint, Type> _structTypes = new Dictionary<uint, Type>();
        private readonly Queue<KeyValuePair<uint, string>> _pendingSystemStates = new Queue<KeyValuePair<uint, string>>();
        private bool _openSent;
        private bool _disposed;
        private uint _dataRequestId;
        private uint _dataDefineId;
        private Stopwatch _replayClock;

        public event RecvOpenEventHandler OnRecvOpen;
#pragma warning disable CS0067 // Quit and exceptions never happen in a replay.
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
#pragma warning restore CS0067
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        public event RecvSystemStateEventHandler OnRecvSystemState;

        /// <summary>
        /// Throws COMException, as the real library does when no simulator runs, when
        /// SIMCONNECT_REPLAY is unset or names no file.
        /// </summary>
        public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle hEventHandle, uint configIndex)
        {
            string path = Environment.GetEnvironmentVariable("SIMCONNECT_REPLAY");
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new COMException("No simulator is running: SIMCONNECT_REPLAY names no replay file.");

            _replay = FlightReplay.Load(path);
        }

        /// <summary>
        /// The units, epsilon and datum id are ignored here. The real library converts each datum
        /// to the named units and uses epsilon to decide whether a value has changed. This stub
        /// packs the recorded values as they are.
        /// </summary>
        public void AddToDataDefinition(Enum defineId, string datumName, string unitsName, SIMCONNECT_DATATYPE type, float epsilon, uint datumId)
        {
            lock (_sync)
            {
                uint id = Convert.ToUInt32(defineId);
                if (!_definitions.TryGetValue(id, out var datums))
                    _definitions[id] = datums = new List<KeyValuePair<string, SIMCONNECT_DATATYPE>>();
                datums.Add(new KeyValuePair<string, SIMCONNECT_DATATYPE>(datumName, type));
            }
        }

        public void RegisterDataDefineStruct<T>(Enum defineId)
        {
            lock (_sync)
                _structTypes[Convert.ToUInt32(defineId)] = typeof(T);
        }

        /// <summary>
        /// The period, flags, object and interval are ignored, and each request replaces the one
        /// before it. The real library keeps every request and, with CHANGED, sends data only when
        /// a value changes. This stub builds a packet on every ReceiveMessage call until the replay
        /// ends.
        /// </summary>
        public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period,
            SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
        {
            lock (_sync)
            {
                _dataRequestId = Convert.ToUInt32(requestId);
                _dataDefineId = Convert.ToUInt32(defineId);
                _replayClock = Stopwatch.StartNew();
            }
        }

        public void RequestSystemState(Enum requestId, string state)
        {
            lock (_sync)
                _pendingSystemStates.Enqueue(new KeyValuePair<uint, string>(Convert.ToUInt32(requestId), state));
        }

        public void ReceiveMessage()
        {
            if (_disposed)
                return;

            if (!_openSent)
            {
                _openSent = true;
                OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN());
            }

            while (true)
            {
                KeyValuePair<uint, string> request;
                lock (_sync)
                {
                    if (_pendingSystemStates.Count == 0)
                        break;
                    request = _pendingSystemStates.Dequeue();
                }

                // The flight plan state answers with the path of the loaded .PLN file.
                string answer = string.Equals(request.Value, "FlightPlan", StringComparison.OrdinalIgnoreCase)
                    ? Environment.GetEnvironmentVariable("SIMCONNECT_FLIGHTPLAN") ?? ""
                    : "";
                OnRecvSystemState?.Invoke(this, new SIMCONNECT_RECV_SYSTEM_STATE { dwRequestID = request.Key, szString = answer });
            }

            SIMCONNECT_RECV_SIMOBJECT_DATA packet;
            lock (_sync)
            {
                if (_replayClock == null)
                    return;

                double seconds = _replayClock.Elapsed.TotalSeconds;
                if (seconds > _replay.Duration)
                    return;

                packet = new SIMCONNECT_RECV_SIMOBJECT_DATA
                {
                    dwRequestID = _dataRequestId,
                    dwData = new[] { BuildStruct(seconds) }
                };
            }

            OnRecvSimobjectData?.Invoke(this, packet);
        }

        /// <summary>
        /// Only sets a flag. The real library also closes its connection to the simulator.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }

        /// <summary>
        /// Packs each defined datum in definition order, as the library hands data over, and reads
        /// the block back into the registered struct.
        /// </summary>
        private object BuildStruct(double seconds)
        {
            var block = new List<byte>();
            foreach (var datum in _definitions[_dataDefineId])
            {
                switch (datum.Value)
                {
                    case SIMCONNECT_DATATYPE.FLOAT64:
                        block.AddRange(BitConverter.GetBytes(_replay.Interpolate(datum.Key, seconds)));
                        break;
                    case SIMCONNECT_DATATYPE.INT32:
                        double.TryParse(_replay.Step(datum.Key, seconds), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double number);
                        block.AddRange(BitConverter.GetBytes((int)Math.Round(number)));
                        break;
                    default:
                        int size = datum.Value == SIMCONNECT_DATATYPE.STRING64 ? 64 : 256;
                        var text = new byte[size];
                        byte[] encoded = Encoding.Default.GetBytes(_replay.Step(datum.Key, seconds));
                        Array.Copy(encoded, text, Math.Min(encoded.Length, size - 1));
                        block.AddRange(text);
                        break;
                }
            }

            IntPtr buffer = Marshal.AllocHGlobal(block.Count);
            try
            {
                Marshal.Copy(block.ToArray(), 0, buffer, block.Count);
                return Marshal.PtrToStructure(buffer, _structTypes[_dataDefineId]);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
