/*
 * Plays sound files through NAudio on DirectSound, scaled by the master volume from settings. Each
 * play registers its output so StopAll can stop it, and counts itself in a shared counter that
 * IsBusy reads. StopScenarioPlaybackTail sets a deadline before which any new play request returns
 * at once. UI effects have their own de-duplication, so a sound already playing, or started less
 * than 160 ms earlier, is not started again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Vorbis;

namespace MSFS2024_VIP
{
    public static class AudioService
    {
        /// <summary>
        /// A second request for the same UI sound within this many milliseconds of the last start
        /// is dropped.
        /// </summary>
        private const int UiEffectCooldownMs = 160;

        private static readonly object _audioLock = new object();
        private static readonly object _uiEffectLock = new object();
        private static readonly List<IWavePlayer> _activeOutputs = new List<IWavePlayer>();
        private static readonly Dictionary<string, DateTime> _lastUiEffectPlayedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _activeUiEffects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts PlayInternal calls in progress, including those for unsupported extensions that
        /// play nothing.
        /// </summary>
        private static int _activePlaybackCount = 0;
        /// <summary>
        /// Set by StopScenarioPlaybackTail and checked at the start of each play request. Sounds
        /// already playing are not affected by it.
        /// </summary>
        private static DateTime _suppressPlaybackUntilUtc = DateTime.MinValue;

        /// <summary>
        /// The same lock guards the output list and the playback counter.
        /// </summary>
        public static object SyncRoot => _audioLock;

        public static bool IsBusy
        {
            get { lock (_audioLock) return _activePlaybackCount > 0; }
        }

        /// <summary>
        /// Multiplies by the settings volume as a 0..1 fraction and clamps the result. For example,
        /// 0.9 at volume 80 gives 0.72, and 150 percent is capped at 1.
        /// </summary>
        private static float ApplyMasterVolume(float volume)
        {
            int masterPercent = SettingsManager.Settings != null ? SettingsManager.Settings.Volume : 100;
            float master = Math.Max(0f, Math.Min(1f, masterPercent / 100f));
            float adjusted = volume * master;
            if (adjusted < 0f) adjusted = 0f;
            if (adjusted > 1f) adjusted = 1f;
            return adjusted;
        }

        private static bool IsPlaybackSuppressed()
        {
            return DateTime.UtcNow < _suppressPlaybackUntilUtc;
        }

        /// <summary>
        /// Blocks the caller until the sound ends or is stopped, then waits pauseAfterMs more. A
        /// missing file, a suppression window or any playback exception makes it return quietly.
        /// </summary>
        public static void PlayBlocking(string fullPath, float volume, int pauseAfterMs = 120)
        {
            if (IsPlaybackSuppressed())
                return;

            if (!File.Exists(fullPath))
                return;

            try
            {
                PlayInternal(fullPath, ApplyMasterVolume(volume), 50);
                if (pauseAfterMs > 0)
                    Thread.Sleep(pauseAfterMs);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs PlayBlocking on a background thread, which checks suppression again when it starts.
        /// </summary>
        public static void PlayAsync(string fullPath, float volume, int pauseAfterMs = 120)
        {
            var t = new Thread(() =>
            {
                if (IsPlaybackSuppressed())
                    return;
                PlayBlocking(fullPath, volume, pauseAfterMs);
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Path.GetFullPath makes different spellings of one file share a single de-duplication
        /// key. For example, clicks at 0 ms and 100 ms play once, and a click at 200 ms plays only
        /// if the first sound has finished.
        /// </summary>
        public static void PlayUiEffectAsync(string fullPath, float volume)
        {
            if (IsPlaybackSuppressed())
                return;

            string normalizedPath = Path.GetFullPath(fullPath);
            lock (_uiEffectLock)
            {
                DateTime now = DateTime.Now;
                // A sound still playing blocks a repeat regardless of time. The timestamp is
                // recorded before playback, even if the file turns out to be missing.
                if (_activeUiEffects.Contains(normalizedPath))
                    return;

                if (_lastUiEffectPlayedAt.TryGetValue(normalizedPath, out DateTime lastPlayed))
                {
                    if ((now - lastPlayed).TotalMilliseconds < UiEffectCooldownMs)
                        return;
                }

                _lastUiEffectPlayedAt[normalizedPath] = now;
                _activeUiEffects.Add(normalizedPath);
            }

            var t = new Thread(() =>
            {
                try
                {
                    if (!File.Exists(normalizedPath))
                        return;

                    PlayInternal(normalizedPath, ApplyMasterVolume(volume), 10);
                }
                catch
                {
                }
                finally
                {
                    lock (_uiEffectLock)
                    {
                        _activeUiEffects.Remove(normalizedPath);
                    }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Stopping an output raises its stop event, which ends the polling loop in PlayToEnd. The
        /// loop's own finally then unregisters it. The array copy lets that happen while the list
        /// is being walked.
        /// </summary>
        public static void StopAll()
        {
            lock (_audioLock)
            {
                foreach (var output in _activeOutputs.ToArray())
                {
                    try { output.Stop(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Stops current sounds and opens a suppression window. A negative value gives no window.
        /// </summary>
        public static void StopScenarioPlaybackTail(int suppressMs = 5000)
        {
            _suppressPlaybackUntilUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(0, suppressMs));
            StopAll();
        }

        /// <summary>
        /// Only .wav, .mp3 and .ogg are played. Any other extension returns without sound but still
        /// passes through the counter.
        /// </summary>
        private static void PlayInternal(string fullPath, float volume, int sleepMs)
        {
            string ext = Path.GetExtension(fullPath).ToLowerInvariant();

            lock (_audioLock)
                _activePlaybackCount++;

            try
            {
                if (ext == ".wav" || ext == ".mp3")
                {
                    using (var reader = new AudioFileReader(fullPath))
                        PlayToEnd(reader, volume, sleepMs);
                    return;
                }

                if (ext == ".ogg")
                {
                    using (var reader = new VorbisWaveReader(fullPath))
                        PlayToEnd(reader, volume, sleepMs);
                    return;
                }
            }
            finally
            {
                lock (_audioLock)
                    _activePlaybackCount = Math.Max(0, _activePlaybackCount - 1);
            }
        }

        /// <summary>
        /// Polls every sleepMs until the output stops: 50 ms for blocking plays and 10 ms for UI
        /// effects.
        /// </summary>
        private static void PlayToEnd(IWaveProvider reader, float volume, int sleepMs)
        {
            using (var output = new DirectSoundOut())
            {
                RegisterOutput(output);
                try
                {
                    ISampleProvider sampleProvider = reader.ToSampleProvider();
                    sampleProvider = new VolumeSampleProvider(sampleProvider) { Volume = volume };
                    output.Init(sampleProvider);
                    // When the sound device fails at once (no DirectSound), the device thread can
                    // stop before Play marks the output Playing; its stop event then ends the wait
                    // below.
                    bool stopped = false;
                    output.PlaybackStopped += (s, e) => stopped = true;
                    output.Play();

                    // Ends when the stop event fires or the state leaves Playing, whichever comes
                    // first.
                    while (!stopped && output.PlaybackState == PlaybackState.Playing)
                        Thread.Sleep(sleepMs);
                }
                finally
                {
                    UnregisterOutput(output);
                }
            }
        }

        private static void RegisterOutput(IWavePlayer output)
        {
            lock (_audioLock)
                _activeOutputs.Add(output);
        }

        private static void UnregisterOutput(IWavePlayer output)
        {
            lock (_audioLock)
                _activeOutputs.Remove(output);
        }
    }
}
