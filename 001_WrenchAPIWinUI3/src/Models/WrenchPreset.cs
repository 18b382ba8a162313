using Wrench.API.WinUI3.Protocal;

namespace Wrench.API.WinUI3.Models
{
    /// <summary>
    /// Preset model containing both torque and angle range
    /// </summary>
    public class WrenchPreset
    {
        /// <summary>
        /// Get the unique ID of the preset
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// Get the type of preset (Type1/Type1.1/Type3)
        /// </summary>
        public ProtocolValues.PresetType PresetType { get; set; }
        /// <summary>
        /// Get the name of the preset
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Get the minimum torque - the bottom range value
        /// </summary>
        public double MinTorque { get; set; }
        /// <summary>
        /// Get the maximum torque - the upper range value
        /// </summary>
        public double MaxTorque { get; set; }
        /// <summary>
        /// Get the minimum prevailing torque - the bottom range value, mostly used in Type1.1 presets
        /// </summary>
        public double MinPrevailingTorque { get; set; }
        /// <summary>
        /// Get the maximum prevailing torque - the upper range value, mostly used in Type1.1 presets
        /// </summary>
        public double MaxPrevailingTorque { get; set; }
        /// <summary>
        /// Get the target torque to be set
        /// </summary>
        public double TargetTorque { get; set; }
        /// <summary>
        /// Get the minimum angle - the bottom range value, mostly used in Type3 presets
        /// </summary>
        public int MinAngle { get; set; }
        /// <summary>
        /// Get the maximum angle - the upper range value, mostly used in Type3 presets
        /// </summary>
        public int MaxAngle { get; set; }
        /// <summary>
        /// Get the target angle value
        /// </summary>
        public int TargetAngle { get; set; }
        /// <summary>
        /// Get the batch size of the preset
        /// </summary>
        public int BatchSize { get; set; }
        /// <summary>
        /// Get the unit to be used in this preset for torque
        /// </summary>
        public ProtocolValues.Units Unit { get; set; }
        /// <summary>
        /// Get the head length (HL) to be used in this preset for torque
        /// </summary>
        public double HeadLength { get; set; }
        /// <summary>
        /// Get if this preset use the preset's HL or the default HL set in the device
        /// </summary>
        public bool UsePresetHeadLength { get; set; }
        /// <summary>
        /// Get if this preset is a batched fastening
        /// </summary>
        public bool IsBatched { get; set; }

        /// <summary>
        /// Torque direction, this value can be configured to wrench to either Direction plus Lock or Direction minus Unlock
        /// Available in newer hardware
        /// </summary>
        public ProtocolValues.PresetDirectionAndLock DirectionAndLock { get; set; }
    }
}
