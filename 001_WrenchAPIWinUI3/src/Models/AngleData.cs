using Wrench.API.WinUI3.Protocal;

namespace Wrench.API.WinUI3.Models
{
    /// <summary>
    /// Angle data points received from the device, contains additional data based on the preset configuration
    /// </summary>
    public class AngleData
    {
        /// <summary>
        /// Get the peak angle value
        /// </summary>
        public int PeakAngle { get; set; }

        /// <summary>
        /// Get the target(expected) angle degrees
        /// </summary>
        public int TargetAngle { get; set; }

        /// <summary>
        /// Get the angle degree status, based on the preset min and max angle values
        /// </summary>
        public ProtocolValues.FasteningStatus AngleResultStatus { get; set; }
    }
}
