using System;
using System.Collections.Generic;
using System.Linq;

namespace MSFS2024_VIP
{
    /// <summary>
    /// Менеджер случайных событий: триггерится на круиз, проигрывает событие один раз за сессию (2024).
    /// </summary>
    public class RandomEventsManager
    {
        // Список всех возможных случайных событий
        private List<RandomEvent> _events;

        // Текущая фаза полёта
        private FlightPhaseType _currentPhase;

        // Ссылка на генератор случайных чисел
        private Random _random = new Random();

        // Флаг разрешения на запуск событий (для круиза)
        private bool _eventsEnabled;

        // Флаг, что событие уже было проигрывано (чтобы не повторялись)
        private bool _eventsTriggered = false;

        // Таймер для запуска событий
        private System.Threading.Timer _eventTimer;

        /// <summary>
        /// Конструктор, задаёт список событий.
        /// </summary>
        public RandomEventsManager()
        {
            // Each event is cruise-only with probability 0.40. One is picked uniformly and rolled
            // once, so the overall chance per session is 0.40.
            _events = new List<RandomEvent>
            {
                new RandomEvent
                {
                    Id = "SatelliteCall",
                    Name = "Спутниковая связь",
                    SoundFile = "event1.wav",
                    // Только во время круиза
                    AllowedPhases = new[] { FlightPhaseType.Cruise },
                    Probability = 0.40
                },
                new RandomEvent
                {
                    Id = "IrishBrandy",
                    Name = "Ирландский бренди",
                    SoundFile = "event2.wav",
                    // Только во время круиза
                    AllowedPhases = new[] { FlightPhaseType.Cruise },
                    Probability = 0.40
                }
            };
        }

        /// <summary>
        /// Активация событий (таймер): вызывается ТОЛЬКО из Cruise.
        /// </summary>
        public void EnableEvents()
        {
            // Уже включены — выходим
            if (_eventsEnabled)
                return;

            // After one roll, hit or miss, events cannot be re-enabled. No member of this class
            // clears _eventsTriggered, so there is at most one roll per instance.
            if (_eventsTriggered)
                return;

            _eventsEnabled = true;

            Log("Случайные события активированы");

            // Запускаем таймер со случайной начальной задержкой
            int initialDelay = _random.Next(10000, 30000); // 10–30 сек

            // This is a one-shot timer with period Infinite and a delay of 10000–29999 ms, since
            // the upper bound is exclusive. The callback runs on a thread-pool thread, so
            // EventTriggered subscribers run there too.
            _eventTimer = new System.Threading.Timer(_ =>
            {
                // ⚙️ проверяем, что ещё Cruise, и что мы не проигрывали
                if (_eventsEnabled && !_eventsTriggered && _currentPhase == FlightPhaseType.Cruise)
                {
                    TryTriggerEventOnce();
                }
            }, null, initialDelay, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Вызывается при смене фазы (автоматически).
        /// </summary>
        public void OnPhaseChanged(FlightPhaseType newPhase)
        {
            // Entering Cruise only records the phase. EnableEvents must be called separately to
            // start the timer.
            _currentPhase = newPhase;

            // Когда фаза НЕ круиз — ВСЕГДА выключаем события
            if (newPhase != FlightPhaseType.Cruise)
            {
                // Leaving cruise before the timer fires cancels the pending roll without setting
                // _eventsTriggered, so a later cruise can still try.
                _eventsEnabled = false;

                // Если таймер висит — остановить
                // Read once: the other thread may clear the field at the same time.
                _eventTimer?.Dispose();
                _eventTimer = null;
            }
        }

        /// <summary>
        /// Проверяет случайное событие (вызывается таймером).
        /// </summary>
        private void TryTriggerEventOnce()
        {
            if (_eventsTriggered)
                return; // событие уже было

            if (!_eventsEnabled || _currentPhase != FlightPhaseType.Cruise)
                return;

            var allowed = _events.Where(e =>
                e.AllowedPhases.Contains(_currentPhase)).ToList();

            if (allowed.Count == 0)
                return;

            // Example: each event has a 0.5 chance of being picked, times 0.40, which gives 0.20
            // each and 0.40 in total.
            var ev = allowed[_random.Next(allowed.Count)];

            if (_random.NextDouble() < ev.Probability)
            {
                // Both flags are set before the handlers run, so a call to EnableEvents from
                // inside a handler returns early.
                _eventsTriggered = true;   // лочим повтор
                _eventsEnabled = false;

                EventTriggered?.Invoke(ev);

                Log($"Случайное событие: {ev.Name}");

                _eventTimer?.Dispose();
                _eventTimer = null;
            }
            else
            {
                // ❌ Событие НЕ сработало!
                Log($"Случайное событие не сработало (вероятность {ev.Probability:P0})");

                // A missed roll also locks, so there is no retry this session.
                _eventsEnabled = false;
                _eventsTriggered = true;   // лочим — новых попыток НЕ будет

                _eventTimer?.Dispose();
                _eventTimer = null;
            }
        }

        public void UpdateTimer(DateTime now)
        {
        }

        /// <summary>
        /// Логирование событий.
        /// </summary>
        private void Log(string msg)
        {
            AppLogger.Log("RandomEventsManager", msg);
        }

        /// <summary>
        /// Событие, которое сигнализирует о срабатывании.
        /// </summary>
        public event Action<RandomEvent> EventTriggered;
    }
}
