/*
 * Entity for one tightening preset, with fields ordered to follow the tool's preset record as the
 * offset comments show. Torque and angle limits appear twice, once in transport form and once in
 * newton-metres or degrees, and the two copies must be kept in step when either changes. A preset
 * may belong to one WorkGroup through the nullable WorkGroupId, and each Result points back to it
 * by PresetId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ToolSync.Models
{
    public class Preset
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        /// <summary>
        /// Separate from the database-generated Id, and nothing here makes it unique, so several
        /// rows may share one PresetNumber.
        /// </summary>
        public int PresetNumber { get; set; } //number
                                              // At position 00b4 (right after the lock mode code)  and d1 addresses
        public string Name { get; set; }
        public string Job { get; set; }
        public string User { get; set; }


        /// <summary>
        /// Stored as free text, so nothing in this model limits it to the listed modes.
        /// </summary>
        public string Mode { get; set; } //(Torque / Angle /Torque then Angle/ Torque or Angle /modes_TorqueThenAngle OR Modes_TorqueAndAngle OR Modes_TorqueOrAngle)
        public string TorqueUnits { get; set; } //(N.m/ft-lb/N.cm/ft-lb)
        public string AngleUnits { get; set; } //(Deg /Rot /Seg)
                                               //Enable difficult bits for N.m and N.cm
        public byte TorqueTolerance { get; set; } //number 
        /// <summary>
        /// Both tolerances are bytes, so each ranges from 0 to 255.
        /// </summary>
        public byte AngleTolerance { get; set; } //number

        ////torques are stored suitably divided up for transport, value in d1 is already divided out
        //At ascii 00c8 - N - ToolMsgs_Torque_Snug / PresetSnugTorqueValue, 4 bytes
        public int SnugTorque { get; set; }
        //At ascii 00cc - N - ToolMsgs_Torque_min / PresetMinTorqueValue, 4 bytes
        public int MinTorque { get; set; }
        //At ascii 00d0 - N - ToolMsgs_Torque_Target / PresetTargetTorqueValue, 4 bytes
        public int TargetTorque { get; set; }
        //At ascii 00d4 - N - ToolMsgs_Torque_Max / PresetMaxTorqueValue, 4 bytes
        public int MaxTorque { get; set; }

        //At ascii 00d8 - N - ToolMsgs_Angle_Min / PresetMinAngleValue, 4 bytes
        public float MinAngle { get; set; }
        //At ascii 00dc - N - ToolMsgs_Angle_Target / PresetTargetAngleValue, 4 bytes
        public float TargetAngle { get; set; }
        //At ascii 00e0 - N - ToolMsgs_Angle_Max / PresetMaxAngleValue, 4 bytes
        public float MaxAngle { get; set; }

        ///express the same things as above but in divided out format
        //ascii 00e4 - N - 4 byte float, ToolMsgs_Torque_SnugNm / PresetSnugTorqueNmValue, 4 bytes
        public int SnugTorqueNm { get; set; }
        //At ascii 00e8 - N - ToolMsgs_Torque_minNm / PresetMinTorqueNmValue, 4 bytes
        public int MinTorqueNm { get; set; }
        //At ascii 00ec - N - ToolMsgs_Torque_TargetNm / PresetTargetTorqueNmValue, 4 bytes
        public int TargetTorqueNm { get; set; }
        //At ascii 00f0 - N - ToolMsgs_Torque_MaxNm / PresetMaxTorqueNmValue, 4 bytes
        public int MaxTorqueNm { get; set; }

        //At ascii 00f4 - N - ToolMsgs_Angle_MinDeg / PresetMinAngleDegValue, 4 bytes
        public float MinAngleDeg { get; set; }
        //At ascii 00f8 - N - ToolMsgs_Angle_TargetDeg / PresetTargetAngleDegValue, 4 bytes
        public float TargetAngleDeg { get; set; }
        //At ascii 00fc - N - ToolMsgs_Angle_MaxDeg / PresetMaxAngleDegValue, 4 bytes
        public float MaxAngleDeg { get; set; }

        //At ascii 0100 - Speed, 1 byte, value 0-100
        public byte Speed { get; set; }
        public byte Sparebyte { get; set; }


        public string Direction { get; set; } //(CW / ACW)
        /// <summary>
        /// LockMode, RelaxMode, SafeToStart and NextPreset are raw bytes; the ranges in their
        /// comments are not enforced in this model.
        /// </summary>
        public byte LockMode { get; set; } //(0 - 3)
        public byte RelaxMode { get; set; } //(Int(0–3))
        public byte SafeToStart { get; set; } //(OFF / ON)
        public byte NextPreset { get; set; } //(1– 8)
        public byte Sparebyte2 { get; set; }
        //At ascii 0116 - ToolMsgs_Torque_LSLM / PresetMinSnugValue, 4 bytes
        public int MinSnug { get; set; }
        //At ascii 011a - ToolMsgs_Torque_HSLM / PresetMaxSnugValue, 4 bytes
        public int MaxSnug { get; set; }

        /// <summary>
        /// Newton-metre forms of the snug limits, paired with MinSnug and MaxSnug in the same way
        /// the other torque fields are paired.
        /// </summary>
        public int MinSnugNM { get; set; }

        public int MaxSnugNM { get; set; }

        /// <summary>
        /// Plain counters stored with the preset; nothing in this model updates them.
        /// </summary>
        public int Count { get; set; }
        public int Counted { get; set; }

        /// <summary>
        /// Nullable, so a preset can exist outside any work group; WorkGroup.Presets is the other
        /// end of this link.
        /// </summary>
        public int? WorkGroupId { get; set; }
        public WorkGroup WorkGroup { get; set; }

    }
}
