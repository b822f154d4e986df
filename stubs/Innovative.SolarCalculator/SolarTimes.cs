// Stands in for Innovative.SolarCalculator's SolarTimes: sunrise and sunset by the NOAA solar equations.
namespace Innovative.SolarCalculator
{
    /// <summary>
    /// Sunrise and sunset of one local day at one place, from the NOAA solar position equations.
    /// </summary>
    public class SolarTimes
    {
        /// <summary>Zenith of sunrise and sunset: 90 degrees plus refraction and the sun's radius.</summary>
        const double SunriseZenith = 90.833;

        public SolarTimes(DateTime forDate, double latitude, double longitude)
        {
            ForDate = forDate;
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>The local day the times are computed for; its time of day is ignored.</summary>
        public DateTime ForDate { get; set; }

        public double Latitude { get; set; }

        /// <summary>Degrees, east positive.</summary>
        public double Longitude { get; set; }

        /// <summary>Local time of sunrise; throws when the sun does not rise or set that day.</summary>
        public DateTime Sunrise => ForDate.Date.AddMinutes(solarNoonMinutes() - hourAngleSunrise() * 4.0);

        /// <summary>Local time of sunset; throws when the sun does not rise or set that day.</summary>
        public DateTime Sunset => ForDate.Date.AddMinutes(solarNoonMinutes() + hourAngleSunrise() * 4.0);

        double utcOffsetHours()
        {
            return TimeZoneInfo.Local.GetUtcOffset(DateTime.SpecifyKind(ForDate.Date.AddHours(12), DateTimeKind.Local)).TotalHours;
        }

        /// <summary>Julian century of local noon of the day.</summary>
        double julianCentury()
        {
            var noonUtc = ForDate.Date.AddHours(12 - utcOffsetHours());
            double julianDay = noonUtc.ToOADate() + 2415018.5;
            return (julianDay - 2451545.0) / 36525.0;
        }

        void sunPosition(out double declination, out double equationOfTime)
        {
            double t = julianCentury();
            double meanLong = mod360(280.46646 + t * (36000.76983 + t * 0.0003032));
            double meanAnomaly = 357.52911 + t * (35999.05029 - 0.0001537 * t);
            double eccentricity = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
            double m = rad(meanAnomaly);
            double center = Math.Sin(m) * (1.914602 - t * (0.004817 + 0.000014 * t))
                + Math.Sin(2 * m) * (0.019993 - 0.000101 * t)
                + Math.Sin(3 * m) * 0.000289;
            double omega = rad(125.04 - 1934.136 * t);
            double apparentLong = meanLong + center - 0.00569 - 0.00478 * Math.Sin(omega);
            double meanObliquity = 23.0 + (26.0 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60.0) / 60.0;
            double obliquity = rad(meanObliquity + 0.00256 * Math.Cos(omega));
            declination = Math.Asin(Math.Sin(obliquity) * Math.Sin(rad(apparentLong)));

            double y = Math.Tan(obliquity / 2) * Math.Tan(obliquity / 2);
            double l0 = rad(meanLong);
            equationOfTime = 4.0 * deg(y * Math.Sin(2 * l0)
                - 2 * eccentricity * Math.Sin(m)
                + 4 * eccentricity * y * Math.Sin(m) * Math.Cos(2 * l0)
                - 0.5 * y * y * Math.Sin(4 * l0)
                - 1.25 * eccentricity * eccentricity * Math.Sin(2 * m));
        }

        /// <summary>Minutes after local midnight at which the sun crosses the meridian.</summary>
        double solarNoonMinutes()
        {
            sunPosition(out _, out double equationOfTime);
            return 720.0 - 4.0 * Longitude - equationOfTime + utcOffsetHours() * 60.0;
        }

        /// <summary>Hour angle of sunrise in degrees; on polar days and nights there is none.</summary>
        double hourAngleSunrise()
        {
            sunPosition(out double declination, out _);
            double lat = rad(Latitude);
            double cosH = Math.Cos(rad(SunriseZenith)) / (Math.Cos(lat) * Math.Cos(declination)) - Math.Tan(lat) * Math.Tan(declination);
            if (cosH < -1 || cosH > 1)
                throw new ArgumentOutOfRangeException(nameof(Latitude), "The sun neither rises nor sets on this day at this latitude.");
            return deg(Math.Acos(cosH));
        }

        static double rad(double degrees) => degrees * Math.PI / 180.0;

        static double deg(double radians) => radians * 180.0 / Math.PI;

        static double mod360(double v) => ((v % 360.0) + 360.0) % 360.0;
    }
}
