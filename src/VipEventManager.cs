/*
 * Runs a single delayed event. Start arms a one-shot thread-pool timer with a random delay. When
 * the timer fires, OnTimer clears it under the lock, picks a clip and plays it outside the lock on
 * the timer's thread, raising PlaybackStateChanged around playback and EventPlayed afterwards.
 * Stop and ResetTimerOnly act only on a pending timer, and _sync guards _timer and _random across
 * the caller and timer threads.
 */
using System;
using System.IO;
using System.Threading;
using Timer = System.Threading.Timer;

namespace MSFS2024_VIP
{
    /// <summary>
    /// One commander event of the VIP cruise: armed after the working-height announcement, it
    /// plays one commander clip 30–90 s later.
    /// </summary>
    public class VipEventManager
    {
        private const int MinDelayMs = 30000;
        /// <summary>
        /// The upper bound passed to Random.Next is exclusive, so MaxDelayMs + 1 makes the delay
        /// range from 30000 to 90000 ms inclusive.
        /// </summary>
        private const int MaxDelayMs = 90000;

        private static readonly string[] CommanderClips =
        {
            "VIPcommander1.ogg",
            "VIPcommander2.ogg",
            "VIPcommander3.ogg"
        };

        /// <summary>
        /// Random is not thread-safe, so it is used only under this lock.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Random _random = new Random();
        private Timer _timer;

        public event Action EventPlayed;
        public event Action<bool> PlaybackStateChanged;

        public void Start()
        {
            lock (_sync)
                Arm();
        }

        /// <summary>
        /// Cancels a pending event; a clip already playing finishes.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// This re-arms with a fresh random delay only while an event is pending. After Stop or
        /// after the event fires, _timer is null and nothing happens.
        /// </summary>
        public void ResetTimerOnly()
        {
            lock (_sync)
            {
                if (_timer != null)
                    Arm();
            }
        }

        private void Arm()
        {
            // Any earlier timer is disposed, so at most one event is pending.
            _timer?.Dispose();
            int delayMs = _random.Next(MinDelayMs, MaxDelayMs + 1);
            Timer timer = null;
            // The timer is created stopped and stored before Change starts it. The callback then
            // receives its own instance through the captured local, which OnTimer compares with
            // _timer to ignore stale callbacks.
            timer = new Timer(_ => OnTimer(timer), null, Timeout.Infinite, Timeout.Infinite);
            _timer = timer;
            timer.Change(delayMs, Timeout.Infinite);
            // Integer division truncates, so 45678 ms is logged as 45 s.
            Log("VIP event armed in " + (delayMs / 1000) + " s");
        }

        private void OnTimer(Timer firedTimer)
        {
            string clip;
            lock (_sync)
            {
                // A timer stopped or re-armed while its callback was already queued does nothing.
                if (!ReferenceEquals(firedTimer, _timer))
                    return;

                // The timer is cleared before playback, so a Stop during playback has nothing to
                // cancel and ResetTimerOnly does nothing.
                _timer.Dispose();
                _timer = null;
                // Next(3) gives an index from 0 to 2, one for each clip.
                clip = CommanderClips[_random.Next(CommanderClips.Length)];
            }

            try
            {
                // Playback runs outside the lock, so Stop, Start and ResetTimerOnly do not wait
                // for the clip to end.
                PlaybackStateChanged?.Invoke(true);
                Log("VIP event: " + clip);
                // The call blocks this timer thread until it returns.
                Program.DialogueManager.PlayBlockingExternal(Path.Combine("VIPflight", clip), 300);
            }
            catch (Exception ex)
            {
                Log("Ошибка VIP event: " + ex.Message);
            }
            finally
            {
                PlaybackStateChanged?.Invoke(false);
            }

            // EventPlayed is raised even when playback threw, because the catch handles the
            // exception before this line.
            EventPlayed?.Invoke();
        }

        private static void Log(string msg) => AppLogger.Log("VipEventManager", msg);
    }
}
