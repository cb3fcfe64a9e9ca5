/*
 * Keeps one SimConnect session to the simulator and turns its replies into plain aircraft and
 * flight plan objects for the rest of the program. Connect registers a data definition and
 * handlers, and the host window must then call ReceiveMessages whenever the SimConnect message
 * arrives, because every handler runs inside that call. On open, per-frame aircraft data starts
 * flowing and a flight plan is loaded from the saved state and then from the simulator's
 * custom-flight folder. All fields are static, so there is one session per process, and Disconnect
 * clears every counter and cached result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.FlightSimulator.SimConnect;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Static state means a second Connect replaces the current session, and every subscriber
    /// shares the same LastData and LastFlightPlan.
    /// </summary>
    public static class RealSimConnect
    {
        /// <summary>
        /// Null whenever no session exists; set by Connect and cleared by Disconnect.
        /// </summary>
        private static SimConnect? _simConnect;

        /// <summary>
        /// Window message id handed to SimConnect; the window must forward this message to
        /// ReceiveMessages or no handler ever runs.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402;
        /// <summary>
        /// Becomes true only in OnRecvOpen, not in Connect, so it reflects a confirmed open link.
        /// </summary>
        private static bool _connected = false;
        /// <summary>
        /// Counts aircraft packets since the last open; CurrentSimState needs at least 5 of them
        /// before it reports InFlight.
        /// </summary>
        private static int _packetsAfterConnect = 0;
        private static DateTime _lastPacketAtUtc = DateTime.MinValue;

        // Zulu time detection
        private static double _lastZuluTime = -1;
        /// <summary>
        /// Set once two forward Zulu steps have been seen, and cleared only by a new open or
        /// Disconnect.
        /// </summary>
        private static bool _hasZuluTime = false;
        /// <summary>
        /// Counts Zulu steps of more than 0 and less than 10 seconds; steps outside that window
        /// neither add to it nor reset it.
        /// </summary>
        private static int _zuluConfirmCount = 0;

        /// <summary>
        /// Id under which the aircraft variables are registered, and the id used again when
        /// requesting that data.
        /// </summary>
        private enum DataDefineID : int
        {
            AircraftData = 1
        }

        /// <summary>
        /// Request ids let the receive handlers tell aircraft data replies from flight plan system
        /// state replies.
        /// </summary>
        private enum DataRequestID : int
        {
            AircraftDataRequest = 1,
            FlightPlanRequest = 2
        }

        /// <summary>
        /// Field order and types must match the AddToDataDefinition calls one for one (FLOAT64 to
        /// double, INT32 to int, STRING256 and STRING64 to fixed-length strings), because
        /// SimConnect fills the block in registration order with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AircraftDataStruct
        {
            public double PlaneAltitude;
            public double GroundSpeed;
            public double IndicatedAirspeed;
            public double VerticalSpeed;
            public int OnGround;
            public int EngineRunning;
            public double Latitude;
            public double Longitude;
            public double HeadingDegrees;
            public double AltitudeAboveGround;
            public int GearHandle;
            public double GearPct;
            public double FlapsPercent;
            public double Bank;
            public double FuelQuantity;
            public double FuelCapacity;
            public double ZuluTimeSeconds;
            public double LocalTimeSeconds;
            public double SimulationRate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Title;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string AtcModel;
        }

        /// <summary>
        /// Raised from inside ReceiveMessages, so handlers run on the thread that pumps the window
        /// messages.
        /// </summary>
        public static event Action<AircraftData>? AircraftDataUpdated;
        public static event Action<FlightPlanData>? FlightPlanUpdated;
        /// <summary>
        /// Raised with false by every Disconnect, even with no session, and with true both on open
        /// and again when Zulu time is confirmed.
        /// </summary>
        public static event Action<bool>? ConnectionStateChanged;

        /// <summary>
        /// Replaced by a new object on each packet and reset to an empty one on Disconnect.
        /// </summary>
        public static AircraftData LastData { get; private set; } = new AircraftData();
        public static FlightPlanData LastFlightPlan { get; private set; } = new FlightPlanData();

        // Simulator state
        public enum SimState
        {
            NoConnection,      // SimConnect not connected
            InMenu,            // Connected but no Zulu time (in menu/pause)
            InFlight           // Connected with active Zulu time
        }

        public static bool IsConnected => _connected;
        public static bool HasZuluTime => _hasZuluTime;

        // Calculate current state based on connection and Zulu time
        public static SimState CurrentSimState
        {
            get
            {
                // Only the connected flag, the packet count and the Zulu flag decide the state; a
                // session that is open but has sent no packets is still reported as NoConnection.
                if (!_connected) return SimState.NoConnection;
                // For example, Zulu confirmed after 3 packets still gives InMenu until the fifth
                // packet arrives.
                if (_hasZuluTime && _packetsAfterConnect >= 5) return SimState.InFlight;
                if (_connected && _packetsAfterConnect > 0) return SimState.InMenu;
                return SimState.NoConnection;
            }
        }

        /// <summary>
        /// True means the session object was created and the handlers are attached; the link counts
        /// as connected only after OnRecvOpen runs during a later ReceiveMessages.
        /// </summary>
        public static bool Connect(IntPtr hWnd)
        {
            // Ends any earlier session first, which also clears LastData and LastFlightPlan and
            // raises ConnectionStateChanged(false).
            Disconnect();

            try
            {
                // The constructor throws when the simulator cannot be reached, which lands in the
                // catch below.
                _simConnect = new SimConnect("MSFS2024_VIP", hWnd, WM_USER_SIMCONNECT, null, 0);

                _simConnect.OnRecvOpen += OnRecvOpen;
                _simConnect.OnRecvQuit += OnRecvQuit;
                _simConnect.OnRecvException += OnRecvException;
                _simConnect.OnRecvSimobjectData += OnRecvSimobjectData;
                _simConnect.OnRecvSystemState += OnRecvSystemState;

                // Registration must follow handler setup and come before any data request;
                // OnRecvOpen makes the request.
                RegisterDataDefinitions();
                return true;
            }
            catch
            {
                // A failed attempt reports false both through the return value and through the
                // event.
                _connected = false;
                ConnectionStateChanged?.Invoke(false);
                return false;
            }
        }

        /// <summary>
        /// Each call appends the next field of the definition, so inserting or reordering a
        /// variable here requires the same change in AircraftDataStruct.
        /// </summary>
        private static void RegisterDataDefinitions()
        {
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "GENERAL ENG COMBUSTION:1", "bool", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "PLANE HEADING DEGREES MAGNETIC", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "GEAR HANDLE POSITION", "bool", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "GEAR TOTAL PCT EXTENDED", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "TRAILING EDGE FLAPS LEFT PERCENT", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "FUEL TOTAL QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "FUEL TOTAL CAPACITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            // Zulu seconds since midnight feed the activity check in OnRecvSimobjectData.
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "LOCAL TIME", "seconds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "SIMULATION RATE", "number", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            // String variables take a null unit.
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _simConnect!.AddToDataDefinition(DataDefineID.AircraftData, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);

            // Lets received data blocks be cast straight to AircraftDataStruct.
            _simConnect!.RegisterDataDefineStruct<AircraftDataStruct>(DataDefineID.AircraftData);
        }

        /// <summary>
        /// Runs on the first message after Connect, inside ReceiveMessages.
        /// </summary>
        private static void OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            // Resets all per-session counters so the Zulu check and the packet threshold start
            // over.
            _connected = true;
            _packetsAfterConnect = 0;
            _lastPacketAtUtc = DateTime.MinValue;
            _hasZuluTime = false;
            _lastZuluTime = -1;
            _zuluConfirmCount = 0;

            ConnectionStateChanged?.Invoke(true);
            // The cached plan is loaded first so a plan found on disk, when it has content,
            // overrides it.
            LoadCachedFlightPlan();
            LoadFlightPlanFromDisk();

            // Asks for the user aircraft every simulation frame, but the CHANGED flag means a
            // packet is sent only when some value differs from the last one.
            _simConnect!.RequestDataOnSimObject(
                DataRequestID.AircraftDataRequest,
                DataDefineID.AircraftData,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SIM_FRAME,
                SIMCONNECT_DATA_REQUEST_FLAG.CHANGED,
                0,
                0,
                0
            );
        }

        /// <summary>
        /// A simulator quit is handled exactly like a local Disconnect.
        /// </summary>
        private static void OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            Disconnect();
        }

        private static void OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            // Игнорируем ошибки SimConnect.
        }

        /// <summary>
        /// Converts one raw aircraft packet, updates Zulu detection and the packet count, then
        /// publishes the result.
        /// </summary>
        private static void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            // Other request ids are ignored here.
            if (data.dwRequestID != (uint)DataRequestID.AircraftDataRequest)
                return;

            // The single element is the struct registered for this definition.
            var raw = (AircraftDataStruct)data.dwData[0];

            // Zulu time detection
            if (!double.IsNaN(raw.ZuluTimeSeconds) && raw.ZuluTimeSeconds >= 0 && raw.ZuluTimeSeconds <= 86400)
            {
                // Only values within 0 to 86400 seconds are compared, and the first valid value
                // only sets the baseline.
                if (_lastZuluTime >= 0)
                {
                    // The delta is the time step between two packets, with midnight rollover
                    // corrected below.
                    var delta = raw.ZuluTimeSeconds - _lastZuluTime;
                    // For example, 86399 followed by 1 gives -86398, which becomes 2 and counts as
                    // a forward step.
                    if (delta < -43200) delta += 86400;

                    // Steps of zero, backward jumps and skips of 10 seconds or more are ignored,
                    // which filters out a frozen or jumping clock.
                    if (delta > 0 && delta < 10)
                    {
                        _zuluConfirmCount++;

                        // Fires once per session, on the second qualifying step.
                        if (_zuluConfirmCount >= 2 && !_hasZuluTime)
                        {
                            _hasZuluTime = true;
                            AppLogger.Log("RealSimConnect", "Zulu время обнаружено и активное!");
                            ConnectionStateChanged?.Invoke(true);
                        }
                    }
                }
            }

            // The raw value is stored even when it failed the range check; a NaN baseline then
            // fails the >= 0 test and skips the next comparison.
            _lastZuluTime = raw.ZuluTimeSeconds;

            // Maps the raw struct to the public object, turning 1 into true for the integer flags.
            var live = new AircraftData
            {
                PlaneAltitude = raw.PlaneAltitude,
                GroundSpeed = raw.GroundSpeed,
                IndicatedAirspeed = raw.IndicatedAirspeed,
                VerticalSpeed = raw.VerticalSpeed,
                OnGround = raw.OnGround == 1,
                EngineRunning = raw.EngineRunning == 1,
                Latitude = raw.Latitude,
                Longitude = raw.Longitude,
                HeadingDegrees = raw.HeadingDegrees,
                AltitudeAboveGround = raw.AltitudeAboveGround,
                GearUp = raw.GearHandle != 1 && !(raw.GearPct > 50.0),
                FlapsPercent = raw.FlapsPercent,
                Bank = raw.Bank,
                FuelPercent = raw.FuelCapacity > 0 ? (raw.FuelQuantity / raw.FuelCapacity) * 100.0 : 0.0,
                ZuluTimeSeconds = raw.ZuluTimeSeconds,
                LocalTimeSeconds = raw.LocalTimeSeconds,
                SimulationRate = raw.SimulationRate,
                Title = raw.Title ?? "",
                AtcModel = raw.AtcModel ?? ""
            };

            // LastData is updated before the event, so handlers reading LastData see the new
            // values.
            LastData = live;
            _lastPacketAtUtc = DateTime.UtcNow;
            // This is the count that CurrentSimState compares against 5.
            _packetsAfterConnect++;
            AircraftDataUpdated?.Invoke(live);
        }

        /// <summary>
        /// Handles the simulator's answer to RequestFlightPlanRefresh, where szString carries the
        /// path of the loaded plan file.
        /// </summary>
        private static void OnRecvSystemState(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data)
        {
            try
            {
                if (data.dwRequestID != (uint)DataRequestID.FlightPlanRequest)
                    return;

                // A null string is treated like an empty one.
                var requestedPath = (data.szString ?? "").Trim();

                // Without a usable path from the simulator, the newest custom-flight file on disk
                // is used instead.
                if (string.IsNullOrWhiteSpace(requestedPath) || !File.Exists(requestedPath))
                {
                    LoadFlightPlanFromDisk();
                    return;
                }

                // ParseFlightPlan never throws and always sets SourcePath, but it may return a
                // plan with no other fields filled.
                var parsed = ParseFlightPlan(requestedPath);

                // A plan without content keeps the previous LastFlightPlan.
                if (!HasFlightPlanContent(parsed))
                    return;

                LastFlightPlan = parsed;
                // This snapshot uses the flight_plan_ keys that LoadCachedFlightPlan reads back.
                SaveFlightPlanSnapshot(parsed);
                FlightPlanUpdated?.Invoke(parsed);
                // A second snapshot with short key names; LoadCachedFlightPlan does not read these
                // keys.
                AppStateLogger.AppendSnapshot(
                    "flight_plan",
                    new KeyValuePair<string, string>("source", parsed.SourcePath ?? ""),
                    new KeyValuePair<string, string>("departure", parsed.DepartureIcao ?? ""),
                    new KeyValuePair<string, string>("arrival", parsed.ArrivalIcao ?? ""),
                    new KeyValuePair<string, string>("cruise", parsed.CruiseAltitudeFeet.ToString())
                );
            }
            catch
            {
                // Игнорируем ошибки чтения плана полета.
            }
        }

        /// <summary>
        /// Returns the plan file path or an empty string, never null.
        /// </summary>
        private static string FindUniversalFlightPlan()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // This is the custom-flight folder under the user's roaming application data.
            var customFlightDir = Path.Combine(appData, "Microsoft Flight Simulator 2024", "MISSIONS", "Custom", "CustomFlight");

            if (!Directory.Exists(customFlightDir))
                return "";

            // A file with this fixed name wins over every other plan file, whatever its age.
            var universalPath = Path.Combine(customFlightDir, "CUSTOMFLIGHT.PLN");
            if (File.Exists(universalPath))
                return universalPath;

            // Otherwise the most recently written .pln file in the folder is used; subfolders are
            // not searched.
            var files = Directory.GetFiles(customFlightDir, "*.pln");
            if (files.Length == 0)
                return "";

            string bestPath = "";
            var bestTime = DateTime.MinValue;

            foreach (var file in files)
            {
                var lastWrite = File.GetLastWriteTime(file);
                // The strict comparison keeps the first file found when two files share a write
                // time.
                if (lastWrite > bestTime)
                {
                    bestTime = lastWrite;
                    bestPath = file;
                }
            }

            return bestPath;
        }

        /// <summary>
        /// When connected, the reply arrives later in OnRecvSystemState during ReceiveMessages;
        /// when not connected, or when the request throws, the disk plan is loaded right away.
        /// </summary>
        public static void RequestFlightPlanRefresh()
        {
            try
            {
                if (_connected && _simConnect != null)
                {
                    _simConnect.RequestSystemState(DataRequestID.FlightPlanRequest, "FlightPlan");
                }
                else
                {
                    LoadFlightPlanFromDisk();
                }
            }
            catch
            {
                LoadFlightPlanFromDisk();
            }
        }

        /// <summary>
        /// Loads and publishes the disk plan only when one exists and has content; every error is
        /// swallowed and leaves LastFlightPlan unchanged.
        /// </summary>
        private static void LoadFlightPlanFromDisk()
        {
            try
            {
                var resolvedPath = FindUniversalFlightPlan();

                if (string.IsNullOrWhiteSpace(resolvedPath) || !File.Exists(resolvedPath))
                    return;

                var parsed = ParseFlightPlan(resolvedPath);
                // Keeps SourcePath filled for the snapshot and subscribers.
                if (string.IsNullOrWhiteSpace(parsed.SourcePath))
                    parsed.SourcePath = resolvedPath;

                if (!HasFlightPlanContent(parsed))
                    return;

                LastFlightPlan = parsed;
                SaveFlightPlanSnapshot(parsed);
                FlightPlanUpdated?.Invoke(parsed);
            }
            catch
            {
                // Игнорируем ошибки чтения плана полета.
            }
        }

        /// <summary>
        /// Restores the last saved plan from the key-value state file so subscribers have a plan
        /// before the simulator or disk supplies one.
        /// </summary>
        private static void LoadCachedFlightPlan()
        {
            try
            {
                // No saved state, or an empty one, leaves LastFlightPlan untouched.
                var state = AppStateLogger.ReadState();
                if (state == null || state.Count == 0)
                    return;

                // Missing keys come back as empty strings and a missing or non-numeric cruise
                // value as 0; arrival coordinates are not restored.
                var cached = new FlightPlanData
                {
                    SourcePath = GetStateValue(state, "flight_plan_source"),
                    DepartureIcao = GetStateValue(state, "flight_plan_departure"),
                    ArrivalIcao = GetStateValue(state, "flight_plan_arrival"),
                    DepartureRunway = GetStateValue(state, "flight_plan_departure_rwy"),
                    ArrivalRunway = GetStateValue(state, "flight_plan_arrival_rwy"),
                    FlightType = GetStateValue(state, "flight_plan_type"),
                    CruiseAltitudeFeet = ParseIntSafe(GetStateValue(state, "flight_plan_cruise"))
                };

                if (!HasFlightPlanContent(cached))
                    return;

                // Nothing is written back here, since the data already came from the saved state.
                LastFlightPlan = cached;
                FlightPlanUpdated?.Invoke(cached);
            }
            catch
            {
                // Игнорируем ошибки чтения cached плана.
            }
        }

        /// <summary>
        /// Stores every plan field except the arrival coordinates under the keys
        /// LoadCachedFlightPlan reads.
        /// </summary>
        private static void SaveFlightPlanSnapshot(FlightPlanData plan)
        {
            try
            {
                AppStateLogger.AppendSnapshot(
                    "flight_plan",
                    new KeyValuePair<string, string>("flight_plan_source", plan.SourcePath ?? ""),
                    new KeyValuePair<string, string>("flight_plan_departure", plan.DepartureIcao ?? ""),
                    new KeyValuePair<string, string>("flight_plan_arrival", plan.ArrivalIcao ?? ""),
                    new KeyValuePair<string, string>("flight_plan_departure_rwy", plan.DepartureRunway ?? ""),
                    new KeyValuePair<string, string>("flight_plan_arrival_rwy", plan.ArrivalRunway ?? ""),
                    new KeyValuePair<string, string>("flight_plan_type", plan.FlightType ?? ""),
                    new KeyValuePair<string, string>("flight_plan_cruise", plan.CruiseAltitudeFeet.ToString())
                );
            }
            catch
            {
                // Игнорируем ошибки сохранения cached плана.
            }
        }

        /// <summary>
        /// Returns an empty string rather than null for a null dictionary, a blank key or a missing
        /// key.
        /// </summary>
        private static string GetStateValue(Dictionary<string, string> state, string key)
        {
            if (state == null || string.IsNullOrWhiteSpace(key))
                return "";

            return state.TryGetValue(key, out var value) ? value : "";
        }

        private static int ParseIntSafe(string value)
        {
            // Any text that is not a plain integer, including an empty string, gives 0.
            return int.TryParse(value, out var result) ? result : 0;
        }

        /// <summary>
        /// SourcePath alone does not count as content, so a file that parsed to nothing is rejected
        /// even though its path is known.
        /// </summary>
        private static bool HasFlightPlanContent(FlightPlanData plan)
        {
            return !string.IsNullOrWhiteSpace(plan.DepartureIcao)
                || !string.IsNullOrWhiteSpace(plan.ArrivalIcao)
                || !string.IsNullOrWhiteSpace(plan.DepartureRunway)
                || !string.IsNullOrWhiteSpace(plan.ArrivalRunway)
                || !string.IsNullOrWhiteSpace(plan.FlightType)
                || plan.CruiseAltitudeFeet > 0;
        }

        /// <summary>
        /// Returns whatever was read before any failure; an unreadable file yields a plan with only
        /// SourcePath set.
        /// </summary>
        private static FlightPlanData ParseFlightPlan(string path)
        {
            var result = new FlightPlanData
            {
                SourcePath = path
            };

            try
            {
                var doc = new XmlDocument();
                // Any load or XML error jumps to the catch with the fields still at their
                // defaults.
                doc.Load(path);

                // The XPath //name returns the first matching element anywhere in the document.
                result.DepartureIcao = GetNode(doc, "//DepartureID");
                result.ArrivalIcao = GetNode(doc, "//DestinationID");

                // Runway number and side are kept in separate elements and joined by BuildRunway.
                result.DepartureRunway = BuildRunway(
                    GetNode(doc, "//DepartureDetails/RunwayNumberFP"),
                    GetNode(doc, "//DepartureDetails/RunwayDesignatorFP"));

                result.ArrivalRunway = BuildRunway(
                    GetNode(doc, "//ArrivalDetails/RunwayNumberFP"),
                    GetNode(doc, "//ArrivalDetails/RunwayDesignatorFP"));

                result.FlightType = GetNode(doc, "//FlightType");

                // Reads the first non-blank cruise tag, then turns it into feet.
                var rawCruise = GetCruiseAltitudeRaw(doc);
                result.CruiseAltitudeFeet = ParseCruiseAltitudeFeet(rawCruise);

                // Without an explicit departure, the first waypoint's identifier is used.
                if (string.IsNullOrWhiteSpace(result.DepartureIcao))
                    result.DepartureIcao = GetNode(doc, "//ATCWaypoint[1]/ICAO/ICAOIdent");

                // Without an explicit destination, the last waypoint in document order is used.
                if (string.IsNullOrWhiteSpace(result.ArrivalIcao))
                    result.ArrivalIcao = GetNode(doc, "(//ATCWaypoint)[last()]/ICAO/ICAOIdent");

                // Координаты аэропорта прибытия из локальной базы аэропортов
                if (!string.IsNullOrWhiteSpace(result.ArrivalIcao) &&
                    AirportDatabase.TryGetAirportCoordinates(result.ArrivalIcao, out var arrLat, out var arrLon))
                {
                    // Coordinates are set only when the local airport database knows the
                    // identifier; otherwise they keep their defaults.
                    result.ArrivalLat = arrLat;
                    result.ArrivalLon = arrLon;
                }
            }
            catch
            {
                // Игнорируем ошибки парсинга.
            }

            return result;
        }

        /// <summary>
        /// Joins the number with a one-letter side, for example "27" with "left" giving "27L".
        /// </summary>
        private static string BuildRunway(string number, string designator)
        {
            number = (number ?? "").Trim();
            // Upper-casing makes the designator match regardless of case.
            designator = (designator ?? "").Trim().ToUpperInvariant();

            // Without a number there is no runway, even when a designator is present.
            if (string.IsNullOrWhiteSpace(number))
                return "";

            string suffix = "";
            // Any other designator, such as none or an unknown word, adds no suffix, so "09" with
            // "NONE" stays "09".
            if (designator == "LEFT")
                suffix = "L";
            else if (designator == "RIGHT")
                suffix = "R";
            else if (designator == "CENTER")
                suffix = "C";

            return $"{number}{suffix}";
        }

        /// <summary>
        /// Tries the tags in a fixed order and returns the first non-blank value, or an empty
        /// string.
        /// </summary>
        private static string GetCruiseAltitudeRaw(XmlDocument doc)
        {
            // Ищем крейсерскую высоту в PLN файле
            var raw = GetNode(doc, "//CruisingAlt");
            if (!string.IsNullOrWhiteSpace(raw))
                return raw;

            // Альтернативные теги (backup)
            raw = GetNode(doc, "//CruiseAlt");
            if (!string.IsNullOrWhiteSpace(raw))
                return raw;

            // Совсем альтернативный вариант
            raw = GetNode(doc, "//ATCFlightPlan/CruisingAlt");
            if (!string.IsNullOrWhiteSpace(raw))
                return raw;

            return "";
        }

        private static string GetNode(XmlDocument doc, string xpath)
        {
            var node = doc.SelectSingleNode(xpath);
            // InnerText includes the text of child elements; a missing node gives an empty string.
            return node?.InnerText?.Trim() ?? "";
        }

        /// <summary>
        /// Values marked FL, or plain numbers from 10 to 600, are flight levels, so "FL350" and
        /// "350" both give 35000. Numbers above 600 or below 10 are taken as feet, so "35,000"
        /// gives 35000 and "5" gives 5. A decimal fraction is dropped, so "12000.000000" gives
        /// 12000. Text with no digits gives 0.
        /// </summary>
        private static int ParseCruiseAltitudeFeet(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            var upper = text.Trim().ToUpperInvariant();
            // Cutting at the first dot drops the decimal part before digits are gathered.
            int dotIndex = upper.IndexOf('.');
            if (dotIndex >= 0)
                upper = upper.Substring(0, dotIndex);
            // The same variable holds the result of both the FL and the plain-number paths.
            int digits;

            // Формат "FL350" или "FL 350"
            if (upper.Contains("FL"))
            {
                // For example, "FL 350" gives 350 and then 35000.
                digits = ExtractDigits(upper);
                if (digits <= 0)
                    return 0;
                return digits * 100;
            }

            // Формат "35000" или "35,000"
            digits = ExtractDigits(upper);
            // Zero, or text without digits, ends with 0 here.
            if (digits <= 0)
                return 0;

            // Если меньше 600, скорее это FL
            if (digits >= 10 && digits <= 600)
                return digits * 100;

            // Иначе уже в футах
            return digits;
        }

        /// <summary>
        /// Joins every digit found anywhere in the text, so "35,000 ft" gives 35000; text without
        /// digits, or a run too long for an int, gives 0.
        /// </summary>
        private static int ExtractDigits(string text)
        {
            string digits = "";
            foreach (var ch in text)
            {
                if (char.IsDigit(ch))
                    digits += ch;
            }

            return int.TryParse(digits, out var value) ? value : 0;
        }

        /// <summary>
        /// Must run when the window receives WM_USER_SIMCONNECT. A broken link to the simulator
        /// ends the session, as a quit does; errors of the handlers are swallowed. It does nothing
        /// without a session.
        /// </summary>
        public static void ReceiveMessages()
        {
            try
            {
                // The handlers run here, synchronously, on the calling thread.
                _simConnect?.ReceiveMessage();
            }
            catch (COMException)
            {
                // A COM error means the link is gone, so the whole session is torn down.
                Disconnect();
            }
            catch
            {
                // Игнорируем ошибки получения сообщений.
            }
        }

        /// <summary>
        /// Also used at the start of Connect and on a simulator quit, so it must tolerate having no
        /// session.
        /// </summary>
        public static void Disconnect()
        {
            try
            {
                // Errors while disposing are ignored so the reset below always runs.
                _simConnect?.Dispose();
            }
            catch
            {
                // Игнорируем ошибки отключения SimConnect.
            }

            _simConnect = null;
            _connected = false;
            _packetsAfterConnect = 0;
            _hasZuluTime = false;
            _lastZuluTime = -1;
            _zuluConfirmCount = 0;
            // Fresh empty objects replace the cached results, so later readers never see data from
            // an ended session.
            LastData = new AircraftData();
            LastFlightPlan = new FlightPlanData();
            // Raised last, after all state is cleared, so handlers see the disconnected state.
            ConnectionStateChanged?.Invoke(false);
        }
    }
}
