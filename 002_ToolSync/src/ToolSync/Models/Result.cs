/*
 * Entity Framework Core models for tightening data. Result is one tightening with its final torque
 * and angle, its pass flags and a copy of the preset's name, job, user, mode and targets.
 * ResultGraph rows are time samples linked back by ResultId, and TorqueReport is a separate flat
 * record. The copied preset fields are their own columns, so they stay as written even if the
 * linked Preset is later edited. ResultStatistics reads FinalTorque and PresetTargetTorque from
 * Result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Windows.Controls;
using ToolSync.Commands;
using ToolSync.Models;
using ToolSync.ViewModels;

namespace ToolSync.Models
{
    public class Result : INotifyPropertyChanged
    {
        private string comments;

        /// <summary>
        /// The database assigns the ID on insert, so new rows leave it at 0.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }
        public string SerialNumber { get; set; }
        public string Title { get; set; }
        public byte Marker { get; set; }

        public byte Flags { get; set; }

        public ushort Version { get; set; } //(0-65535)

        public bool TorquePass { get; set; }
        public bool AnglePass { get; set; }

        public DateTime TimeStamp { get; set; }
        public string Direction { get; set; } //default0, 0 for cw, 1 for ACW
        public string TorqueUnits { get; set; } //default nm, nm = torqueunits =0
        public string AngleUnits { get; set; } // default degrees, degrees = 0 angleunits 
        /// <summary>
        /// Unsigned 16-bit, so values run from 0 to 65535 in the units named by TorqueUnits.
        /// </summary>
        public ushort FinalTorque { get; set; }
        public ushort FinalAngle { get; set; }
        public byte ErrorCode { get; set; } //in d5, IF this isnt 0, id be worried.
        public byte BatchCount { get; set; }

        public int MosfetTemp { get; set; }

        //navigation property
        public List<ResultGraph> ResultGraphs { get; set; }

        /// <summary>
        /// PresetId is not nullable, so by EF Core convention the link to Preset is required and
        /// each result needs a matching preset row.
        /// </summary>
        public int PresetId { get; set; }
        public Preset Preset { get; set; }
        public string PresetName { get; set; }
        public string PresetJob { get; set; }
        public string PresetUser { get; set; }
        public string PresetMode { get; set; }
        /// <summary>
        /// ResultStatistics uses a target only when this value is identical across every result it
        /// is given.
        /// </summary>
        public int PresetTargetTorque { get; set; }
        public float PresetTargetAngle { get; set; }

        /// <summary>
        /// The setter skips both the assignment and the notification when the value is unchanged.
        /// </summary>
        public string Comments
        {
            get => comments;
            set
            {
                if (comments != value)
                {
                    comments = value;
                    OnPropertyChanged(nameof(Comments));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

     /// <summary>
     /// Holds no foreign key and no navigation property, so it stands apart from Result and Preset;
     /// its PresetID is plain text.
     /// </summary>
     public class TorqueReport
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public DateTime TimeStamp { get; set; }
        public string PresetID { get; set; }
        public string Mode { get; set; }

        public double TargetTorque { get; set; }
        public double PeakTorque { get; set; }
        public string TorqueUnit { get; set; }
        public bool TorquePass { get; set; }

        public double TargetAngle { get; set; }
        public double PeakAngle { get; set; }
        public bool AnglePass { get; set; }

        public bool FinalPass { get; set; }
        public int CycleCount { get; set; }
        public string Direction { get; set; }
        public int BatchCount { get; set; }
    }

    /// <summary>
    /// Each row holds torque, angle and temperature readings at one ElapsedTime.
    /// </summary>
    public class ResultGraph
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }
        public string SerialNumber { get; set; }
        public string Title { get; set; }
        public int M { get; set; }
        public int ElapsedTime { get; set; }
        public int ErrorCode { get; set; }
        public double TorqueNm { get; set; }
        public double AngleDeg { get; set; }
        public double MotorTemp { get; set; }
        public double MosfetTemp { get; set; }
        public double MCUTemp { get; set; }

        // Foreign key to link with Result
        public int? ResultId { get; set; }
        /// <summary>
        /// ResultId is nullable, so a sample row may exist without a parent; together with
        /// Result.ResultGraphs it forms a one-to-many link by EF Core convention.
        /// </summary>
        public Result Result { get; set; }
    }
}
