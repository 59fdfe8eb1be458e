// Stand-in for the ASCOM platform (ASCOM.Astrometry.Transform.Transform): J2000 coordinates
// precessed to the current date (IAU 1976 precession angles; no nutation, aberration or
// refraction).
using System;

namespace ASCOM.Astrometry.Transform
{
    public class Transform
    {
        private static readonly DateTime J2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        public double RAApparent { get; private set; }

        public double DECApparent { get; private set; }

        public void SetJ2000(double rightAscension, double declination)
        {
            // The date is always the current UTC time; ASCOM's Transform takes it from
            // JulianDateTT instead.
            double t = (DateTime.UtcNow - J2000).TotalDays / 36525;
            double arcsecond = Math.PI / 180 / 3600;
            double zeta = (2306.2181 * t + 0.30188 * t * t + 0.017998 * t * t * t) * arcsecond;
            double z = (2306.2181 * t + 1.09468 * t * t + 0.018203 * t * t * t) * arcsecond;
            double theta = (2004.3109 * t - 0.42665 * t * t - 0.041833 * t * t * t) * arcsecond;

            double ra = rightAscension * 15 * Math.PI / 180;
            double dec = declination * Math.PI / 180;
            double a = Math.Cos(dec) * Math.Sin(ra + zeta);
            double b = Math.Cos(theta) * Math.Cos(dec) * Math.Cos(ra + zeta) - Math.Sin(theta) * Math.Sin(dec);
            double c = Math.Sin(theta) * Math.Cos(dec) * Math.Cos(ra + zeta) + Math.Cos(theta) * Math.Sin(dec);

            double raNow = (Math.Atan2(a, b) + z) * 180 / Math.PI / 15;
            RAApparent = (raNow % 24 + 24) % 24;
            DECApparent = Math.Asin(c) * 180 / Math.PI;
        }
    }
}
