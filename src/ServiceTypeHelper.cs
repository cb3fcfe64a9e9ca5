using System;

namespace MSFS2024_VIP
{
    /// <summary>
    /// The mission types of the main menu and the lock that keeps the type fixed while a flight
    /// cycle runs.
    /// </summary>
    public static class ServiceTypeHelper
    {
        private const string VipMissionType = "VIP перевозка";
        private const string FreeFlightMissionType = "Свободный полёт";

        private static readonly string[] MissionTypes =
        {
            "Перевозка пассажиров",
            VipMissionType,
            "Медицинский рейс",
            "Перевозка грузов",
            FreeFlightMissionType
        };

        private static volatile bool _missionTypeLocked;

        /// <summary>
        /// Raised on the thread that changed the state; handlers marshal to their own UI thread.
        /// </summary>
        public static event Action MissionTypeLockChanged;

        public static bool IsMissionTypeLocked => _missionTypeLocked;

        /// <summary>
        /// Blank gives "". A name of the menu comes back in its menu spelling whatever its case,
        /// the stored default "VIP" gives the VIP type, and other text comes back trimmed.
        /// </summary>
        public static string NormalizeMissionType(string missionType)
        {
            if (string.IsNullOrWhiteSpace(missionType))
                return "";

            string trimmed = missionType.Trim();
            foreach (string known in MissionTypes)
            {
                if (string.Equals(known, trimmed, StringComparison.OrdinalIgnoreCase))
                    return known;
            }

            if (string.Equals(trimmed, "VIP", StringComparison.OrdinalIgnoreCase))
                return VipMissionType;

            return trimmed;
        }

        public static bool IsVipCurrent()
        {
            return NormalizeMissionType(SettingsManager.Settings.MissionType) == VipMissionType;
        }

        public static bool IsFreeFlightCurrent()
        {
            return NormalizeMissionType(SettingsManager.Settings.MissionType) == FreeFlightMissionType;
        }

        public static void SetMissionTypeLocked(bool locked)
        {
            _missionTypeLocked = locked;
            NotifyMissionTypeStateChanged();
        }

        public static void NotifyMissionTypeStateChanged()
        {
            MissionTypeLockChanged?.Invoke();
        }
    }
}
