/*
 * Plays flight-phase cues and passenger announcements by passing sound file names to AudioService,
 * with the volume read from settings on each call. VIP-only cues are skipped, with a log entry,
 * unless ServiceTypeHelper reports the current flight as VIP. The boarding state lives in static
 * flags on Program: StartBoardingSequence sets one of them, and the final exit sequence clears all
 * three. That final sequence runs on a background thread, plays its announcement with the blocking
 * call, asks the floating panel to reset its UI, and then resets the flags.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MSFS2024_VIP
{
    public class DialogueManager
    {
        /// <summary>
        /// Exposes AudioService.SyncRoot so that other code can lock on the same object
        /// AudioService exposes.
        /// </summary>
        public static object SharedAudioLock => AudioService.SyncRoot;

        public DialogueManager()
        {
        }

        public void PlaySound(string fileName)
        {
            // The 0–100 volume setting is scaled to a 0–1 factor, so a setting of 75 becomes
            // 0.75f.
            AudioService.PlayAsync(AppAssetService.GetSoundPath(fileName), SettingsManager.Settings.Volume / 100f, 180);
        }

        /// <summary>
        /// Only the background thread in PlayPassengerExitAndReset calls this, so the blocking call
        /// never holds the UI thread.
        /// </summary>
        public void PlayBlockingExternal(string fileName, int pauseAfterMs)
        {
            AudioService.PlayBlocking(AppAssetService.GetSoundPath(fileName), SettingsManager.Settings.Volume / 100f, pauseAfterMs);
        }

        public bool IsVipMission() => ServiceTypeHelper.IsVipCurrent();

        public void StartBoardingSequence()
        {
            // Makes repeat calls do nothing until PlayPassengerExitAndReset clears the flag.
            if (Program.BoardingStarted)
            {
                Log("Посадка уже была начата ранее");
                return;
            }

            Program.BoardingStarted = true;
            Log(IsVipMission() ? "Начало VIP посадки" : "Начало посадочной последовательности");
        }

        public void PlayAcceleration() { PlaySound("acceleration.wav"); }
        public void PlayV1Callout() { PlaySound("V1.mp3"); }
        /// <summary>
        /// The method names and file names are offset here: VR plays V2.mp3, and V2 plays V3.mp3.
        /// </summary>
        public void PlayVRCallout() { PlaySound("V2.mp3"); }
        public void PlayV2Callout() { PlaySound("V3.mp3"); }
        public void PlayRaising() { PlaySound("raising.wav"); }
        public void PlayRetractFlaps() { PlaySound("retractflaps.wav"); }
        public void PlayAltitude1000() { PlaySound("1000.wav"); }
        public void PlayAltitude3000() { PlaySound("3000.wav"); }
        public void PlayAltitude5000() { PlaySound("5000.wav"); }
        public void PlayCruiseStable() { PlaySound("echelon.ogg"); }
        public void PlayVIPWorkingHeight()
        {
            if (!IsVipMission())
            {
                Log("VIPworkingheight.ogg пропущен: выбран не VIP тип рейса");
                return;
            }

            // VIP files sit in the VIPflight subfolder, and GetSoundPath resolves this relative
            // path.
            PlaySound(Path.Combine("VIPflight", "VIPworkingheight.ogg"));
        }

        public void PlayDescentCheck() { PlaySound("check.wav"); }
        public void PlayDescentAnnounce()
        {
            if (!IsVipMission())
            {
                Log("VIPdecline.ogg пропущен: выбран не VIP тип рейса");
                return;
            }

            PlaySound(Path.Combine("VIPflight", "VIPdecline.ogg"));
        }
        public void PlayGoFl100() { PlaySound("goFL100.wav"); }
        public void PlayDownFl100() { PlaySound("dwnFL100.wav"); }
        public void PlaySpeedUpWarning() { PlaySound("speedup.wav"); }
        public void PlayAltitude500() { PlaySound("500.wav"); }
        public void PlayAltitude300() { PlaySound("300.wav"); }
        public void PlayAltitude100() { PlaySound("100.wav"); }
        public void PlayAltitude70() { PlaySound("70.wav"); }
        public void PlayAltitude50() { PlaySound("50.wav"); }
        public void PlayAltitude25() { PlaySound("25.wav"); }
        public void PlayAltitude10() { PlaySound("10.wav"); }
        public void PlayTouchdown() { PlaySound("knitting.wav"); }

        public void PlayLandingEvaluationByRate(double effectiveFpm)
        {
            string file;

            // Only the first band has an exclusive bound; the others include their upper limit.
            // For example, 150 plays boarding2, 151 plays boarding3, and anything above 450 plays
            // Boarding6. Negative rates fall into the first band.
            if (effectiveFpm < 80d)
                file = "boarding1.ogg";
            else if (effectiveFpm <= 150d)
                file = "boarding2.ogg";
            else if (effectiveFpm <= 250d)
                file = "boarding3.ogg";
            else if (effectiveFpm <= 350d)
                file = "Boarding4.ogg";
            else if (effectiveFpm <= 450d)
                file = "Boarding5.ogg";
            else
                file = "Boarding6.ogg";

            PlaySound(file);
        }

        public void PlayPassengerExitAndReset()
        {
            // The thread is a background thread, so it does not keep the process alive at exit.
            new Thread(() =>
            {
                try
                {
                    if (IsVipMission())
                    {
                        Log("Финальная последовательность: VIPPasout.ogg");
                        PlayBlockingExternal(Path.Combine("VIPflight", "VIPPasout.ogg"), 400);
                    }
                    else
                    {
                        Log("VIPPasout.ogg пропущен: выбран не VIP тип рейса");
                    }
                }
                catch (Exception ex)
                {
                    Log("Ошибка финальной последовательности: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        // Only the first FloatingPanel found is reset. BeginInvoke sends the reset
                        // to that form's UI thread, because this code runs on a worker thread.
                        foreach (Form openForm in Application.OpenForms)
                        {
                            if (openForm is FloatingPanel panel)
                            {
                                panel.BeginInvoke(new Action(() => panel.ResetScenarioUi(true)));
                                break;
                            }
                        }
                    }
                    catch { }

                    // The flags are cleared even if playback failed, which lets
                    // StartBoardingSequence start a new cycle.
                    Program.BoardingStarted = false;
                    Program.BoardingCompleted = false;
                    Program.FlightCycleArmed = false;
                    Program.PlayClosureTemple();
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Every entry is tagged with the "DialogueManager" source.
        /// </summary>
        private void Log(string msg) => AppLogger.Log("DialogueManager", msg);
    }
}
