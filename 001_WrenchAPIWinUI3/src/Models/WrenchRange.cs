using Wrench.API.WinUI3.Protocal;

namespace Wrench.API.WinUI3.Models
{
    /// <summary>
    /// Torque range model containing the upper and bottom range value
    /// </summary>
    public class WrenchRange
    {
        /// <summary>
        /// Get the minimum torque in the unit below
        /// </summary>
        public double MinTorque { get; set; }

        /// <summary>
        /// Get the maximum torque in the unit below
        /// </summary>
        public double MaxTorque { get; set; }

        /// <summary>
        /// Get the unit of the min and max torque received/calculated
        /// </summary>
        public ProtocolValues.Units NativeUnit { get; set; }
    }
}
