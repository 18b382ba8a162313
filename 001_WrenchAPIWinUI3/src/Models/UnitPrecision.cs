using Wrench.API.WinUI3.Protocal;

namespace Wrench.API.WinUI3.Models
{
    /// <summary>
    /// Unit precision is a combination of Unit and Precision 
    /// to change the unit and the precision for either Torque or Angle
    /// </summary>
    public class UnitPrecision
    {
        /// <summary>
        /// Gets the unit to set in the device
        /// </summary>
        public ProtocolValues.Units Unit { get; set; }

        /// <summary>
        /// Get the precision to be set on the device
        /// </summary>
        public ProtocolValues.Precision Precision { get; set; }
    }
}
