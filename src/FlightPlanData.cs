/*
 * Carries one flight plan's route, runways, cruise altitude and arrival coordinates.
 */
using System;

namespace MSFS2024_VIP
{
    public struct FlightPlanData
    {
        public string SourcePath;
        public string DepartureIcao;
        public string ArrivalIcao;
        public string DepartureRunway;
        public string ArrivalRunway;
        public string FlightType;
        public int CruiseAltitudeFeet;
        public double ArrivalLat;
        public double ArrivalLon;

        /// <summary>
        /// Coordinates within 0.0001 of zero on both axes count as absent, so (0.00005, 0) reports
        /// false.
        /// </summary>
        public bool HasArrivalCoordinates =>
            Math.Abs(ArrivalLat) > 0.0001 || Math.Abs(ArrivalLon) > 0.0001;
    }
}
