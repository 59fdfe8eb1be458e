// Stand-in for the ASCOM platform (ASCOM.DriverAccess.Telescope): a simulated mount whose state
// answers what it was told. Slews and syncs reach their coordinates at once; MoveAxis moves an
// axis at the given rate, in degrees per second, until it is called again with 0.
using System;
using System.Collections;
using System.Collections.Generic;
using ASCOM.DeviceInterface;

namespace ASCOM.DriverAccess
{
    public class Telescope : AscomDriver
    {
        private const double SiderealRate = 0.0041781;

        private double rightAscension;
        private double declination = 90;
        private readonly double[] movingRates = new double[2];
        private DateTime lastMove = DateTime.Now;

        public Telescope(string telescopeId) : base(telescopeId)
        {
        }

        public static string Choose(string telescopeId)
        {
            return ChooseId(telescopeId, "AstroMira.Stub.Telescope");
        }

        public double RightAscension
        {
            get { ApplyMoves(); return rightAscension; }
        }

        public double Declination
        {
            get { ApplyMoves(); return declination; }
        }

        public bool Tracking { get; set; }

        public bool AtPark { get; private set; }

        public bool Slewing
        {
            get { return movingRates[0] != 0 || movingRates[1] != 0; }
        }

        public bool CanSetPierSide
        {
            get { return true; }
        }

        public PierSide SideOfPier { get; set; } = PierSide.pierEast;

        public double TargetRightAscension { get; set; }

        public double TargetDeclination { get; set; }

        public void Park()
        {
            AbortSlew();
            Tracking = false;
            AtPark = true;
        }

        public void Unpark()
        {
            AtPark = false;
        }

        /// <summary>
        /// Slews here do not require Tracking to be on, whereas ASCOM mounts raise an error on a
        /// slew while Tracking is false.
        /// </summary>
        public void SlewToCoordinates(double rightAscension, double declination)
        {
            SyncToCoordinates(rightAscension, declination);
        }

        public void SlewToCoordinatesAsync(double rightAscension, double declination)
        {
            SyncToCoordinates(rightAscension, declination);
        }

        public void SlewToTargetAsync()
        {
            SyncToCoordinates(TargetRightAscension, TargetDeclination);
        }

        public void SyncToTarget()
        {
            SyncToCoordinates(TargetRightAscension, TargetDeclination);
        }

        public void SyncToCoordinates(double rightAscension, double declination)
        {
            CheckCanMove();
            AbortSlew();
            this.rightAscension = rightAscension;
            this.declination = declination;
        }

        public void AbortSlew()
        {
            ApplyMoves();
            movingRates[0] = 0;
            movingRates[1] = 0;
        }

        /// <summary>
        /// Any rate is accepted; ASCOM drivers throw InvalidValueException for a rate outside the
        /// ranges that AxisRates lists.
        /// </summary>
        public void MoveAxis(TelescopeAxes axis, double rate)
        {
            CheckCanMove();
            ApplyMoves();
            movingRates[(int)axis] = rate;
        }

        public IAxisRates AxisRates(TelescopeAxes axis)
        {
            // Fastest range first, as a driver may list them; the slowest starts at 0.
            double fastest = axis == TelescopeAxes.axisPrimary ? 3.0 : 2.0;
            return new AxisRateList(new Rate(0.5, fastest), new Rate(SiderealRate, 0.5), new Rate(0, SiderealRate));
        }

        private void CheckCanMove()
        {
            if (!Connected)
            {
                // ASCOM drivers throw NotConnectedException here instead of
                // InvalidOperationException.
                throw new InvalidOperationException("The mount is not connected");
            }
            if (AtPark)
            {
                throw new InvalidOperationException("The mount is parked");
            }
        }

        private void ApplyMoves()
        {
            DateTime now = DateTime.Now;
            double seconds = (now - lastMove).TotalSeconds;
            lastMove = now;
            rightAscension = ((rightAscension + movingRates[0] * seconds / 15) % 24 + 24) % 24;
            declination = Math.Max(-90, Math.Min(90, declination + movingRates[1] * seconds));
        }

        private class Rate : IRate
        {
            public Rate(double minimum, double maximum)
            {
                Minimum = minimum;
                Maximum = maximum;
            }

            public double Minimum { get; }

            public double Maximum { get; }
        }

        private class AxisRateList : IAxisRates
        {
            private readonly List<IRate> rates;

            public AxisRateList(params IRate[] rates)
            {
                this.rates = new List<IRate>(rates);
            }

            public IEnumerator GetEnumerator()
            {
                return rates.GetEnumerator();
            }
        }
    }
}
