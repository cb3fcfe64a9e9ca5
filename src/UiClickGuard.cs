using System;

namespace MSFS2024_VIP
{
    /// <summary>
    /// One guard shared by the tablet and the floating bar: a click within 250 ms of the last
    /// accepted one is refused, so a double click does not run a handler twice.
    /// </summary>
    public static class UiClickGuard
    {
        private const int MinClickIntervalMs = 250;
        private static readonly object _sync = new object();
        private static DateTime _lastAcceptedAt = DateTime.MinValue;

        public static bool TryAcceptTabletClick()
        {
            lock (_sync)
            {
                DateTime now = DateTime.Now;
                if ((now - _lastAcceptedAt).TotalMilliseconds < MinClickIntervalMs)
                    return false;

                _lastAcceptedAt = now;
                return true;
            }
        }
    }
}
