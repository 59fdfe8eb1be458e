/*
 * Static helpers that build sky-object lists from XML catalogues, read slew speeds from an ASCOM
 * telescope, convert coordinates between numbers and text parts, and split multi-frame images into
 * JPEGs. Each list builder loads the path stored under an appSettings key, walks the root's Obj
 * children and maps their named child elements onto an object. The Messier and NGC lists read the
 * same ObjectsXml file. Nothing is cached, so each call reloads its file.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ASTROMIRA_WPF
{
    class Utils
    {
        /// <summary>
        /// Every Obj element yields one Star, even if it lacks fields. The field variables are not
        /// reset per entry, so a missing field takes the previous Obj's value, or "" for the first
        /// one. When a field element repeats, the last one wins.
        /// </summary>
        public static List<Star> EditStarList()
        {
            List<Star> SList = new List<Star>();
            string name = "";
            string ra = "";
            string dec = "";
            string Const = "";
            XmlDocument xmlO = new XmlDocument();
            XmlNodeList xnListO;
            string starXml = System.Configuration.ConfigurationManager.AppSettings.Get("StarXml");
            xmlO.Load(starXml);
                                                
                // A relative name in SelectNodes matches only direct children of the root element.
                xnListO = xmlO.DocumentElement.SelectNodes("Obj");
                foreach (XmlNode xnT in xnListO)
                {                        
                        foreach (XmlNode cn in xnT.ChildNodes)
                        {
                            if (cn.Name == "Name")
                                name = cn.InnerText;
                            if (cn.Name == "RA")
                                ra = cn.InnerText;
                            if (cn.Name == "DEC")
                                dec = cn.InnerText;
                            if (cn.Name == "Const")
                                Const = cn.InnerText;
                       }
                    SList.Add(new Star(name, ra, dec, Const));
                }                        
            return SList;
        }

        internal static List<Messier> EditMessierList()
        {
            List<Messier> mess = new List<Messier>();
            string name = "";
            string ra = "";
            string dec = "";
            string Const = "";
            XmlDocument xmlO = new XmlDocument();
            XmlNodeList xnListO;
            string objectsXml = System.Configuration.ConfigurationManager.AppSettings.Get("ObjectsXml");
            xmlO.Load(objectsXml);

            xnListO = xmlO.DocumentElement.SelectNodes("Obj");

            foreach (XmlNode xnT in xnListO)
            {
                // Reset per entry so objects without an M field are skipped.
                name = "";
                // Only name is cleared per entry, so RA, DEC and Const keep the previous entry's
                // values when an Obj omits them.
                foreach (XmlNode cn in xnT.ChildNodes)
                {
                    if (cn.Name == "M")
                        name = cn.InnerText;
                    if (cn.Name == "RA")
                        ra = cn.InnerText;
                    if (cn.Name == "DEC")
                        dec = cn.InnerText;
                    if (cn.Name == "Const")
                        Const = cn.InnerText;
                }
                if (name != "")
                    mess.Add(new Messier(name, ra, dec, Const));
            }
            return mess;
        }

        /// <summary>
        /// Returns the distinct non-zero rate limits for one axis, sorted ascending. Any axe other
        /// than "RA" or "DEC" keeps the primary axis. Example: ranges 0–2 and 1–4 give [1, 2, 4],
        /// because both ends of each range are collected and the zero is dropped.
        /// </summary>
        internal static List<double> EditSpeeds(ASCOM.DriverAccess.Telescope MyTelescope, string axe)
        {
            ASCOM.DeviceInterface.IAxisRates ras = MyTelescope.AxisRates(ASCOM.DeviceInterface.TelescopeAxes.axisPrimary);
            double max = 0;
            double min = 0;

            if (axe == "RA")
                ras = MyTelescope.AxisRates(ASCOM.DeviceInterface.TelescopeAxes.axisPrimary);
            if (axe == "DEC")
                ras = MyTelescope.AxisRates(ASCOM.DeviceInterface.TelescopeAxes.axisSecondary);

                List<double> speeds = new List<double>();

                foreach (ASCOM.DeviceInterface.IRate r in ras)
                {
                    max = r.Maximum;
                    min = r.Minimum;

                    // Duplicates are found by exact double equality.
                    if (!speeds.Contains(r.Maximum) && max != 0)
                        speeds.Add(r.Maximum);
                    if (!speeds.Contains(r.Minimum) && min != 0)
                        speeds.Add(r.Minimum);
                }

                speeds.Sort();
                return speeds;
        }

        /// <summary>
        /// Uses the same file as the Messier list, so one Obj can appear in both lists. Only
        /// entries with a non-blank NGC element are added. Text starting with "IC" is kept as is,
        /// and other text gets an "NGC" prefix, so "224" becomes "NGC224".
        /// </summary>
        internal static List<Ngc> EdtiNgcList()
        {
            List<Ngc> NList = new List<Ngc>();
            string m = "";
            string ra = "";
            string dec = "";
            string Const = "";
            XmlDocument xmlO = new XmlDocument();
            XmlNodeList xnListO;
            string objectsXml = System.Configuration.ConfigurationManager.AppSettings.Get("ObjectsXml");
            xmlO.Load(objectsXml);
            xnListO = xmlO.DocumentElement.SelectNodes("Obj");

            foreach (XmlNode xnT in xnListO)
            {
                    m = "";
                    foreach (XmlNode cn in xnT.ChildNodes)
                    {
                        if (cn.Name == "NGC" && !String.IsNullOrWhiteSpace(cn.InnerText))
                        {
                            if(cn.InnerText.StartsWith("IC"))
                                m = cn.InnerText;
                            else
                                m = "NGC" + cn.InnerText;

                        }
                        if (cn.Name == "RA")
                            ra = cn.InnerText;
                        if (cn.Name == "DEC")
                            dec = cn.InnerText;
                        if (cn.Name == "Const")
                            Const = cn.InnerText;
                    }
                    if (m != "")
                    NList.Add(new Ngc(m, ra, dec, Const));
            }
            return NList;
        }

        /// <summary>
        /// Splits decimal hours into whole hours, minutes and seconds: 5.5 gives "5","30","0".
        /// Hours is the TimeSpan hour component, so 24 or more drops whole days (25.5 gives
        /// "1","30","0"). A negative input yields negative parts.
        /// </summary>
        internal static string[] ReturnRightAscencionInHours(double ra)
        {
            
            TimeSpan ts = TimeSpan.FromHours(ra);
            string[] horaDeAlt = new string[] { ts.Hours.ToString(), ts.Minutes.ToString(), ts.Seconds.ToString() };
            return horaDeAlt;
        }

        /// <summary>
        /// Splits the absolute value into degrees, arcminutes and arcseconds and puts the sign on
        /// the degree text only. That way -0.5 gives "-0","30","0" and keeps its sign for
        /// ReturnDeclinationInDouble. The fraction is floored to whole arcseconds, not rounded.
        /// </summary>
        internal static string[] ReturnDeclinationInDegree(double dec)
        {
            double absDec = Math.Abs(dec);
            double deg = Math.Floor(absDec);
            double dFrac = absDec - deg;
            // Working in whole arcseconds keeps both min and sec within 0 to 59.
            int sMax = (int)Math.Floor(3600 * dFrac);
            double sec = sMax % 60;
            double min = (int)Math.Floor((sMax - sec) / 60);
            string[] decString = new string[] { (dec < 0 ? "-" : "") + deg.ToString(), min.ToString(), sec.ToString() };
            return decString;
        }

        internal static double ReturnDeclinationInDouble(string deg, string min, string arcsec)
        {
            // A leading minus applies to the whole value: "-12","30","0" gives -12.5, and
            // "-0","30","0" gives -0.5. Parsing uses the current culture and throws on text that
            // is not a number.
            double dec = Math.Abs(double.Parse(deg));
            double Decmin = double.Parse(min);
            double sec = double.Parse(arcsec);
            double decimalDecll = (deg.Trim().StartsWith("-") ? -1 : 1) * (dec + (Decmin / 60) + (sec / 3600));

            return decimalDecll;
        }

        /// <summary>
        /// Saves each frame as a JPEG next to the source, named by base name plus frame index. For
        /// example, C:\scans\plate.tif with three frames gives plate0.jpg, plate1.jpg and
        /// plate2.jpg, returned in frame order.
        /// </summary>
        internal static string[] ConvertTiffToJpeg(string fileName)
        {
            using (var file = System.Drawing.Image.FromFile(fileName))
            {
                var dimension = new System.Drawing.Imaging.FrameDimension(file.FrameDimensionsList[0]);
                var frameCount = file.GetFrameCount(dimension);
                var imageFiles = new string[frameCount];

                for (int i = 0; i < frameCount; ++i)
                {
                    file.SelectActiveFrame(dimension, i);
                    // SelectActiveFrame changes which frame the image shows, so a Bitmap copy of
                    // the current frame is saved. The source stays open until the outer using
                    // ends.
                    using (Bitmap bitmap = new System.Drawing.Bitmap(file))

                    {
                        imageFiles[i] = string.Format(@"{0}\{1}{2}.jpg", Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName), i);
                        bitmap.Save(imageFiles[i], System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }
                return imageFiles;
            }
        }
    }    
}
