namespace Wrench.API.WinUI3.Models
{
    /// <summary>
    /// Calibration cycle options is for changing/fetching the remaining cycle count after which warning and lock would be shown to the user.
    /// After this countdown expires, the wrench would start showing red warnings and lock out operation.
    /// In order to unlock, the wrench's RTC needs to be synced
    /// </summary>
    public class CalibrationCycleOption
    {
        /// <summary>
        /// Get or set the warning count on the wrench
        /// </summary>
        public int WarningCount { get; set; } = 0;
        /// <summary>
        /// Get or set the lock count on the wrench
        /// </summary>
        public int LockCount { get; set; } = 0;
    }
}
