/*
 * Entry point of the application: it sets up Windows Forms, runs the LicenseManager start-up calls
 * and creates the phase, random-events and dialogue managers in static fields. It wires phase
 * changes into the events manager, and wires triggered events into dialogue playback gated by
 * FlightCycleArmed. The static boarding and flight-cycle flags are shared with the UI, and
 * ResetScenarioAndClosePanel clears them, releases the mission lock and resets the phase. The
 * finally block stops the runtime session on both normal exit and error.
 */
using System;
using System.IO;
using System.Media;
using System.Threading;
using System.Windows.Forms;

namespace MSFS2024_VIP
{
    static class Program
    {
        /// <summary>
        /// These stay null until Main assigns them. ResetScenarioAndClosePanel uses ?. on
        /// PhaseManager.
        /// </summary>
        public static FlightPhaseManager PhaseManager;
        public static RandomEventsManager EventsManager;
        public static DialogueManager DialogueManager;
        public static bool BoardingStarted = false;
        public static bool BoardingCompleted = false;
        public static bool FlightCycleArmed = false;

        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The license calls run before any manager exists. If one throws, the catch below
                // shows the error and the form never opens.
                LicenseManager.InitializeProtection();
                LicenseManager.ConsumeLaunchOnce();
                LicenseManager.StartRuntimeSession();
                PhaseManager = new FlightPhaseManager();
                EventsManager = new RandomEventsManager();
                DialogueManager = new DialogueManager();

                PhaseManager.PhaseChanged += EventsManager.OnPhaseChanged;
                // Random events are armed on entering Cruise, after the manager has recorded it.
                PhaseManager.PhaseChanged += phase =>
                {
                    if (phase == FlightPhaseType.Cruise && SettingsManager.Settings.EnableRandomEvents)
                    {
                        EventsManager.EnableEvents();
                    }
                };
                // Fired from a System.Threading.Timer callback, so this handler runs off the UI
                // thread. After a reset clears FlightCycleArmed, triggered events stay silent.
                EventsManager.EventTriggered += (ev) =>
                {
                    if (FlightCycleArmed)
                    {
                        DialogueManager.PlaySound(ev.SoundFile);
                    }
                };

                // Blocks until MainForm closes.
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}");
            }
            finally
            {
                try
                {
                    // Inside finally, so it runs after both normal exit and a caught error.
                    // Failures here are swallowed.
                    LicenseManager.StopRuntimeSession();
                    Thread.Sleep(150);
                }
                catch
                {
                    // Ignore shutdown cleanup failures.
                }
            }
        }

        public static void OnUserClickedBoardingButton()
        {
            // Once BoardingStarted is true, further clicks do nothing.
            if (BoardingStarted) return;

            DialogueManager.StartBoardingSequence();
        }

        public static void ResetScenarioAndClosePanel(bool silent = false)
        {
            if (!silent)
            {
                try
                {
                    PlayScenarioSignal();
                }
                catch
                {
                    // Passenger-safe UI must not show technical errors.
                }
            }

            // The three flags are cleared before the lock is released and the phase is reset.
            BoardingStarted = false;
            BoardingCompleted = false;
            FlightCycleArmed = false;
            ServiceTypeHelper.SetMissionTypeLocked(false);

            PhaseManager?.ResetToPreflight();

            try
            {
                // The work is queued with BeginInvoke, so closing a form cannot change OpenForms
                // while it is being enumerated.
                foreach (Form form in Application.OpenForms)
                {
                    if (form is MainForm mainForm)
                    {
                        form.BeginInvoke(new Action(() =>
                        {
                            try { mainForm.RefreshScenarioUiState(); }
                            catch { }
                        }));
                    }

                    if (form is FloatingPanel)
                    {
                        form.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                form.Close();
                            }
                            catch
                            {
                                // Closing a tablet panel should never break scenario reset.
                            }
                        }));
                        // Only the first FloatingPanel is closed, and forms after it in OpenForms
                        // are not visited.
                        break;
                    }
                }
            }
            catch
            {
                // Tablet window closing should never turn into a technical error.
            }

            if (!silent)
            {
                PlayClosureTemple();
            }
        }

        public static void PlayScenarioSignal()
        {
            try
            {
                string path = AppAssetService.GetSoundPath("str.wav");
                if (!File.Exists(path))
                {
                    return;
                }

                // Load reads the file synchronously before Play starts playback.
                using var player = new SoundPlayer(path);
                player.Load();
                player.Play();
            }
            catch
            {
                // Passenger-safe signal playback must never show errors.
            }
        }

        public static void PlayClosureTemple()
        {
            try
            {
                // Like the signal, a missing file returns quietly, and the volume setting is
                // scaled by 100 as elsewhere.
                string path = AppAssetService.GetSoundPath("ClosureTemple.mp3");
                if (!File.Exists(path))
                {
                    return;
                }

                AudioService.PlayAsync(path, SettingsManager.Settings.Volume / 100f, 180);
            }
            catch
            {
                // Closing melody should never block scenario reset.
            }
        }
    }
}
