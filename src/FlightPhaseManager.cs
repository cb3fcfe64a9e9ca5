/*
 * Turns a stream of AircraftData samples into a flight phase plus one-shot audio cues and panel
 * prompts. Update runs under _updateLock and skips the first 8 s after construction. It classifies
 * the phase with time-confirmed vertical-speed candidates and tracks departure altitude, peak
 * heights and a descent arm. Once Program.BoardingStarted is set, it runs the event handlers in a
 * fixed order, most of them latched by their own played flag. Panel changes go to the first open
 * FloatingPanel through BeginInvoke, and blocking playback runs on background threads or one-shot
 * timers. ResetFlightFlags clears a whole cycle, while ResetFreeFlightLegForNextTakeoff readies a
 * free-flight aircraft for another takeoff.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Threading.Timer;

namespace MSFS2024_VIP
{
    /// <summary>
    /// State is kept in plain fields with two sentinels. DateTime.MinValue means no candidate or
    /// timestamp yet, and double.NaN means not captured yet. Both reset methods put these sentinels
    /// back, so any new field that uses them must be added to both resets.
    /// </summary>
    public class FlightPhaseManager
    {
        /// <summary>
        /// Captured once at construction. Update ignores every sample for the first 8 seconds after
        /// this moment, including phase detection and peak tracking.
        /// </summary>
        private readonly DateTime _programStartTime = DateTime.Now;
        /// <summary>
        /// Set when the VR callout plays. HandleTakeoffAndClimbCalls compares against it to skip
        /// the raising cue when liftoff comes within RaisingAfterVrSuppressSeconds of VR.
        /// </summary>
        private DateTime _lastVrCallAt = DateTime.MinValue;
        private void Log(string msg)
        {
            AppLogger.Log("FlightPhaseManager", msg);
        }

        /// <summary>
        /// Written only by Update through DetectPhase and by ResetToPreflight. DetectPhase also
        /// reads it as the fallback when no rule matches.
        /// </summary>
        public FlightPhaseType CurrentPhase { get; private set; } = FlightPhaseType.Preflight;

        /// <summary>
        /// Raised on the thread that calls Update, while _updateLock is held. A slow handler
        /// therefore delays the rest of that sample's processing.
        /// </summary>
        public event Action<FlightPhaseType> PhaseChanged;

        // ===== СОБЫТИЯ ПАССАЖИРАМ =====

        private bool _taxiWelcomePlayed = false;

        /// <summary>
        /// Latched true by the first airborne sample above 40 kt ground speed. It is cleared only
        /// by the two reset methods. DetectPhase needs it to report Landing, and every touchdown,
        /// pasout and climb altitude check requires it.
        /// </summary>
        private bool _airborneDetected = false;

        // Флаги срабатывания событий
        private bool _takeoffCallPlayed = false;
        private bool _raisingCallPlayed = false;
        /// <summary>
        /// The V1, VR and V2 latches are set in HandleVSpeedCallouts, so each callout plays at most
        /// once per takeoff. Both resets clear them.
        /// </summary>
        private bool _v1CallPlayed = false;
        private bool _vrCallPlayed = false;
        private bool _v2CallPlayed = false;
        /// <summary>
        /// Set by the free-flight leg reset. While it is true, DetectPhase reports Landing instead
        /// of Takeoff, and the acceleration, raising, flaps and climb altitude cues are skipped.
        /// Update clears it on the first ground sample below 20 kt.
        /// </summary>
        private bool _takeoffCallsSuppressedUntilTaxiSpeed = false;
        /// <summary>
        /// Consumed on the first airborne sample above 500 ft AGL even in free flight, where the
        /// flaps cue is not played. This stops the check from repeating.
        /// </summary>
        private bool _flapsCallPlayed = false;
        /// <summary>
        /// These three latches belong to the climb-side altitude cues at 1000, 3000 and 5000 m AGL.
        /// The descent cascade has its own separate flags.
        /// </summary>
        private bool _alt1000Played = false;
        private bool _alt3000Played = false;
        private bool _alt5000Played = false;

        /// <summary>
        /// Set only after a sustained descent from the peak (see Update). It gates the descent
        /// cascade, the down FL100 cue and the V-speed callouts, and it prevents the coffee button
        /// from being enabled.
        /// </summary>
        private bool _descentArmed = false;
        /// <summary>
        /// Stays NaN until CaptureDepartureContext records the MSL altitude of the first on-ground
        /// sample after boarding starts. Readiness tracking does nothing while it is NaN.
        /// </summary>
        private double _departureAltitudeMslFt = double.NaN;
        /// <summary>
        /// Peak height above ground in metres for the cycle. Each descent cascade step needs the
        /// peak to exceed its level by a margin. Touchdown and landing evaluation need the peak to
        /// reach 609.6 m.
        /// </summary>
        private double _maxAglMetersSeen = 0.0;
        /// <summary>
        /// Peak of PlaneAltitude minus the departure altitude. This lets readiness unlock over
        /// rising terrain, where AGL stays low.
        /// </summary>
        private double _maxHeightAboveDepartureFt = 0.0;
        /// <summary>
        /// Latched once either readiness threshold is met. It gates the descent arm, cruise-stable
        /// detection, the FL100 cues and the descent-start confirmation.
        /// </summary>
        private bool _hasClimbedEnoughForFlightEvents = false;
        /// <summary>
        /// True when the departure altitude is at or above 8500 ft MSL. It disables both FL100 cues
        /// for the whole cycle.
        /// </summary>
        private bool _highElevationDeparture = false;

        // Флаги каскада 1000-10 на снижении
        private bool _vipDescentAnnouncePlayed = false;
        /// <summary>
        /// True while the panel is waiting for SERV before VIPdecline.ogg. _vipDescentServPromptAt
        /// timestamps the start of the 120 s window.
        /// </summary>
        private bool _vipDescentServPromptActive = false;
        /// <summary>
        /// The same wait flag for VIPPasout.ogg, which applies once the aircraft has landed and
        /// stopped.
        /// </summary>
        private bool _vipPasoutPromptActive = false;
        private bool _vipPasoutPlayed = false;
        private bool _descent1000Played = false;
        private bool _descent500Played = false;
        private bool _descent300Played = false;
        private bool _descent100Played = false;
        private bool _descent70Played = false;
        private bool _descent50Played = false;
        private bool _descent25Played = false;
        private bool _descent10Played = false;
        private bool _goFl100Played = false;
        private bool _downFl100Played = false;
        /// <summary>
        /// MSL altitude from the previous sample, written at the very end of Update.
        /// HandleFl100Calls compares against it to detect a crossing that happens between two
        /// samples.
        /// </summary>
        private double _previousPlaneAltitudeFt = double.NaN;
        /// <summary>
        /// Highest MSL altitude seen since readiness unlocked. The descent arm measures altitude
        /// loss from this value.
        /// </summary>
        private double _maxPlaneAltitudeSinceReadyFt = double.NaN;

        // Флаги событий посадки
        private bool _landingTouchdownPlayed = false;
        private bool _landingEvaluationPlayed = false;
        /// <summary>
        /// Set when the pasout starts through SERV or when the free-flight shutdown closes the
        /// cycle. After that, the pasout prompt no longer matches.
        /// </summary>
        private bool _finalSequencePlayed = false;
        /// <summary>
        /// Armed only at the end of ResetFreeFlightLegForNextTakeoff.
        /// HandleFreeFlightShutdownAfterLanding then closes the cycle once the aircraft is stopped
        /// with its engine off.
        /// </summary>
        private bool _freeFlightCloseAfterShutdownArmed = false;

        private bool _cruiseStablePlayed = false;
        private bool _descentStartConfirmed = false;
        private bool _workingHeightTriggered = false;
        /// <summary>
        /// Volatile because the echelon playback thread reads it after its blocking playback ends,
        /// while HandleDescentCalls may clear it on the update thread in the meantime.
        /// </summary>
        private volatile bool _coffeeThoughtsPendingAfterCruiseSound = false;
        /// <summary>
        /// One-shot timer that starts the SERV blinking 2 s after echelon.ogg begins. The callback
        /// nulls the field after disposing the timer.
        /// </summary>
        private Timer _servBlinkStartTimer = null;
        /// <summary>
        /// The field keeps the neutral-return timer referenced until its callback disposes it.
        /// </summary>
        private Timer _servNeutralTimer = null;
        /// <summary>
        /// Held by Update for each sample and by the free-flight leg reset on its background
        /// thread.
        /// </summary>
        private readonly object _updateLock = new object();
        /// <summary>
        /// Start of the current cruise-stable window. _cruiseReferenceAltitudeFt holds the MSL
        /// altitude the window is measured against.
        /// </summary>
        private DateTime _cruiseStableStart = DateTime.MinValue;
        private double _cruiseReferenceAltitudeFt = 0.0;
        /// <summary>
        /// Its EventPlayed and PlaybackStateChanged events are wired in the constructor. The
        /// handlers only post work to the panel.
        /// </summary>
        private readonly VipEventManager _vipEventManager = new VipEventManager();

        /// <summary>
        /// Start times for the Climb, Descent and Cruise candidates used by ConfirmPhaseCandidate.
        /// MinValue means no candidate is running.
        /// </summary>
        private DateTime _climbPhaseCandidateStart = DateTime.MinValue;
        private DateTime _descentPhaseCandidateStart = DateTime.MinValue;
        private DateTime _cruisePhaseCandidateStart = DateTime.MinValue;

        /// <summary>
        /// Cruise-stable thresholds: at least 2000 ft AGL, more than 80 kt ground speed, |VS| at
        /// most 400 fpm, and altitude held within ±500 ft of the reference for 25 s.
        /// </summary>
        private const double CruiseMinAltitudeFt = 2000.0;
        private const double CruiseMinGroundSpeedKt = 80.0;
        private const double CruiseVsToleranceFpm = 400.0;
        private const double CruiseAltitudeToleranceFt = 500.0;
        private const int CruiseStableSeconds = 25;

        /// <summary>
        /// VS between 400 and 600 fpm in either direction matches none of the three candidates. For
        /// example, at +500 fpm climb fails (500 &lt; 600), descent fails and cruise fails (500
        /// &gt; 400), so the current phase is kept.
        /// </summary>
        private const double PhaseClimbVsEnterFpm = 600.0;
        private const double PhaseDescentVsEnterFpm = -600.0;
        private const double PhaseCruiseVsEnterFpm = 400.0;
        private const int PhaseTransitionConfirmSeconds = 6;

        /// <summary>
        /// Arming needs VS at or below -600 fpm and at least 700 ft lost from the peak. Both
        /// conditions must hold for 6 s.
        /// </summary>
        private const double DescentArmVsFpm = -600.0;
        private const double DescentArmAltitudeLossFt = 700.0;
        private const int DescentArmConfirmSeconds = 6;

        private DateTime _descentArmCandidateStart = DateTime.MinValue;

        /// <summary>
        /// Refreshed on every airborne sample. At the first ground sample they still hold the
        /// values from the last airborne sample, and the landing score uses those values.
        /// </summary>
        private double _lastAirborneVs = 0.0;
        private double _lastAirborneBank = 0.0;

        /// <summary>
        /// -1 and MinValue mark the speed-up baseline as not yet taken. The first
        /// HandleSpeedUpWarning call seeds the baseline and returns.
        /// </summary>
        private double _lastSpeedCheckSpeed = -1.0;
        private DateTime _lastSpeedCheckTime = DateTime.MinValue;
        private DateTime _lastSpeedUpWarningAt = DateTime.MinValue;

        /// <summary>
        /// Speed-up warning thresholds. A warning needs at least 1500 ft AGL and either a speed of
        /// 100 kt or less, or a climb above 700 fpm losing at least 18 kt at 3 kt/s or more.
        /// Warnings are at least 40 s apart.
        /// </summary>
        private const double SpeedUpMinAglFt = 1500.0;
        private const double SpeedUpMinPositiveVsFpm = 700.0;
        private const double SpeedUpDropKtPerSec = 3.0;
        private const double SpeedUpDropCheckIntervalSeconds = 6.0;
        private const double SpeedUpMinTotalDropKt = 18.0;
        private const double SpeedUpResetVsFpm = 150.0;
        private const double SpeedUpLowSpeedKt = 100.0;
        private const int SpeedUpCooldownSeconds = 40;
        private const int RaisingAfterVrSuppressSeconds = 5;
        /// <summary>
        /// Flight events unlock when the peak AGL reaches 2000 ft or the peak height above
        /// departure reaches 1500 ft. Either one is enough.
        /// </summary>
        private const double MinAglForFlightEventsFt = 2000.0;
        private const double MinAboveDepartureForFlightEventsFt = 1500.0;
        private const double HighElevationDepartureFt = 8500.0;
        /// <summary>
        /// AGL window for the VIPdecline prompt. The upper bound also limits descent-start
        /// confirmation, and the lower bound limits the down FL100 cue.
        /// </summary>
        private const double DeclinePromptMinAglFt = 2500.0;
        private const double DeclinePromptMaxAglFt = 9000.0;
        /// <summary>
        /// Time the descent start was confirmed. The VIPdecline prompt waits 12 s from this moment.
        /// </summary>
        private DateTime _descentConfirmedAt = DateTime.MinValue;
        private DateTime _vipDescentServPromptAt = DateTime.MinValue;
        private DateTime _vipPasoutPromptAt = DateTime.MinValue;

        /// <summary>
        /// The event subscriptions live for the lifetime of this object. Neither reset removes
        /// them.
        /// </summary>
        public FlightPhaseManager()
        {
            _vipEventManager.EventPlayed += OnVipEventPlayed;
            _vipEventManager.PlaybackStateChanged += OnVipEventPlaybackStateChanged;
        }

        /// <summary>
        /// Order matters here. The phase is detected first so the handlers see the new phase. The
        /// departure context is captured before readiness, which needs it. _previousPlaneAltitudeFt
        /// is written last so HandleFl100Calls compares against the prior sample.
        /// </summary>
        public void Update(AircraftData data)
        {
            // Held for the whole sample, so the free-flight leg reset on the evaluation thread
            // never interleaves with it.
            lock (_updateLock)
            {
                // Задержка старта петли событий после запуска программы
                if ((DateTime.Now - _programStartTime).TotalSeconds < 8)
                {
                    // Returning here skips everything, including peak tracking and
                    // _previousPlaneAltitudeFt, so the first sample that gets through has no
                    // previous altitude.
                    return;
                }

                // Определяем фазу
                FlightPhaseType newPhase = DetectPhase(data);
                // PhaseChanged fires only on a real change. DetectPhase returning CurrentPhase
                // raises nothing.
                if (newPhase != CurrentPhase)
                {
                    CurrentPhase = newPhase;
                    Log("Фаза: " + CurrentPhase);
                    PhaseChanged?.Invoke(CurrentPhase);
                }

                // Only airborne samples update these, so landing evaluation sees the last values
                // before ground contact.
                if (!data.OnGround)
                {
                    _lastAirborneVs = data.VerticalSpeed;
                    _lastAirborneBank = Math.Abs(data.Bank);
                }

                // Летим?
                if (!data.OnGround && data.GroundSpeed > 40)
                    _airborneDetected = true;

                // A free-flight rollout keeps takeoff callouts suppressed until below 20 kt. Below
                // that speed a new takeoff roll can start the cues again.
                if (_takeoffCallsSuppressedUntilTaxiSpeed && data.OnGround && data.GroundSpeed < 20)
                {
                    _takeoffCallsSuppressedUntilTaxiSpeed = false;
                    Log("Takeoff callouts снова доступны после замедления до рулёжной скорости");
                }

                // Must run before UpdateFlightEventReadiness, which returns early while the
                // departure altitude is still NaN.
                CaptureDepartureContext(data);

                // Conversion from feet to metres. For example, 3281 ft AGL gives about 1000 m.
                double altM = data.AltitudeAboveGround * 0.3048;
                if (altM > _maxAglMetersSeen)
                    _maxAglMetersSeen = altM;

                UpdateFlightEventReadiness(data);

                // Descent arming runs every sample after readiness, whether or not boarding has
                // started. For example, with a peak of 35000 ft, VS -1000 fpm and altitude 34200
                // ft, the loss is 800 ft, which is at least 700. The first such sample starts the
                // clock, and a sample 6 s later arms the descent.
                if (!_descentArmed && _hasClimbedEnoughForFlightEvents)
                {
                    bool descendingFromVisibleAltitude = !data.OnGround &&
                        data.VerticalSpeed <= DescentArmVsFpm &&
                        !double.IsNaN(_maxPlaneAltitudeSinceReadyFt) && (_maxPlaneAltitudeSinceReadyFt - data.PlaneAltitude) >= DescentArmAltitudeLossFt;

                    if (descendingFromVisibleAltitude)
                    {
                        if (_descentArmCandidateStart == DateTime.MinValue)
                        {
                            _descentArmCandidateStart = DateTime.Now;
                        }
                        else if ((DateTime.Now - _descentArmCandidateStart).TotalSeconds >= DescentArmConfirmSeconds)
                        {
                            // Once set, this stays armed until a reset. It also blocks the V-speed
                            // callouts and the coffee button for the rest of the cycle.
                            _descentArmed = true;
                            _descentArmCandidateStart = DateTime.MinValue;
                            Log("РЎРЅРёР¶РµРЅРёРµ Р°РєС‚РёРІРёСЂРѕРІР°РЅРѕ");
                        }
                    }
                    else
                    {
                        // A single non-qualifying sample restarts the 6 s confirmation from zero.
                        _descentArmCandidateStart = DateTime.MinValue;
                    }
                }

                // События рейса — только после начала посадки пассажиров.
                if (Program.BoardingStarted)
                {
                    // All handlers run every sample once boarding has started. Each one re-checks
                    // its own conditions and latch, so their order only matters for cues that fire
                    // on the same sample.
                    HandleTakeoffAndClimbCalls(data);
                    HandleTaxiWelcome(data);

                    HandleCruiseStable(data);

                    // ===== КАСКАД НА СНИЖЕНИИ =====
                    HandleDescentCalls(data);
                    HandleVipDescentServPrompt(data);
                    HandleFl100Calls(data);
                    HandleSpeedUpWarning(data);

                    // ===== КАСАНИЕ + ПОСАДКА =====
                    HandleLandingCall(data);
                    HandleVipPasoutServPrompt(data);
                    HandleFreeFlightShutdownAfterLanding(data);
                }

                // ===== СБРОС =====
                // Сброс фаз
                if (CurrentPhase == FlightPhaseType.Preflight && !Program.BoardingStarted)
                {
                    // This runs on every qualifying sample, not once. Each run also posts a
                    // coffee-disable to the panel, stops the VIP event manager and clears the
                    // speed profile.
                    ResetFlightFlags();
                }

                // Only reached after the 8 s start delay, so HandleFl100Calls sees NaN on the
                // first processed sample.
                _previousPlaneAltitudeFt = data.PlaneAltitude;
            }
        }

        /// <summary>
        /// One-shot per cycle. It takes the first on-ground sample after boarding starts, and the
        /// NaN check keeps it from overwriting until a reset. After a free-flight leg reset, it
        /// captures the landing airport as the new departure.
        /// </summary>
        private void CaptureDepartureContext(AircraftData data)
        {
            if (!Program.BoardingStarted)
                return;

            if (!double.IsNaN(_departureAltitudeMslFt))
                return;

            if (!data.OnGround)
                return;

            // PLANE ALTITUDE — высота над уровнем моря, поэтому опорную точку ставим на стоянке.
            _departureAltitudeMslFt = data.PlaneAltitude;
            // For example, a departure at 9000 ft MSL sets this flag, and HandleFl100Calls then
            // returns immediately for the rest of the cycle.
            _highElevationDeparture = _departureAltitudeMslFt >= HighElevationDepartureFt;
            Log("Высота старта цикла: " + _departureAltitudeMslFt.ToString("0") + " ft MSL");
        }

        private void UpdateFlightEventReadiness(AircraftData data)
        {
            if (double.IsNaN(_departureAltitudeMslFt))
                return;

            // For example, with a departure at 5000 ft MSL and a current altitude of 6600 ft, this
            // gives 1600 ft. That meets the 1500 ft threshold and unlocks events even if AGL is
            // only 1200 ft.
            double aboveDepartureFt = data.PlaneAltitude - _departureAltitudeMslFt;
            if (aboveDepartureFt > _maxHeightAboveDepartureFt)
                _maxHeightAboveDepartureFt = aboveDepartureFt;

            // Converts the metre peak back to feet, because the thresholds are in feet.
            double maxAglFt = _maxAglMetersSeen / 0.3048;

            if (!_hasClimbedEnoughForFlightEvents)
            {
                bool hasClimbedAboveGround = maxAglFt >= MinAglForFlightEventsFt;
                bool hasClimbedAboveDeparture = _maxHeightAboveDepartureFt >= MinAboveDepartureForFlightEventsFt;

                if (hasClimbedAboveGround || hasClimbedAboveDeparture)
                {
                    _hasClimbedEnoughForFlightEvents = true;
                    // Seeding the peak here means the descent arm measures altitude loss from at
                    // least the unlock altitude.
                    _maxPlaneAltitudeSinceReadyFt = data.PlaneAltitude;
                    Log("Полётные события разблокированы: max AGL=" + maxAglFt.ToString("0") + " ft, above departure=" + _maxHeightAboveDepartureFt.ToString("0") + " ft");
                }
            }

            if (_hasClimbedEnoughForFlightEvents)
            {
                // The NaN check covers the first sample after the seeding above. After that, the
                // value only ever rises.
                if (double.IsNaN(_maxPlaneAltitudeSinceReadyFt) || data.PlaneAltitude > _maxPlaneAltitudeSinceReadyFt)
                    _maxPlaneAltitudeSinceReadyFt = data.PlaneAltitude;
            }
        }

        /// <summary>
        /// Sets Preflight, clears all cycle flags, and raises PhaseChanged even if the phase was
        /// already Preflight.
        /// </summary>
        public void ResetToPreflight()
        {
            CurrentPhase = FlightPhaseType.Preflight;
            ResetFlightFlags();
            PhaseChanged?.Invoke(CurrentPhase);
        }

        /// <summary>
        /// Clears only the wait flags, not the played flags. If this is called outside the timeout
        /// path, a later qualifying sample can reopen the same prompt.
        /// </summary>
        public void CancelPendingButtonWait()
        {
            if (_vipDescentServPromptActive)
            {
                _vipDescentServPromptActive = false;
                _vipDescentServPromptAt = DateTime.MinValue;
            }

            if (_vipPasoutPromptActive)
            {
                _vipPasoutPromptActive = false;
                _vipPasoutPromptAt = DateTime.MinValue;
            }

            try
            {
                // Only the first FloatingPanel found gets the call, marshalled to its UI thread.
                // Any exception is swallowed, so with no panel nothing happens except the log
                // line.
                foreach (Form f in Application.OpenForms)
                {
                    FloatingPanel panel = f as FloatingPanel;

                    if (panel != null)
                    {
                        panel.BeginInvoke(new Action(() =>
                        {
                            panel.CancelPendingServAction();
                        }));

                        break;
                    }
                }
            }
            catch
            {
            }

            Log("Ожидание кнопки отменено");
        }

        /// <summary>
        /// Marking the announcement as played stops HandleVipDescentServPrompt from reopening the
        /// prompt for the rest of the cycle.
        /// </summary>
        public void OnVipDescentServConfirmed()
        {
            _vipDescentAnnouncePlayed = true;
            _vipDescentServPromptActive = false;
            _vipDescentServPromptAt = DateTime.MinValue;
            Log("VIP VIPdecline.ogg подтвержден кнопкой SERV");
        }

        /// <summary>
        /// Setting _finalSequencePlayed stops both the pasout prompt and the stopped-aircraft check
        /// from matching again. The VIP commander event cycle is also stopped.
        /// </summary>
        public void OnVipPasoutStarted()
        {
            _vipPasoutPlayed = true;
            _vipPasoutPromptActive = false;
            _vipPasoutPromptAt = DateTime.MinValue;
            _finalSequencePlayed = true;
            _vipEventManager.Stop();
            Log("VIP VIPPasout.ogg запущен через SERV");
        }

        /// <summary>
        /// Checks run in order. Ground cases go first and cover every ground speed; after a flight,
        /// Landing takes the speeds from 2 to 60 kt. Approach comes before Climb/Descent/Cruise,
        /// so a descent at 1000 ft AGL or below reports Approach without any confirm delay.
        /// </summary>
        private FlightPhaseType DetectPhase(AircraftData data)
        {
            // Preflight: на земле и почти не едет
            if (data.OnGround && data.GroundSpeed < 2)
                return FlightPhaseType.Preflight;

            // Landing: на земле, медленнее 60 kt после полёта
            if (data.OnGround && data.GroundSpeed < 60 && _airborneDetected)
                return FlightPhaseType.Landing;

            // Taxi: на земле, быстрее 2 но медленнее 40 kt
            if (data.OnGround && data.GroundSpeed >= 2 && data.GroundSpeed < 40)
                return FlightPhaseType.Taxi;

            // Takeoff: на земле, быстрее порога разгона
            if (data.OnGround && data.GroundSpeed >= 40)
            {
                // После посадки в свободном полёте держим Landing до замедления до рулёжной скорости,
                // чтобы разгон не проигрывался заново на пробеге.
                if (_takeoffCallsSuppressedUntilTaxiSpeed)
                    return FlightPhaseType.Landing;

                // This is reached only when free-flight suppression is off, that is, a real
                // takeoff roll at 40 kt or more.
                return FlightPhaseType.Takeoff;
            }

            // Approach: в воздухе, последние 1000 футов, снижается
            if (!data.OnGround && data.VerticalSpeed <= -150.0 && data.AltitudeAboveGround <= 1000.0 && data.AltitudeAboveGround > 10.0)
                return FlightPhaseType.Approach;

            // Climb/Descent/Cruise подтверждаются только после устойчивой вертикальной скорости.
            if (!data.OnGround && data.AltitudeAboveGround > 1000.0)
            {
                // Evaluated in order, and a confirmed candidate returns before the later ones run.
                // For example, a steady +700 fpm starts the climb clock on one sample, and the
                // first sample at least 6 s later returns Climb.
                if (ConfirmPhaseCandidate(data.VerticalSpeed >= PhaseClimbVsEnterFpm, ref _climbPhaseCandidateStart))
                    return FlightPhaseType.Climb;

                if (ConfirmPhaseCandidate(data.VerticalSpeed <= PhaseDescentVsEnterFpm, ref _descentPhaseCandidateStart))
                    return FlightPhaseType.Descent;

                if (ConfirmPhaseCandidate(Math.Abs(data.VerticalSpeed) <= PhaseCruiseVsEnterFpm, ref _cruisePhaseCandidateStart))
                    return FlightPhaseType.Cruise;
            }

            // Reached, for example, when airborne below 1000 ft AGL without a -150 fpm descent, at
            // 10 ft AGL or less, or while a candidate is still unconfirmed.
            return CurrentPhase; // Не меняем фазу
        }

        /// <summary>
        /// The first true sample only starts the clock and returns false, so confirmation always
        /// takes at least two samples. A false sample clears the clock.
        /// </summary>
        private bool ConfirmPhaseCandidate(bool condition, ref DateTime candidateStart)
        {
            if (!condition)
            {
                candidateStart = DateTime.MinValue;
                return false;
            }

            if (candidateStart == DateTime.MinValue)
            {
                candidateStart = DateTime.Now;
                return false;
            }

            return (DateTime.Now - candidateStart).TotalSeconds >= PhaseTransitionConfirmSeconds;
        }

        // ========== ЛОГИКА ПОЛЁТА ==========

        // Взлёт и набор: разгон, после отрыва raising.wav, затем уборка закрылков на наборе.
        private void HandleTakeoffAndClimbCalls(AircraftData data)
        {
            // Without a DialogueManager, even the V-speed callouts are skipped.
            if (Program.DialogueManager == null)
                return;

            // This runs before the suppression check. During a suppressed rollout DetectPhase
            // reports Landing, which HandleVSpeedCallouts itself refuses.
            HandleVSpeedCallouts(data);

            if (_takeoffCallsSuppressedUntilTaxiSpeed)
                return;

            // Plays once, in Takeoff phase above 45 kt. The raising cue later requires it.
            if (!_takeoffCallPlayed && CurrentPhase == FlightPhaseType.Takeoff && data.GroundSpeed > 45)
            {
                _takeoffCallPlayed = true;
                Program.DialogueManager.PlayAcceleration();
                Log("Диалог: Разгон");
            }

            // The latch is set even when the cue is skipped, so it never retries. For example, if
            // VR sounds at t and the aircraft passes 10 ft at t+3 s, the cue is skipped. At t+6 s
            // it would play.
            if (_takeoffCallPlayed && _airborneDetected && !_raisingCallPlayed && !data.OnGround && data.AltitudeAboveGround > 10)
            {
                _raisingCallPlayed = true;

                if (!_vrCallPlayed || (DateTime.Now - _lastVrCallAt).TotalSeconds > RaisingAfterVrSuppressSeconds)
                {
                    Program.DialogueManager.PlayRaising();
                    Log("Диалог: Подъём");
                }
                else
                {
                    Log("raising.wav пропущен: недавно прозвучал V2.mp3");
                }
            }

            if (_airborneDetected && !_flapsCallPlayed && !data.OnGround && data.AltitudeAboveGround > 500)
            {
                _flapsCallPlayed = true;

                // In free flight the flaps cue is consumed without sound.
                if (!ServiceTypeHelper.IsFreeFlightCurrent())
                {
                    Program.DialogueManager.PlayRetractFlaps();
                    Log("Диалог: Убрать закрылки");
                }
            }

            // Climb-side altitude cues use AGL in metres. The thresholds are about 3281, 9843 and
            // 16404 ft, and each plays on the first sample at or above its level.
            double altM = data.AltitudeAboveGround * 0.3048;

            if (_airborneDetected && !data.OnGround && !_alt1000Played && altM >= 1000)
            {
                _alt1000Played = true;
                Program.DialogueManager.PlayAltitude1000();
                Log("Диалог: 1000 метров");
            }

            if (_airborneDetected && !data.OnGround && !_alt3000Played && altM >= 3000)
            {
                _alt3000Played = true;
                Program.DialogueManager.PlayAltitude3000();
                Log("Диалог: 3000 метров");
            }

            if (_airborneDetected && !data.OnGround && !_alt5000Played && altM >= 5000)
            {
                _alt5000Played = true;
                Program.DialogueManager.PlayAltitude5000();
                Log("Диалог: 5000 метров");
            }
        }

        // ===== ЭШЕЛОН =====
        private void HandleCruiseStable(AircraftData data)
        {
            if (Program.DialogueManager == null)
                return;

            if (_cruiseStablePlayed)
                return;

            // All five conditions must hold on the same sample. Readiness keeps a low flight from
            // qualifying.
            bool isCruiseCandidate =
                !data.OnGround &&
                _hasClimbedEnoughForFlightEvents &&
                data.AltitudeAboveGround >= CruiseMinAltitudeFt &&
                data.GroundSpeed > CruiseMinGroundSpeedKt &&
                Math.Abs(data.VerticalSpeed) <= CruiseVsToleranceFpm;

            // Any failing sample drops both the clock and the reference, so the 25 s window
            // restarts from scratch.
            if (!isCruiseCandidate)
            {
                _cruiseStableStart = DateTime.MinValue;
                _cruiseReferenceAltitudeFt = 0.0;
                return;
            }

            // The first qualifying sample only fixes the reference and starts the clock.
            if (_cruiseStableStart == DateTime.MinValue)
            {
                _cruiseStableStart = DateTime.Now;
                _cruiseReferenceAltitudeFt = data.PlaneAltitude;
                Log("Начат отсчёт стабильной высоты: " + Math.Round(_cruiseReferenceAltitudeFt).ToString() + " ft");
                return;
            }

            // Drift resets the window without leaving candidacy. For example, with a 35000 ft
            // reference and a slow climb to 35600 ft at 300 fpm, the window restarts with 35600 as
            // the new reference.
            if (Math.Abs(data.PlaneAltitude - _cruiseReferenceAltitudeFt) > CruiseAltitudeToleranceFt)
            {
                _cruiseStableStart = DateTime.Now;
                _cruiseReferenceAltitudeFt = data.PlaneAltitude;
                Log("Стабильная высота смещена, новый эталон: " + Math.Round(_cruiseReferenceAltitudeFt).ToString() + " ft");
                return;
            }

            // One-shot. Echelon playback starts on its own thread, and the blink timer starts
            // right after, so the 2 s delay runs concurrently with the playback.
            if ((DateTime.Now - _cruiseStableStart).TotalSeconds >= CruiseStableSeconds)
            {
                _cruiseStablePlayed = true;
                Log("Диалог: Заняли стабильную высоту (echelon.ogg)");
                StartCruiseStableSoundAndCoffeeEnable();

                // ПОСЛЕ начала воспроизведения echelon.ogg таймер мигания кнопки SERV.
                StartServBlinkingAfterDelay();
            }
        }

        // Воспроизводит echelon.ogg через DialogueManager (блокирующая),
        // затем включает кнопку кофе.
        private void StartCruiseStableSoundAndCoffeeEnable()
        {
            // Set before the thread starts. HandleDescentCalls clears it at descent start, so a
            // descent that begins during playback keeps the coffee button off.
            _coffeeThoughtsPendingAfterCruiseSound = true;

            new Thread(() =>
            {
                try
                {
                    // The shared AudioService lock is held for the whole blocking playback, so
                    // other code that takes the same lock waits until echelon.ogg ends.
                    lock (AudioService.SyncRoot)
                    {
                        Program.DialogueManager.PlayBlockingExternal("echelon.ogg", 180);
                    }

                    // Both checks are made only after playback ends, so they see any descent that
                    // happened during it.
                    if (_coffeeThoughtsPendingAfterCruiseSound && !_descentArmed)
                    {
                        // Кнопка включается сразу после завершения echelon.ogg, мигание НЕ запускаем.
                        SetCoffeeThoughtsEnabled(true, ServiceTypeHelper.IsFreeFlightCurrent());
                        Log("Кнопка кофе активирована после окончания echelon.ogg");
                    }
                }
                catch (Exception ex)
                {
                    Log("Ошибка cruise stable sound sequence: " + ex.Message);
                }
            })
            { IsBackground = true }.Start();
        }

        // Таймер мигания запускается через 2 секунды после начала echelon.ogg.
        private void StartServBlinkingAfterDelay()
        {
            // Мигание кнопки SERV относится только к VIP-сервису.
            if (!ServiceTypeHelper.IsVipCurrent())
                return;

            // Отменяем предыдущий таймер если он есть
            if (_servBlinkStartTimer != null)
            {
                // Disposing an earlier timer that has not fired yet keeps it from starting a
                // second blink.
                try
                {
                    _servBlinkStartTimer.Dispose();
                }
                catch
                {
                }
            }

            // One-shot after 2000 ms on a thread-pool thread. The callback posts to the first
            // FloatingPanel, then disposes its own timer and clears the field.
            _servBlinkStartTimer = new Timer(_ =>
            {
                try
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        FloatingPanel panel = f as FloatingPanel;

                        if (panel != null)
                        {
                            panel.BeginInvoke(new Action(() =>
                            {
                                panel.StartServBlinking();
                                Log("Запущено мигание кнопки SERV");
                            }));
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Ошибка запуска мигания SERV: " + ex.Message);
                }
                finally
                {
                    if (_servBlinkStartTimer != null)
                    {
                        try
                        {
                            _servBlinkStartTimer.Dispose();
                        }
                        catch
                        {
                        }

                        _servBlinkStartTimer = null;
                    }
                }
            }, null, 2000, Timeout.Infinite);
        }

        // Хелпер: включить или выключить кнопку кофе в UI-потоке
        private void SetCoffeeThoughtsEnabled(bool enabled, bool silent = false)
        {
            // Posts to the first FloatingPanel only and returns before the panel changes. The
            // silent flag is inverted into EnableCoffeeThoughts, and any exception is swallowed.
            try
            {
                foreach (Form f in Application.OpenForms)
                {
                    FloatingPanel panel = f as FloatingPanel;

                    if (panel != null)
                    {
                        panel.BeginInvoke(new Action(() =>
                        {
                            if (enabled)
                                panel.EnableCoffeeThoughts(!silent);
                            else
                                panel.DisableCoffeeThoughts();
                        }));
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        // Включает или выключает цикл VIP-событий командира на панели.
        private void SetVipCommanderEventEnabled(bool enabled)
        {
            // Same posting pattern as the coffee helper. True starts the panel's commander event
            // cycle, and false disables it.
            try
            {
                foreach (Form f in Application.OpenForms)
                {
                    FloatingPanel panel = f as FloatingPanel;

                    if (panel != null)
                    {
                        panel.BeginInvoke(new Action(() =>
                        {
                            if (enabled)
                                panel.StartVipCommanderEventCycle();
                            else
                                panel.DisableVipCommanderEvent();
                        }));
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        private void SetVipCommanderEventPlaying(bool playing)
        {
            // Mirrors VipEventManager's playback state onto the first FloatingPanel through
            // BeginInvoke.
            try
            {
                foreach (Form f in Application.OpenForms)
                {
                    FloatingPanel panel = f as FloatingPanel;

                    if (panel != null)
                    {
                        panel.BeginInvoke(new Action(() =>
                        {
                            if (playing)
                                panel.StartVipCommanderEventPlayback();
                            else
                                panel.StopVipCommanderEventPlayback();
                        }));
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// After a VIP event completes, the commander event is switched off on the panel. The
        /// coffee button comes back with sound unless a descent is armed.
        /// </summary>
        private void OnVipEventPlayed()
        {
            SetVipCommanderEventEnabled(false);

            if (!_descentArmed)
            {
                SetCoffeeThoughtsEnabled(true, false);
            }

            Log("VIP event completed, coffee thoughts unlocked");
        }

        private void OnVipEventPlaybackStateChanged(bool playing)
        {
            // Forwards the playing flag from VipEventManager straight to the panel.
            SetVipCommanderEventPlaying(playing);
        }

        // Нажата кнопка SERV — запуск VIPworkingheight.ogg и возврат SERV в нейтраль через 3 секунды.
        // Вызывается из FloatingPanel при успешном нажатии SERV после cruiseStable.
        public void OnServButtonPressed()
        {
            // The latch makes SERV presses after the first one do nothing until a reset clears it.
            if (_workingHeightTriggered)
                return;

            _workingHeightTriggered = true;
            Log("Нажата SERV, воспроизводим VIPworkingheight.ogg");

            Program.DialogueManager.PlayVIPWorkingHeight();

            // One-shot after 3000 ms. It returns SERV to neutral on that fixed delay whether or
            // not playback has finished. The field keeps the timer alive until it fires and
            // disposes itself.
            _servNeutralTimer = new Timer(_ =>
            {
                try
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        FloatingPanel panel = f as FloatingPanel;

                        if (panel != null)
                        {
                            panel.BeginInvoke(new Action(() =>
                            {
                                panel.SetServNeutralWithSwitch();
                                Log("SERV возвращена в нейтральное положение после VIPworkingheight.ogg");
                            }));
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Ошибка возврата SERV в нейтраль: " + ex.Message);
                }
                finally
                {
                    _servNeutralTimer?.Dispose();
                }
            }, null, 3000, Timeout.Infinite);
        }

        // Вызывается после окончания VIPworkingheight.ogg.
        // Запускает диспетчер VIP-событий командира экипажа, только для VIP-сервиса.
        public void OnWorkingHeightAnnouncementCompleted()
        {
            // For any service other than VIP, the event manager is stopped instead of started.
            if (!ServiceTypeHelper.IsVipCurrent())
            {
                _vipEventManager.Stop();
                return;
            }

            _vipEventManager.Start();
            SetVipCommanderEventEnabled(true);
            Log("VIP event manager armed after workingheight");
        }

        public void ResetVipCommanderTimerOnly()
        {
            // Only resets the VIP event manager's timer. The manager keeps running.
            _vipEventManager.ResetTimerOnly();
        }

        // Начало снижения и каскад высот на снижении.
        private void HandleDescentCalls(AircraftData data)
        {
            if (Program.DialogueManager == null)
                return;

            if (!_descentArmed)
                return;

            if (data.OnGround)
                return;

            // Descent start needs VS at or below -350 fpm, readiness, and an altitude at or below
            // 9000 ft AGL.
            bool descendingByVerticalSpeed =
                data.VerticalSpeed <= -350.0 &&
                _hasClimbedEnoughForFlightEvents &&
                data.AltitudeAboveGround <= DeclinePromptMaxAglFt;

            if (!_descentStartConfirmed && descendingByVerticalSpeed)
            {
                _descentStartConfirmed = true;
                _descentConfirmedAt = DateTime.Now;
                _coffeeThoughtsPendingAfterCruiseSound = false;

                // На снижении кнопка кофе выключается.
                SetCoffeeThoughtsEnabled(false, false);
                Log("Начало снижения подтверждено");
                // Returning here means the cascade is checked from the next sample on.
                return;
            }

            // Остальные события — только на снижении и только по AGL.
            if (data.VerticalSpeed > -100.0)
                return;

            // Each step needs the peak AGL above a margin over its level. For example, with a peak
            // of 700 m, the 1000 m cue is skipped (needs more than 1100) while 500 m plays (700 >
            // 600). The steps are independent, so a fast drop can fire several on one sample.
            double altM = data.AltitudeAboveGround * 0.3048;

            if (!_descent1000Played && altM <= 1000 && _maxAglMetersSeen > 1100)
            {
                _descent1000Played = true;
                Program.DialogueManager.PlayAltitude1000();
                Log("Снижение: 1000");
            }

            if (!_descent500Played && altM <= 500 && _maxAglMetersSeen > 600)
            {
                _descent500Played = true;
                Program.DialogueManager.PlayAltitude500();
                Log("Снижение: 500");
            }

            if (!_descent300Played && altM <= 300 && _maxAglMetersSeen > 350)
            {
                _descent300Played = true;
                Program.DialogueManager.PlayAltitude300();
                Log("Снижение: 300");
            }

            if (!_descent100Played && altM <= 100 && _maxAglMetersSeen > 150)
            {
                _descent100Played = true;
                Program.DialogueManager.PlayAltitude100();
                Log("Снижение: 100");
            }

            if (!_descent70Played && altM <= 70 && _maxAglMetersSeen > 90)
            {
                _descent70Played = true;
                Program.DialogueManager.PlayAltitude70();
                Log("Снижение: 70");
            }

            if (!_descent50Played && altM <= 50 && _maxAglMetersSeen > 60)
            {
                _descent50Played = true;
                Program.DialogueManager.PlayAltitude50();
                Log("Снижение: 50");
            }

            if (!_descent25Played && altM <= 25 && _maxAglMetersSeen > 35)
            {
                _descent25Played = true;
                Program.DialogueManager.PlayAltitude25();
                Log("Снижение: 25");
            }

            if (!_descent10Played && altM <= 10 && _maxAglMetersSeen > 15)
            {
                _descent10Played = true;
                Program.DialogueManager.PlayAltitude10();
                Log("Снижение: 10");
            }
        }

        // Ожидание нажатия SERV для VIPdecline.ogg на снижении.
        private void HandleVipDescentServPrompt(AircraftData data)
        {
            // The window opens once, 12 s after descent start, with VS at or below -250 fpm inside
            // the AGL band. It then lasts 120 s, until SERV is pressed or the timeout closes it.
            if (Program.DialogueManager == null)
                return;

            if (!ServiceTypeHelper.IsVipCurrent())
                return;

            // После нажатия SERV или истечения ожидания повторного окна нет.
            if (_vipDescentAnnouncePlayed)
                return;

            if (!_descentStartConfirmed)
                return;

            // Ждём подтверждения начала снижения.
            if (_descentConfirmedAt == DateTime.MinValue)
                return;

            if (!_vipDescentServPromptActive)
            {
                // Пауза 12 секунд после начала снижения.
                if ((DateTime.Now - _descentConfirmedAt).TotalSeconds < 12)
                    return;

                // Только на снижении в диапазоне высот 2500–9000 ft AGL.
                if (data.OnGround)
                    return;

                // This is checked only while opening the window. An already open window keeps
                // counting whatever the vertical speed.
                if (data.VerticalSpeed > -250.0)
                    return;

                if (data.AltitudeAboveGround < DeclinePromptMinAglFt || data.AltitudeAboveGround > DeclinePromptMaxAglFt)
                    return;

                // The flags are set before the panel post, so the 120 s window runs even if no
                // panel is found.
                _vipDescentServPromptActive = true;
                _vipDescentServPromptAt = DateTime.Now;

                try
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        FloatingPanel panel = f as FloatingPanel;

                        if (panel != null)
                        {
                            panel.BeginInvoke(new Action(() =>
                            {
                                panel.StartServBlinkingForVipDescent();
                            }));
                            Log("Запущено ожидание SERV для VIPdecline.ogg");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Ошибка запуска ожидания SERV для VIPdecline.ogg: " + ex.Message);
                }

                return;
            }

            // Если SERV не нажата 120 секунд, ожидание отменяется.
            if ((DateTime.Now - _vipDescentServPromptAt).TotalSeconds >= 120)
            {
                // The announcement is marked played first, so the prompt never reopens.
                // CancelPendingButtonWait then finds no active wait and only tells the panel to
                // cancel.
                _vipDescentAnnouncePlayed = true;
                _vipDescentServPromptActive = false;
                _vipDescentServPromptAt = DateTime.MinValue;
                CancelPendingButtonWait();
                Log("SERV для VIPdecline.ogg проигнорирована 120 секунд, ситуация сброшена");
            }
        }

        // Ожидание нажатия SERV для VIPPasout.ogg после остановки на земле.
        private void HandleVipPasoutServPrompt(AircraftData data)
        {
            if (Program.DialogueManager == null)
                return;

            if (!ServiceTypeHelper.IsVipCurrent())
                return;

            // Only OnVipPasoutStarted sets this, so this prompt has no timeout that ends it for
            // good.
            if (_vipPasoutPlayed)
                return;

            // Кнопка SERV должна мигать только после того, как ВС приземлился и остановился.
            if (!(data.OnGround && _airborneDetected && data.GroundSpeed < 2.0 && !_finalSequencePlayed))
                return;

            // The first sample that is landed, stopped below 2 kt and not finalised opens the
            // window and starts the pasout blink.
            if (!_vipPasoutPromptActive)
            {
                _vipPasoutPromptActive = true;
                _vipPasoutPromptAt = DateTime.Now;

                try
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        FloatingPanel panel = f as FloatingPanel;

                        if (panel != null)
                        {
                            panel.BeginInvoke(new Action(() =>
                            {
                                panel.StartServBlinkingForPasout();
                            }));
                            Log("Запущено ожидание SERV для VIPPasout.ogg");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Ошибка запуска ожидания SERV для VIPPasout.ogg: " + ex.Message);
                }

                return;
            }

            // Окно ответа 120 секунд, по истечении управление передаётся FloatingPanel.
            if ((DateTime.Now - _vipPasoutPromptAt).TotalSeconds >= 120)
            {
                // Because _vipPasoutPlayed stays false, the next qualifying sample reopens the
                // prompt and starts a new 120 s window.
                _vipPasoutPromptActive = false;
                _vipPasoutPromptAt = DateTime.MinValue;

                try
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        FloatingPanel panel = f as FloatingPanel;

                        if (panel != null)
                        {
                            panel.BeginInvoke(new Action(() =>
                            {
                                panel.StartServBlinkingForPasout();
                            }));
                            break;
                        }
                    }
                }
                catch
                {
                }

                Log("SERV для VIPPasout.ogg не нажата 120 секунд, автостарт передан FloatingPanel");
            }
        }

        // FL100: 8900 ft на наборе, 11000 ft на снижении
        private void HandleFl100Calls(AircraftData data)
        {
            if (Program.DialogueManager == null)
                return;

            // A departure at or above 8500 ft MSL skips both FL100 cues.
            if (_highElevationDeparture)
                return;

            if (!_hasClimbedEnoughForFlightEvents)
                return;

            double planeAltitudeFt = data.PlaneAltitude;
            // A crossing must happen between two consecutive samples. For example, 8850 ft
            // followed by 8920 ft at +1500 fpm plays go FL100. Starting the cycle already above
            // 8900 ft never counts.
            bool crossedFromLow = !double.IsNaN(_previousPlaneAltitudeFt) && _previousPlaneAltitudeFt < 8900.0 && planeAltitudeFt >= 8900.0;

            if (!_goFl100Played && crossedFromLow && data.VerticalSpeed > 500.0)
            {
                _goFl100Played = true;
                Program.DialogueManager.PlayGoFl100();
                Log("Диалог: go FL100, пересечение 8900 ft на наборе. Alt " + _previousPlaneAltitudeFt.ToString("0") + "->" + planeAltitudeFt.ToString("0") + " ft, VS=" + data.VerticalSpeed.ToString("0"));
            }

            // Down FL100 needs go FL100 to have played first, an armed descent, VS below -250 fpm,
            // 11000 ft MSL or lower, and more than 2500 ft AGL. It also switches the coffee button
            // off.
            if (!_downFl100Played && _goFl100Played && _descentArmed && data.VerticalSpeed < -250.0 && planeAltitudeFt <= 11000.0 && data.AltitudeAboveGround > DeclinePromptMinAglFt)
            {
                _downFl100Played = true;
                Program.DialogueManager.PlayDownFl100();
                SetCoffeeThoughtsEnabled(false, false);
                Log("Диалог: down FL100");
            }
        }

        private void HandleSpeedUpWarning(AircraftData data)
        {
            if (Program.DialogueManager == null)
                return;

            // Свободный полёт без обслуживания: speedup.ogg не используется.
            if (ServiceTypeHelper.IsFreeFlightCurrent())
                return;

            // The baseline is sampled at most once per 6 s, and the rate uses the real elapsed
            // time rather than the nominal interval.
            DateTime now = DateTime.Now;

            if (_lastSpeedCheckTime == DateTime.MinValue)
            {
                _lastSpeedCheckTime = now;
                _lastSpeedCheckSpeed = GetSpeedForSpeedUpCheck(data);
                return;
            }

            double elapsedSeconds = (now - _lastSpeedCheckTime).TotalSeconds;

            if (elapsedSeconds < SpeedUpDropCheckIntervalSeconds)
                return;

            double previousSpeed = _lastSpeedCheckSpeed;
            double currentSpeed = GetSpeedForSpeedUpCheck(data);

            // The baseline is updated before the ground and AGL checks, so the first check after
            // takeoff compares against a recent sample.
            _lastSpeedCheckTime = now;
            _lastSpeedCheckSpeed = currentSpeed;

            if (previousSpeed < 0.0)
                return;

            if (data.OnGround || data.AltitudeAboveGround < SpeedUpMinAglFt)
                return;

            // For example, 170 kt falling to 150 kt over 6 s gives a drop of 20 kt at 3.3 kt/s. At
            // +900 fpm that warns, because 150 ≤ 180, 20 ≥ 18 and 3.3 ≥ 3.
            double speedDropKtPerSec = (previousSpeed - currentSpeed) / elapsedSeconds;
            double totalDropKt = previousSpeed - currentSpeed;
            // A reading of exactly 0 is excluded, so a zero speed reading alone cannot trigger the
            // low-speed warning.
            bool isSlowBelow100 = currentSpeed > 0.0 && currentSpeed <= SpeedUpLowSpeedKt;

            bool isLosingSpeedInClimb =
                data.VerticalSpeed > SpeedUpMinPositiveVsFpm &&
                currentSpeed <= 180.0 &&
                totalDropKt >= SpeedUpMinTotalDropKt &&
                speedDropKtPerSec >= SpeedUpDropKtPerSec;

            // A MinValue timestamp means no warning yet, so the first warning is never held back.
            bool cooldownPassed = _lastSpeedUpWarningAt == DateTime.MinValue || (now - _lastSpeedUpWarningAt).TotalSeconds >= SpeedUpCooldownSeconds;

            if (cooldownPassed && (isSlowBelow100 || isLosingSpeedInClimb))
            {
                _lastSpeedUpWarningAt = now;
                Program.DialogueManager.PlaySpeedUpWarning();
                Log("Диалог: speedup.wav, GS " + previousSpeed.ToString("0.0") + "->" + currentSpeed.ToString("0.0") + " kt, drop=" + totalDropKt.ToString("0.0") + ", rate=" + speedDropKtPerSec.ToString("0.0") + " kt/s, VS=" + data.VerticalSpeed.ToString("0") + ", AGL=" + data.AltitudeAboveGround.ToString("0"));
            }
        }

        private double GetSpeedForSpeedUpCheck(AircraftData data)
        {
            // Indicated airspeed is used when it is above 5 kt, otherwise ground speed.
            // HandleVSpeedCallouts picks its speed by the same rule.
            if (data.IndicatedAirspeed > 5.0)
                return data.IndicatedAirspeed;

            return data.GroundSpeed;
        }

        // Событие «Касание»: первый реальный touchdown в рейсе
        // Событие «Приземление»: касание сначала, потом проверка остановки ЛА
        private void HandleLandingCall(AircraftData data)
        {
            if (Program.DialogueManager == null)
                return;

            // Both the touchdown cue and the landing evaluation require this peak, so short hops
            // that never reached it get neither.
            bool flightHadHighAltitude = _maxAglMetersSeen >= 609.6; // 2000 ft

            // Fires on the first ground sample above 20 kt after a flight, the same sample that
            // starts the evaluation below.
            if (!_landingTouchdownPlayed && flightHadHighAltitude && data.OnGround && _airborneDetected && data.GroundSpeed > 20)
            {
                _landingTouchdownPlayed = true;
                Program.DialogueManager.PlayTouchdown();
                Log("Диалог: Касание");
            }

            // После касания — оценка посадки по вертикальной скорости и крену.
            if (!_landingEvaluationPlayed && flightHadHighAltitude && data.OnGround && _airborneDetected && data.GroundSpeed > 20)
            {
                // Scores the last airborne VS and bank captured by Update.
                PlayLandingEvaluationForTouchdown();
            }

            // Условие Pasout: ЛА остановлен после посадки.
            if (data.OnGround && _airborneDetected && data.GroundSpeed < 2 && !_finalSequencePlayed)
            {
                Log("Условия Pasout достигнуты: самолёт остановлен");
            }
        }

        // Штраф за крен при касании, добавляется к вертикальной скорости (fpm).
        private double GetBankPenalty(double bankDeg)
        {
            // A continuous piecewise-linear penalty: 0 up to 3°, then 20 per degree to 40 at 5°,
            // 35 per degree to 110 at 7°, and 60 per degree beyond. For example, 6° gives 75 and
            // 8° gives 170.
            if (bankDeg <= 3.0)
                return 0.0;

            if (bankDeg <= 5.0)
                return (bankDeg - 3.0) * 20.0;

            if (bankDeg <= 7.0)
                return 40.0 + ((bankDeg - 5.0) * 35.0);

            return 110.0 + ((bankDeg - 7.0) * 60.0);
        }

        private void PlayLandingEvaluationForTouchdown()
        {
            // The latch is set on the update thread before the thread starts, so later samples
            // cannot start a second evaluation.
            if (_landingEvaluationPlayed)
                return;

            _landingEvaluationPlayed = true;

            double rawFpm = Math.Abs(_lastAirborneVs);
            double bankDeg = Math.Abs(_lastAirborneBank);
            double bankPenalty = GetBankPenalty(bankDeg);
            // For example, -220 fpm with 4° of bank gives a penalty of 20 and an effective 240
            // fpm, which selects boarding3.ogg on the free-flight path.
            double effectiveFpm = rawFpm + bankPenalty;

            LogLandingScore(rawFpm, bankDeg, effectiveFpm);

            new Thread(() =>
            {
                try
                {
                    // The cue is spoken 4 s after touchdown. The free-flight check reads the
                    // current service and the 10 m cascade flag at that later moment.
                    Thread.Sleep(4000);

                    // В свободном полёте после полного каскада снижения — своя оценка
                    // и подготовка к следующему взлёту.
                    if (ServiceTypeHelper.IsFreeFlightCurrent() && _descent10Played)
                    {
                        PlayFreeFlightLandingEvaluationAndContinue(effectiveFpm);
                    }
                    else
                    {
                        Program.DialogueManager.PlayLandingEvaluationByRate(effectiveFpm);
                    }
                }
                catch
                {
                }
            })
            { IsBackground = true }.Start();
        }


        // Свободный полёт: проигрывает оценку посадки и сбрасывает флаги для следующего взлёта.
        private void PlayFreeFlightLandingEvaluationAndContinue(double effectiveFpm)
        {
            // Runs on its own thread so the blocking playback does not hold anything. The leg
            // reset runs only after playback ends, and under _updateLock so it cannot interleave
            // with Update.
            new Thread(() =>
            {
                try
                {
                    string fileName = GetLandingEvaluationFileName(effectiveFpm);
                    Program.DialogueManager.PlayBlockingExternal(fileName, 400);
                    lock (_updateLock)
                        ResetFreeFlightLegForNextTakeoff();
                    Log("Свободный полёт: оценка посадки завершена, V1/VR/V3 снова доступны");
                }
                catch (Exception ex)
                {
                    Log("Ошибка продолжения свободного полёта: " + ex.Message);
                }
            })
            { IsBackground = true }.Start();
        }

        private void HandleFreeFlightShutdownAfterLanding(AircraftData data)
        {
            // Only the free-flight leg reset arms this, so a normal cycle never closes here.
            if (!ServiceTypeHelper.IsFreeFlightCurrent())
                return;

            if (!_freeFlightCloseAfterShutdownArmed)
                return;

            if (!data.OnGround)
                return;

            if (data.GroundSpeed >= 2.0)
                return;

            // Ждём выключения двигателя.
            if (data.EngineRunning)
                return;

            // The flag is cleared and the cycle marked final before the scenario is reset, so this
            // runs once.
            _freeFlightCloseAfterShutdownArmed = false;
            _finalSequencePlayed = true;
            Log("Свободный полёт: ЛА остановлен и двигатель выключен, цикл закрывается");
            Program.ResetScenarioAndClosePanel(false);
        }

        /// <summary>
        /// Differs from ResetFlightFlags in several ways. It leaves the VIP prompt state and the
        /// speed profile in place, suppresses takeoff callouts until taxi speed, and re-arms the
        /// shutdown close. Clearing the departure altitude makes the next ground sample capture the
        /// landing airport.
        /// </summary>
        private void ResetFreeFlightLegForNextTakeoff()
        {
            _taxiWelcomePlayed = false;
            _airborneDetected = false;
            _takeoffCallPlayed = false;
            _raisingCallPlayed = false;

            // Callouts разгона подавлены, пока ЛА не замедлится до рулёжной скорости.
            _takeoffCallsSuppressedUntilTaxiSpeed = true;

            _v1CallPlayed = false;
            _vrCallPlayed = false;
            _v2CallPlayed = false;
            _lastVrCallAt = DateTime.MinValue;
            _flapsCallPlayed = false;
            _alt1000Played = false;
            _alt3000Played = false;
            _alt5000Played = false;
            _descentArmed = false;
            _maxAglMetersSeen = 0.0;
            _departureAltitudeMslFt = double.NaN;
            _maxHeightAboveDepartureFt = 0.0;
            _hasClimbedEnoughForFlightEvents = false;
            _highElevationDeparture = false;
            _descent1000Played = false;
            _descent500Played = false;
            _descent300Played = false;
            _descent100Played = false;
            _descent70Played = false;
            _descent50Played = false;
            _descent25Played = false;
            _descent10Played = false;
            _goFl100Played = false;
            _downFl100Played = false;
            _previousPlaneAltitudeFt = double.NaN;
            _maxPlaneAltitudeSinceReadyFt = double.NaN;
            _landingTouchdownPlayed = false;
            _landingEvaluationPlayed = false;
            _finalSequencePlayed = false;
            _freeFlightCloseAfterShutdownArmed = false;
            _cruiseStablePlayed = false;
            _cruiseStableStart = DateTime.MinValue;
            _cruiseReferenceAltitudeFt = 0.0;
            _descentStartConfirmed = false;
            _workingHeightTriggered = false;
            _coffeeThoughtsPendingAfterCruiseSound = false;
            SetCoffeeThoughtsEnabled(false, false);
            _vipEventManager.Stop();

            _climbPhaseCandidateStart = DateTime.MinValue;
            _descentPhaseCandidateStart = DateTime.MinValue;
            _cruisePhaseCandidateStart = DateTime.MinValue;
            _descentArmCandidateStart = DateTime.MinValue;
            _lastAirborneVs = 0.0;
            _lastAirborneBank = 0.0;
            _lastSpeedCheckSpeed = -1.0;
            _lastSpeedCheckTime = DateTime.MinValue;
            _lastSpeedUpWarningAt = DateTime.MinValue;

            // Re-armed at the end, after the clear earlier in this method, so the next stop with
            // the engine off closes the cycle.
            _freeFlightCloseAfterShutdownArmed = true;

            // A profile is resolved from the latest sim data only when none is active. An existing
            // profile is kept.
            if (AircraftSpeedProfileManager.ActiveProfile == null)
            {
                AircraftSpeedProfileManager.ResolveForCurrentAircraft(RealSimConnect.LastData);
            }
        }

        /// <summary>
        /// Maps effective fpm to a file. Below 80 gives the first file, the bands end at 150, 250,
        /// 350 and 450, and anything above 450 gives the last. For example, 240 maps to
        /// boarding3.ogg.
        /// </summary>
        private string GetLandingEvaluationFileName(double effectiveFpm)
        {
            if (effectiveFpm < 80.0)
                return "boarding1.ogg";

            if (effectiveFpm <= 150.0)
                return "boarding2.ogg";

            if (effectiveFpm <= 250.0)
                return "boarding3.ogg";

            if (effectiveFpm <= 350.0)
                return "Boarding4.ogg";

            if (effectiveFpm <= 450.0)
                return "Boarding5.ogg";

            return "Boarding6.ogg";
        }

        private void LogLandingScore(double vs, double bank, double effective)
        {
            try
            {
                // Formatting failures are swallowed, so logging can never break the evaluation
                // path.
                Log("Оценка посадки: VS=" + vs.ToString("0") + " fpm, bank=" + bank.ToString("0.0") + " deg, effective=" + effective.ToString("0") + " fpm");
            }
            catch
            {
            }
        }

        // Сброс флагов полёта
        private void ResetFlightFlags()
        {
            // Full cycle reset. Update calls it while in Preflight with boarding not started, and
            // ResetToPreflight calls it too. Unlike the leg reset, it also clears the VIP prompt
            // state and the speed profile.
            _taxiWelcomePlayed = false;
            _airborneDetected = false;
            _takeoffCallPlayed = false;
            _raisingCallPlayed = false;
            _takeoffCallsSuppressedUntilTaxiSpeed = false;
            _v1CallPlayed = false;
            _vrCallPlayed = false;
            _v2CallPlayed = false;
            _lastVrCallAt = DateTime.MinValue;
            _flapsCallPlayed = false;
            _alt1000Played = false;
            _alt3000Played = false;
            _alt5000Played = false;
            _descentArmed = false;
            _maxAglMetersSeen = 0.0;
            _departureAltitudeMslFt = double.NaN;
            _maxHeightAboveDepartureFt = 0.0;
            _hasClimbedEnoughForFlightEvents = false;
            _highElevationDeparture = false;
            _descent1000Played = false;
            _descent500Played = false;
            _descent300Played = false;
            _descent100Played = false;
            _descent70Played = false;
            _descent50Played = false;
            _descent25Played = false;
            _descent10Played = false;
            _goFl100Played = false;
            _downFl100Played = false;
            _previousPlaneAltitudeFt = double.NaN;
            _maxPlaneAltitudeSinceReadyFt = double.NaN;
            _landingTouchdownPlayed = false;
            _landingEvaluationPlayed = false;
            _finalSequencePlayed = false;
            _cruiseStablePlayed = false;
            _cruiseStableStart = DateTime.MinValue;
            _cruiseReferenceAltitudeFt = 0.0;
            _descentStartConfirmed = false;
            _vipDescentAnnouncePlayed = false;
            _vipDescentServPromptActive = false;
            _descentConfirmedAt = DateTime.MinValue;
            _vipDescentServPromptAt = DateTime.MinValue;
            _vipPasoutPromptActive = false;
            _vipPasoutPlayed = false;
            _vipPasoutPromptAt = DateTime.MinValue;
            _workingHeightTriggered = false;
            _coffeeThoughtsPendingAfterCruiseSound = false;
            SetCoffeeThoughtsEnabled(false, false);
            _vipEventManager.Stop();

            AircraftSpeedProfileManager.Clear();

            _climbPhaseCandidateStart = DateTime.MinValue;
            _descentPhaseCandidateStart = DateTime.MinValue;
            _cruisePhaseCandidateStart = DateTime.MinValue;
            _descentArmCandidateStart = DateTime.MinValue;
            _lastAirborneVs = 0.0;
            _lastAirborneBank = 0.0;
            _lastSpeedCheckSpeed = -1.0;
            _lastSpeedCheckTime = DateTime.MinValue;
            _lastSpeedUpWarningAt = DateTime.MinValue;
        }

        // Callouts V1/VR/V2 по профилю скоростей текущего самолёта.
        private void HandleVSpeedCallouts(AircraftData data)
        {
            // The callouts are blocked once a descent is armed or a landing has been registered,
            // so a rollout never replays them.
            if (CurrentPhase == FlightPhaseType.Descent || CurrentPhase == FlightPhaseType.Landing || _descentArmed || _landingTouchdownPlayed || _landingEvaluationPlayed)
                return;

            AircraftSpeedProfile profile = AircraftSpeedProfileManager.ActiveProfile;

            if (profile == null || !profile.CalloutsEnabled)
                return;

            // Indicated airspeed above 5 kt is used, otherwise ground speed.
            double speed = data.IndicatedAirspeed > 5.0 ? data.IndicatedAirspeed : data.GroundSpeed;

            // V1 and VR both need the aircraft on the ground, and each returns after playing, so
            // at most one callout sounds per sample. A jump past both speeds gives V1 now and VR
            // on the next sample.
            if (!_v1CallPlayed && profile.V1CalloutSpeed.HasValue && data.OnGround && speed >= profile.V1CalloutSpeed.Value)
            {
                _v1CallPlayed = true;
                Program.DialogueManager.PlayV1Callout();
                Log("V1 callout: " + speed.ToString("0") + " kt");
                return;
            }

            if (!_vrCallPlayed && profile.VRCalloutSpeed.HasValue && data.OnGround && speed >= profile.VRCalloutSpeed.Value)
            {
                _vrCallPlayed = true;
                _lastVrCallAt = DateTime.Now;
                Program.DialogueManager.PlayVRCallout();
                Log("VR callout: " + speed.ToString("0") + " kt");
                return;
            }

            // Если V2 не задана, используется скорость безопасного набора.
            int? v2Speed = profile.V2CalloutSpeed ?? profile.SafeClimbCalloutSpeed;

            // V2 needs the aircraft airborne, climbing and above 10 ft AGL, at or above the V2 or
            // safe-climb speed.
            if (!_v2CallPlayed && v2Speed.HasValue && !data.OnGround && data.VerticalSpeed > 0.0 &&
                data.AltitudeAboveGround > 10.0 && speed >= v2Speed.Value)
            {
                _v2CallPlayed = true;
                Program.DialogueManager.PlayV2Callout();
                Log("V2/safe climb callout: " + speed.ToString("0") + " kt");
            }
        }

        // ===== ПРИРУЛЁЖКА ПОСЛЕ ПОСАДКИ VIP =====
        private void HandleTaxiWelcome(AircraftData data)
        {
            if (Program.DialogueManager == null)
                return;

            // One-shot per cycle. Both resets clear the latch.
            if (_taxiWelcomePlayed)
                return;

            // Pasgo — только для VIP-сервиса.
            if (!ServiceTypeHelper.IsVipCurrent())
                return;

            if (!Program.BoardingCompleted)
                return;

            if (!data.OnGround)
                return;

            // It triggers on the first ground sample above 10 kt once boarding is complete and the
            // service is VIP, then hands off to the panel's TriggerTaxiWelcomeIfReady.
            if (data.GroundSpeed <= 10.0)
                return;

            _taxiWelcomePlayed = true;
            Log("Начало руления после посадки VIP, запускаем Pasgo");

            try
            {
                foreach (Form f in Application.OpenForms)
                {
                    FloatingPanel panel = f as FloatingPanel;

                    if (panel != null)
                    {
                        panel.BeginInvoke(new Action(() =>
                        {
                            panel.TriggerTaxiWelcomeIfReady();
                        }));

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Ошибка запуска TriggerTaxiWelcomeIfReady: " + ex.Message);
            }
        }

        public void CompleteBoarding()
        {
        }
    }
}
