// Stand-in for the ASCOM platform (ASCOM.Utilities.Util): sexagesimal conversions. Hours and
// degrees are written as "HH:MM:SS" and "-DD:MM:SS", rounded to the second, and read back from any
// separators, a leading minus applying to the whole value.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ASCOM.Utilities
{
    public class Util
    {
        public string HoursToHMS(double hours)
        {
            return Sexagesimal((hours % 24 + 24) % 24, ":", ":", "", 24);
        }

        public string DegreesToHMS(double degrees)
        {
            return HoursToHMS(degrees / 15);
        }

        public string DegreesToDMS(double degrees)
        {
            // The default separators here are colons, where ASCOM's Util writes a degree sign, an
            // apostrophe and a double quote.
            return DegreesToDMS(degrees, ":", ":", "");
        }

        public string DegreesToDMS(double degrees, string degreeSeparator, string minuteSeparator, string secondSuffix)
        {
            return Sexagesimal(degrees, degreeSeparator, minuteSeparator, secondSuffix, 0);
        }

        public double DMSToDegrees(string dms)
        {
            return ParseSexagesimal(dms);
        }

        public double HMSToHours(string hms)
        {
            return ParseSexagesimal(hms);
        }

        public double HMSToDegrees(string hms)
        {
            return ParseSexagesimal(hms) * 15;
        }

        private static string Sexagesimal(double value, string firstSeparator, string secondSeparator, string suffix, int wrap)
        {
            long seconds = (long)Math.Round(Math.Abs(value) * 3600);
            long units = seconds / 3600;
            if (wrap > 0)
            {
                units %= wrap;
            }
            string sign = value < 0 && seconds > 0 ? "-" : "";
            return string.Format("{0}{1:00}{2}{3:00}{4}{5:00}{6}", sign, units, firstSeparator, seconds / 60 % 60, secondSeparator, seconds % 60, suffix);
        }

        private static double ParseSexagesimal(string text)
        {
            string[] fields = Regex.Split(text.Trim(), @"[^0-9.]+").Where(f => f.Length > 0).Take(3).ToArray();
            double value = 0;
            double unit = 1;
            foreach (string field in fields)
            {
                value += double.Parse(field, CultureInfo.InvariantCulture) * unit;
                unit /= 60;
            }
            return text.Trim().StartsWith("-") ? -value : value;
        }
    }
}
