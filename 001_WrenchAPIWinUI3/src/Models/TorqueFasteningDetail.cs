using Wrench.API.WinUI3.Bluetooth;
using Wrench.API.WinUI3.Protocal;

namespace Wrench.API.WinUI3.Models
{
    /// <summary>
    /// Fastening operation data as received from the wrench
    /// </summary>
    public class TorqueFasteningDetail
    {
        /// <summary>
        /// Get the date time object of the received fastening result
        /// </summary>
        public DateTime CreatedDateTime { get; set; }

        /// <summary>
        /// Get the description of the preset used to fasten this result
        /// </summary>
        public string PresetID { get; set; }

        /// <summary>
        /// Get the type of preset used to fasten this result
        /// </summary>
        public ProtocolValues.PresetType PresetType { get; set; }

        /// <summary>
        /// Get the target torque set on the wrench
        /// </summary>
        public double TargetTorque { get; set; }

        /// <summary>
        /// Get the peak torque
        /// </summary>
        public double PeakTorque { get; set; }

        /// <summary>
        /// Get the target torque unit as received from the wrench
        /// </summary>
        public ProtocolValues.Units TorqueUnit { get; set; }

        /// <summary>
        /// Get the torque status which shows whether the operation was underrun/overrun/barely etc
        /// </summary>
        public ProtocolValues.FasteningStatus TorqueResultStatus { get; set; }

        /// <summary>
        /// Get the target angle as set on the wrench
        /// </summary>
        public int TargetAngle { get; set; }

        /// <summary>
        /// Get the angle peak value
        /// </summary>
        public int PeakAngle { get; set; }

        /// <summary>
        /// Get angle degree status, used in referenced fastenings Type III
        /// </summary>
        public ProtocolValues.FasteningStatus AngleResultStatus { get; set; }

        /// <summary>
        /// Get the final result status based on underrun/overrun/barely etc
        /// </summary>
        public ProtocolValues.FasteningStatus FinalResultStatus { get; set; }

        /// <summary>
        /// Get the cycle count value of this fastening
        /// </summary>
        public int CycleCount { get; set; }

        /// <summary>
        /// Get the preset direction of this fastening (CW/CCW)
        /// </summary>
        public ProtocolValues.PresetDirection PresetDirection { get; set; }

        /// <summary>
        /// Get the batch count value of this fastening
        /// </summary>
        public int BatchCount { get; set; }

        /// <summary>
        /// Get if this is the last record in the fastening history 
        /// </summary>
        public bool IsLastRecord { get; set; } = true;

        /// <summary>
        /// Get the device which is used to fasten this fastening. Useful mostly in referenced fastenings.
        /// </summary>
        public BluetoothDetail? ActiveBluetoothDetail { get; set; }
    }
}
