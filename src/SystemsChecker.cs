using System;
using System.Threading;

namespace MSFS2024_VIP
{
    /// <summary>
    /// The pre-boarding check after OK: the aircraft snapshot is gone through item by item, about
    /// a second apart, each finding logged as "Проверка ЛА".
    /// </summary>
    public static class SystemsChecker
    {
        private const int ItemPauseMs = 1000;
        private static readonly ManualResetEvent _cancelRequested = new ManualResetEvent(false);

        /// <summary>
        /// Blocks the calling thread for the whole check. onCompleted runs on that thread once
        /// every item is checked; a cancelled check does not call it.
        /// </summary>
        public static void PerformCheck(AircraftData data, Action onCompleted)
        {
            _cancelRequested.Reset();
            Log("Start systems check");

            string[] findings =
            {
                data.OnGround ? "ВС на земле" : "ВС не на земле",
                data.GroundSpeed < 2 ? "ВС на стоянке" : "ВС движется, " + data.GroundSpeed.ToString("0") + " kt",
                data.EngineRunning ? "двигатель запущен" : "двигатель не запущен",
                "топливо " + data.FuelPercent.ToString("0") + "%",
                data.GearUp ? "шасси убраны" : "шасси выпущены"
            };

            foreach (string finding in findings)
            {
                // Waiting on the event lets Cancel end the pause at once.
                if (_cancelRequested.WaitOne(ItemPauseMs))
                {
                    Log("Проверка ЛА прервана");
                    return;
                }

                Log("Проверка ЛА: " + finding);
            }

            Log("Systems check complete");
            onCompleted?.Invoke();
        }

        /// <summary>
        /// Stops a running check from any thread.
        /// </summary>
        public static void Cancel()
        {
            _cancelRequested.Set();
        }

        private static void Log(string msg) => AppLogger.Log("SystemsChecker", msg);
    }
}
