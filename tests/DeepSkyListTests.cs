/*
 * Checks the catalogues that Utils builds. Chosen stars, Messier objects and NGC/IC objects must
 * carry the expected coordinates and constellations. Messier names must be unique. Every entry's
 * RA must parse as a time within 0 to 24 hours, and its DEC must be a signed dd:mm:ss string. A
 * declination must come back unchanged after being split into degree parts and joined again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ASTROMIRA_WPF;
using Xunit;

namespace AstroMira.Tests
{
    public class DeepSkyListTests
    {
        [Fact]
        public void StartListsTheShippedStarsMessierAndNgcObjects()
        {
            // As the MainWindow constructor loads them, through App.config's StarXml and ObjectsXml.
            List<Star> stars = Utils.EditStarList();
            List<Messier> messiers = Utils.EditMessierList();
            List<Ngc> ngcs = Utils.EdtiNgcList();

            // Single also fails the test if Vega is listed twice or not at all.
            Star vega = stars.Single(s => s._name == "Vega");
            Assert.Equal("18:36:56", vega._RA);
            Assert.Equal("+38:47:01", vega._DEC);
            Assert.Equal("Lyra", vega._Constellation);

            Messier m42 = messiers.Single(m => m._name == "M42");
            Assert.Equal("05:35:17", m42._RA);
            Assert.Equal("-05:23:28", m42._DEC);
            Assert.Equal("Orion", m42._Constellation);

            Assert.Contains(ngcs, n => n._name == "NGC224");
            Assert.Contains(ngcs, n => n._name == "IC434" && n._DEC == "-02:27:30");
            // No name may start with NGCIC, so an IC entry such as IC434 above carries only its
            // own prefix.
            Assert.DoesNotContain(ngcs, n => n._name.StartsWith("NGCIC"));
        }

        [Fact]
        public void ObjectsWithoutMessierNumberAreNotListedUnderThePreviousMessierName()
        {
            List<Messier> messiers = Utils.EditMessierList();

            // The count of distinct names equals the full count only when no two Messier entries
            // share a name.
            Assert.Equal(messiers.Count, messiers.Select(m => m._name).Distinct().Count());
            Assert.Equal("14:03:13", messiers.Single(m => m._name == "M101")._RA);
            // NGC7293 must be found in the NGC list.
            Assert.Contains(Utils.EdtiNgcList(), n => n._name == "NGC7293");
        }

        [Fact]
        public void EveryCatalogueEntryHasCoordinatesThatGoToCanRead()
        {
            // GO TO and SYNC read RA with TimeSpan.Parse and DEC as signed dd:mm:ss.
            IEnumerable<SkyObject> all = Utils.EditStarList().Cast<SkyObject>().Concat(Utils.EditMessierList()).Concat(Utils.EdtiNgcList());

            foreach (SkyObject skyObject in all)
            {
                // TimeSpan.Parse throws on a malformed RA, which fails the test. For example,
                // "18:36:56" gives about 18.62 hours.
                Assert.InRange(TimeSpan.Parse(skyObject._RA).TotalHours, 0, 24);
                // The pattern requires an explicit sign and two-digit minutes and seconds below
                // 60, as in "+38:47:01". It does not bound the degrees.
                Assert.Matches(@"^[+-]\d{2}:[0-5]\d:[0-5]\d$", skyObject._DEC);
                // The object's name is the failure message, so the bad entry is identified.
                Assert.False(string.IsNullOrEmpty(skyObject._Constellation), skyObject._name);
            }
        }

        [Fact]
        public void NegativeDeclinationPartsGiveBackTheWholeNegativeValue()
        {
            // The sign of the degrees applies to the minutes and seconds too, also south of 0 and above -1.
            foreach (double dec in new[] { -12.5, -0.5, 38.75 })
            {
                string[] parts = Utils.ReturnDeclinationInDegree(dec);

                // The last argument compares to six decimal places, so -12.5 must come back within
                // rounding of -12.5 after passing through the three string parts.
                Assert.Equal(dec, Utils.ReturnDeclinationInDouble(parts[0], parts[1], parts[2]), 6);
            }
        }
    }
}
