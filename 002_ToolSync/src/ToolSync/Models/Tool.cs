/*
 * Plain data about one tool: identity, firmware versions, capacity, link type and calibration
 * schedule. CalibrationDate always holds a value, defaulting to DateTime.MinValue, while
 * NextCalibrationDate is nullable and can be left empty.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ToolSync.Models
{
    public class Tool
    {
        public string SerialNumber { get; set; }
        public string PartNumber { get; set; }
        public string Type { get; set; }
        public string BluetoothName { get; set; }
        public string DisplayFirmwareVersion { get; set; }
        public string MotorFirmwareVersion { get; set; }
        public int Capacity { get; set; }
        public string Units { get; set; }
        public string CommsType { get; set; }
        public DateTime CalibrationDate { get; set; }
        public int CalibrationInterval { get; set; }
        public DateTime? NextCalibrationDate { get; set; } 
    }
}
