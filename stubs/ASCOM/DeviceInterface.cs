// Stand-in for the ASCOM platform (ASCOM.DeviceInterface): the enums and rate interfaces that
// AstroMira uses. The real platform is a set of Windows COM drivers that no registry serves.
using System.Collections;

namespace ASCOM.DeviceInterface
{
    public enum TelescopeAxes
    {
        axisPrimary = 0,
        axisSecondary = 1,
        axisTertiary = 2
    }

    public enum PierSide
    {
        pierUnknown = -1,
        pierEast = 0,
        pierWest = 1
    }

    public enum SensorType
    {
        Monochrome = 0,
        Color = 1,
        RGGB = 2
    }

    /// <summary>
    /// One range of move rates of an axis, in degrees per second.
    /// </summary>
    public interface IRate
    {
        double Minimum { get; }
        double Maximum { get; }
    }

    /// <summary>
    /// The rate ranges of one axis, enumerated as IRate.
    /// </summary>
    public interface IAxisRates : IEnumerable
    {
    }
}
