/*
 * Connects the mount picked with Telescope.Choose. It checks that Utils.EditSpeeds lists, for each
 * axis, the distinct nonzero ends of that axis's rates in ascending order, and that the RA and DEC
 * lists differ.
 */
using System.Collections.Generic;
using System.Linq;
using ASCOM.DeviceInterface;
using ASCOM.DriverAccess;
using ASTROMIRA_WPF;
using Xunit;

namespace AstroMira.Tests
{
    public class MountSpeedTests
    {
        [Fact]
        public void ConnectListsEachRateEndOnceWithoutZeroInAscendingOrder()
        {
            // As buttonConnectMount_Click fills the speed list of a connected mount.
            Telescope mount = new Telescope(Telescope.Choose(""));
            mount.Connected = true;

            List<double> speedsRA = Utils.EditSpeeds(mount, "RA");
            List<double> speedsDEC = Utils.EditSpeeds(mount, "DEC");

            Assert.Equal(RateEnds(mount.AxisRates(TelescopeAxes.axisPrimary)), speedsRA);
            Assert.Equal(RateEnds(mount.AxisRates(TelescopeAxes.axisSecondary)), speedsDEC);
            Assert.NotEqual(speedsRA, speedsDEC);
        }

        private static List<double> RateEnds(IAxisRates rates)
        {
            // For rates 0 to 1 and 0.5 to 2, this gives 0.5, 1, 2: zero is dropped and a repeated
            // end appears once.
            return rates.Cast<IRate>()
                .SelectMany(r => new[] { r.Minimum, r.Maximum })
                .Where(v => v != 0)
                .Distinct()
                .OrderBy(v => v)
                .ToList();
        }
    }
}
