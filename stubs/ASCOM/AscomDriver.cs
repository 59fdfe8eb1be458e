// Stand-in for the ASCOM platform (ASCOM.DriverAccess): the base of every device, and the
// simulated focuser and filter wheel. There is no COM chooser here: Choose returns the id it is
// given, or the stand-in's own id when it is empty.
using System;

namespace ASCOM.DriverAccess
{
    public class AscomDriver : IDisposable
    {
        protected readonly string driverId;

        public AscomDriver(string driverId)
        {
            this.driverId = driverId;
        }

        public virtual bool Connected { get; set; }

        public string Name
        {
            get { return driverId; }
        }

        public void Dispose()
        {
            Connected = false;
        }

        protected static string ChooseId(string lastId, string ownId)
        {
            return string.IsNullOrEmpty(lastId) ? ownId : lastId;
        }
    }

    /// <summary>
    /// A focuser that reaches each position it is sent to at once, within 0..MaxStep.
    /// </summary>
    public class Focuser : AscomDriver
    {
        private int position = 25000;

        public Focuser(string focuserId) : base(focuserId)
        {
        }

        public static string Choose(string focuserId)
        {
            return ChooseId(focuserId, "AstroMira.Stub.Focuser");
        }

        public int MaxStep
        {
            get { return 50000; }
        }

        public int Position
        {
            get { return position; }
        }

        /// <summary>
        /// Never moving: each Move has reached its position when it returns.
        /// </summary>
        public bool IsMoving
        {
            get { return false; }
        }

        public void Move(int value)
        {
            position = Math.Max(0, Math.Min(MaxStep, value));
        }

        public void Halt()
        {
        }
    }

    public class FilterWheel : AscomDriver
    {
        public FilterWheel(string filterWheelId) : base(filterWheelId)
        {
        }

        public static string Choose(string filterWheelId)
        {
            return ChooseId(filterWheelId, "AstroMira.Stub.FilterWheel");
        }

        public string[] Names { get; } = { "L", "R", "G", "B", "Ha" };

        public short Position { get; set; }
    }
}
