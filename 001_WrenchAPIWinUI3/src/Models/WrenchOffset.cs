namespace Wrench.API.WinUI3.Models
{
    /// <summary>
    /// Offset for the torque sensor. Wrench currently supports only non-zero offset to the torque sensor.
    /// </summary>
    public class WrenchOffset
    {
        /// <summary>
        /// Returns the current offset set for the torque sensor
        /// </summary>
        public int CurrentOffset { get; set; }
        /// <summary>
        /// Returns the default offset set for the torque senosr
        /// </summary>
        public int DefaultOffset { get; set; }
    }
}
