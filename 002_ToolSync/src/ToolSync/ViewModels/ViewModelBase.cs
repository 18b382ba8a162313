/*
 * Holds the state and helpers shared by every view model: a serial-port service whose incoming
 * text builds up in ReceivedData, static facts about the connected tool, and parsers and encoders
 * for the tool's replies. Each command method clears ReceivedData, sends a text command, waits a
 * fixed delay and then reads whatever has arrived, so a reply must be complete within that delay.
 * GetToolDetailsAsync should run before ParseResults, because results take their serial number
 * from the static SerialNumber it sets. ParseResults decodes a fixed-offset hex record, passes its
 * tail to ParsePreset and saves that preset through the work-group repository. ConvertPreset
 * writes the same preset layout back out, and ConvertPresetToWrenchPreset maps a preset onto the
 * protocol library's type. Parser failures are written to errorlog.txt by LogException rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Services;
using Wrench.API.WinUI3.Bluetooth;
using Wrench.API.WinUI3.Models;
using Wrench.API.WinUI3.Protocal;

namespace ToolSync.ViewModels;

/// <summary>
/// Provides a base implementation of the INotifyPropertyChanged interface and common members for view models in the
/// application.
/// </summary>
/// <remarks>ViewModelBase serves as a foundation for implementing Model-View-ViewModel (MVVM) patterns in UI
/// frameworks that support data binding. It implements property change notification and exposes common bindable
/// properties such as SerialNumber, IsBLEConnected, and ReceivedData. It is typically subclassed to create specific view models
/// for user interface elements.</remarks>
public class ViewModelBase : INotifyPropertyChanged
{
    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    /// <remarks>Subscribe to this event to be notified when a property on the current object is changed.
    /// This is commonly used to support data binding and respond to updates in the UI or model.
    /// The event provides the name of the property that changed.
    /// </remarks>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Serial Number property, used to bind the serial number from the TG
    /// </summary>
    public static string SerialNumber { get; set; } = string.Empty;

    /// <summary>
    /// These static properties are shared by every view model instance. ParseToolDetails fills
    /// IsAdvanced, DisplayVersion, MotorVersion and Capacity, GetResultCountAsync fills
    /// ResultCount, and the constructor fills SoftwareVersion, so the last tool read or view model
    /// built sets them for the whole application.
    /// </summary>
    public static bool IsAdvanced { get; set; } = false;

    public static String? SoftwareVersion { get; set; }

    public static String DisplayVersion { get; set; } = string.Empty;

    public static String MotorVersion { get; set; } = string.Empty;

    public static int ResultCount { get; set; } = 0;

    public static String? ToolDetails { get; set; }

    public static int Capacity { get; set; } = 0;

    /// <summary>
    /// Read from the Bluetooth singleton on every get. This class never raises PropertyChanged for
    /// it, so a binding only sees a change when something else raises a notification.
    /// </summary>
    public bool IsBLEConnected => BluetoothConnectionService.Instance.IsBLEConnected;

    /// <summary>
    /// The serial link to the tool. The constructor subscribes to its DataReceived event, so every
    /// chunk the tool sends is appended to ReceivedData.
    /// </summary>
    protected ISerialPortService _serialPortService;

    /// <summary>
    /// Each instance creates its own DatabaseContext, and the repositories built in the constructor
    /// share that one context.
    /// </summary>
    private DatabaseContext _dbContext;
    private ResultRepository _resultRepository;
    private WorkGroupRepository _workGroupRepository;
    private WrenchPresetManager _wrenchPresetManager;

    private string? _receivedData;

    /// <summary>
    /// Receive buffer for the current command. SerialPortService_DataReceived appends to it, and
    /// the command methods set it to empty before sending and read it after a delay. The setter
    /// raises PropertyChanged only when the text actually changes.
    /// </summary>
    public string ReceivedData
    {
        get
        {
            return _receivedData;
        }
        set
        {
            if (_receivedData != value)
            {
                _receivedData = value;
                OnPropertyChanged(nameof(ReceivedData));
            }
        }
    }

    /// <summary>
    /// Subscribes to the port before anything is sent, so no reply is lost, then builds the
    /// database context and the repositories that ParseResults uses.
    /// </summary>
    public ViewModelBase(ISerialPortService serialPortService)
    {
        _serialPortService = serialPortService;
        _serialPortService.DataReceived += SerialPortService_DataReceived;
        _dbContext = new DatabaseContext();
        _resultRepository = new ResultRepository(_dbContext);
        _workGroupRepository = new WorkGroupRepository(_dbContext);

        // GetType() returns the concrete subclass, so the version comes from the assembly that
        // defines the derived view model.
        SoftwareVersion = GetType().Assembly.GetName().Version?.ToString();
    }

    /// <summary>
    /// GetResultCountAsync
    /// </summary>
    public async Task GetResultCountAsync()
    {
        // Cleared before sending so that the reply is not mixed with earlier text. Anything that
        // arrives after the 100 ms wait stays in the buffer until the next command clears it.
        ReceivedData = string.Empty;
        if (_serialPortService == null || !_serialPortService.IsConnected)
        {
            return;
        }
        _serialPortService.SendData("RS:RESULTCOUNT");
        await Task.Delay(100);
        string result = ReceivedData.Trim('\0');
        // A failed parse leaves resultCount at 0, so ResultCount becomes 0 rather than keeping its
        // old value. For example, a reply of "42\0\0" trims to "42" and gives 42. int.TryParse
        // also accepts surrounding whitespace such as "\r\n".
        int.TryParse(result, out int resultCount);
        ResultCount = resultCount;
    }

    /// <summary>
    /// Sends RS:FACTORY and passes the trimmed multi-line reply to ParseToolDetails. The opening
    /// 100 ms wait comes before the buffer is cleared, so a reply still arriving from an earlier
    /// command is discarded.
    /// </summary>
    public async Task GetToolDetailsAsync()
    {
        await Task.Delay(100);
        ReceivedData = string.Empty;
        if (_serialPortService == null || !_serialPortService.IsConnected)
        {
            return;

        }
        _serialPortService.SendData("RS:FACTORY");
        await Task.Delay(100);
        ToolDetails = ReceivedData.Trim();
        ParseToolDetails(ToolDetails);
    }

    private void ParseToolDetails(string toolDetails)
    {
        // Each line is expected as "label: value". The value is everything after the first colon.
        // A line with no colon gives IndexOf −1, which becomes 0, so the whole line is used.
        string[] strings = toolDetails.Split('\n');
        char delimiter = ':';

        // A reply with fewer than 8 lines leaves all the static tool properties unchanged.
        if (strings.Length < 8)
        {
            return;
        }

        // Extract serial number
        string serialNumber = strings[0].Substring(strings[0].IndexOf(delimiter) + 1).Trim();

        // Extract type
        bool isAdvanced = strings[3].Substring(strings[3].IndexOf(delimiter) + 1).Trim() == "A";

        // Extract display firmware version
        string displayFirmware = strings[5].Substring(strings[5].IndexOf(delimiter) + 1).Trim();

        // Extract motor firmware version
        string motorFirmware = strings[6].Substring(strings[6].IndexOf(delimiter) + 1).Trim();

        string capacity = strings[7].Substring(strings[7].IndexOf(delimiter) + 1).Trim();

        SerialNumber = serialNumber;
        IsAdvanced = isAdvanced;
        DisplayVersion = displayFirmware;
        MotorVersion = motorFirmware;
        // Int32.Parse throws FormatException on a non-numeric capacity, and the exception reaches
        // the caller of GetToolDetailsAsync. By then the other four statics have already been
        // assigned.
        Capacity = Int32.Parse(capacity);

    }

    public Tool ParseToolInformation(string toolInfo)
    {
        Tool tool = new Tool();

        string[] strings = toolInfo.Split('\n');
        char delimiter = ':';

        // Serial Number
        tool.SerialNumber = strings[0].Substring(strings[0].IndexOf(delimiter) + 1).Trim();

        // Part Number
        tool.PartNumber = strings[1].Substring(strings[1].IndexOf(delimiter) + 1).Trim();

        // Type
        string typeString = strings[3].Substring(strings[3].IndexOf(delimiter) + 1).Trim();
        // A type other than "A" or "S" leaves tool.Type unset.
        if (typeString == "A")
        {
            tool.Type = "Advanced";
        }
        else if (typeString == "S")
        {
            tool.Type = "Standard";
        }

        // Bluetooth Name
        tool.BluetoothName = strings[4].Substring(strings[4].IndexOf(delimiter) + 1).Trim();

        // Display Firmware Version
        tool.DisplayFirmwareVersion = strings[5].Substring(strings[5].IndexOf(delimiter) + 1).Trim();

        // Motor Firmware Version
        tool.MotorFirmwareVersion = strings[6].Substring(strings[6].IndexOf(delimiter) + 1).Trim();

        // Units
        int newUnits = Int32.Parse(strings[8].Substring(strings[8].IndexOf(delimiter) + 1).Trim());
        tool.Units = newUnits switch
        {
            0 => "N⋅m",
            1 => "ft⋅lb",
            2 => "lbf⋅ft",
            _ => "Kgf-m",
        };

        // Capacity
        int rawCapacity = Int32.Parse(strings[7].Substring(strings[7].IndexOf(delimiter) + 1).Trim());
        // Converts the capacity from N⋅m into the tool's unit and truncates it. For example, 200
        // with units 1 gives 200 × 0.737562 = 147.5, stored as 147. Units 0 keeps 200, and other
        // codes use × 0.101972.
        switch (newUnits)
        {
            case 0:
                tool.Capacity = rawCapacity;
                break;
            case 1:
                tool.Capacity = (int)(rawCapacity * 0.737562);
                break;
            case 2:
                tool.Capacity = (int)(rawCapacity * 0.737562);
                break;
            default:
                tool.Capacity = (int)(rawCapacity * 0.101972);
                break;
        }

        // CommsType
        int newComms = Int32.Parse(strings[10].Substring(strings[10].IndexOf(delimiter) + 1).Trim());
        // Comms codes outside 0 to 3 are shown as "No Comms", the same as code 0.
        tool.CommsType = newComms switch
        {
            0 => "No Comms",
            1 => "Bluetooth",
            2 => "Zigbee",
            3 => "Bluetooth Low Energy",
            _ => "No Comms",
        };

        // Calibration Date
        string calibrationDate = strings[13].Substring(strings[13].IndexOf(delimiter) + 1).Trim();
        // The text "00/00/00" means there is no calibration date, and CalibrationDate is left
        // unset. Any other value is parsed with the machine's current culture and throws
        // FormatException if it does not match that culture.
        if (calibrationDate != "00/00/00")
        {
            // Calibration Date
            tool.CalibrationDate = DateTime.Parse(calibrationDate, CultureInfo.CurrentCulture);
        }

        // Calibration Interval
        tool.CalibrationInterval = Int32.Parse(strings[17].Substring(strings[17].IndexOf(delimiter) + 6).Trim());

        return tool;
    }


    /// <summary>
    /// Parses the result 
    /// </summary>
    public Result ParseResults(string data)
    {
        // The serial number comes from the static set by the last ParseToolDetails, not from the
        // record itself.
        Result result = new Result { SerialNumber = SerialNumber };
        string[] lines = data.Replace("\0", string.Empty).Split('\n');

        // A reply without a record line returns a Result that carries only the serial number.
        if (lines.Length < 2)
        {
            return result;
        }
        else
        {
            string title = lines[0].Trim();
            // The title is renumbered only when it has exactly two space-separated parts and the
            // second part is an integer. For example, "Result 0" becomes "Result 1". Any other
            // title is kept as sent.
            if (title.Contains("Result"))
            {
                string[] parts = title.Split(' ');
                if (parts.Length == 2 && int.TryParse(parts[1], out int resultNumber))
                {
                    title = $"Result {resultNumber + 1}";
                }
            }
            result.Title = title;
            string hexLine = lines[1].Trim();
            // 46 hex characters are the 23 bytes read below, at offsets 0 to 45. A shorter record
            // returns a Result with only the title and serial number.
            if (hexLine.Length < 46)
            {
                return result;
            }
            else
            {
                try
                {
                    var span = hexLine.AsSpan();
                    // Each field is two hex characters, one byte, at a fixed character offset.
                    // Offsets 4 to 7 are read here but not stored on the result.
                    result.Marker = Convert.ToByte(span.Slice(0, 2).ToString(), 16);
                    result.Flags = Convert.ToByte(span.Slice(2, 2).ToString(), 16);

                    // byte 1
                    var overtorquedByte = Convert.ToByte(span.Slice(4, 2).ToString(), 16);
                    var retightenByte = Convert.ToByte(span.Slice(6, 2).ToString(), 16);

                    // byte 2
                    result.TorquePass = span.Slice(8, 2).ToString() == "01";
                    result.AnglePass = span.Slice(10, 2).ToString() == "01";

                    var hours = Convert.ToInt32(span.Slice(12, 2).ToString(), 16);
                    var minutes = Convert.ToInt32(span.Slice(14, 2).ToString(), 16);
                    var seconds = Convert.ToInt32(span.Slice(16, 2).ToString(), 16);
                    var day = Convert.ToInt32(span.Slice(18, 2).ToString(), 16);
                    var month = Convert.ToInt32(span.Slice(20, 2).ToString(), 16);
                    var year = Convert.ToInt32(span.Slice(22, 2).ToString(), 16);
                    // The year byte is taken as an offset from 2000. For example, hex 18 is 24,
                    // which gives 2024.
                    year = 2000 + year; // Assuming the year is represented as 2-digit, convert to 20XX.

                    // An impossible date, such as month 0, throws ArgumentOutOfRangeException. The
                    // catch below logs it and returns the result with only the fields set so far.
                    result.TimeStamp = new DateTime(year, month, day, hours, minutes, seconds);

                    // Only "00" means CW, and every other byte is shown as CCW.
                    result.Direction = span.Slice(24, 2).ToString() == "00" ? "CW" : "CCW";

                    // byte 4
                    string torqueUnitsString = span.Slice(26, 2).ToString();
                    result.TorqueUnits = torqueUnitsString switch
                    {
                        "00" => "N⋅m",
                        "01" => "ft⋅lb",
                        "02" => "lbf⋅ft",
                        _ => "Kgf-m",
                    };
                    result.AngleUnits = span.Slice(28, 2).ToString() == "00" ? "Degrees" : "Turns";

                    // Two bytes are combined low byte first on a little-endian host. For example,
                    // "E8" then "03" gives 0x03E8 = 1000. The raw value is in N⋅m and is converted
                    // below.
                    result.FinalTorque = BitConverter.ToUInt16(new byte[] { Convert.ToByte(span.Slice(30, 2).ToString(), 16), Convert.ToByte(span.Slice(32, 2).ToString(), 16) }, 0);

                    // Convert and round the result from Nm to other units
                    switch (result.TorqueUnits)
                    {
                        case "N⋅m":
                            break;
                        case "ft⋅lb":
                            // For example, a raw 100 in ft⋅lb becomes Math.Round(73.7562) = 74.
                            // The rounded value is cast back to ushort. N⋅m values are left
                            // unchanged.
                            double convertedValue = Math.Round(result.FinalTorque * 0.737562);
                            result.FinalTorque = (ushort)convertedValue;
                            break;
                        case "lbf⋅ft":
                            double convertedValuetwo = Math.Round(result.FinalTorque * 0.737562);
                            result.FinalTorque = (ushort)convertedValuetwo;
                            break;
                        case "Kgf-m":
                            double convertedValuethree = Math.Round(result.FinalTorque * 0.101972);
                            result.FinalTorque = (ushort)convertedValuethree;
                            break;

                    }
                    result.FinalAngle = BitConverter.ToUInt16(new byte[] { Convert.ToByte(span.Slice(34, 2).ToString(), 16), Convert.ToByte(span.Slice(36, 2).ToString(), 16) }, 0);

                    // byte 6
                    result.ErrorCode = Convert.ToByte(span.Slice(38, 2).ToString(), 16);

                    // byte 7
                    result.BatchCount = Convert.ToByte(span.Slice(40, 2).ToString(), 16);
                    // Uses the same low-byte-first layout as FinalTorque, with no unit conversion.
                    result.MosfetTemp = BitConverter.ToUInt16(new byte[] { Convert.ToByte(span.Slice(42, 2).ToString(), 16), Convert.ToByte(span.Slice(44, 2).ToString(), 16) }, 0);

                    // The embedded preset starts at character 58. ParsePreset needs at least 198
                    // characters from there, so the record line must be at least 256 characters
                    // long. A record between 46 and 57 characters makes this slice throw. Both
                    // failures end in the catch below.
                    var presetData = span[58..];
                    Preset preset = ParsePreset(presetData.ToString());
                    result.PresetName = preset.Name;
                    result.PresetJob = preset.Job;
                    result.PresetUser = preset.User;
                    result.PresetMode = preset.Mode;
                    result.PresetTargetTorque = preset.TargetTorque;
                    result.PresetTargetAngle = preset.TargetAngle;

                    // The preset must be stored before the lookup so that the lookup finds it. The
                    // stored row's Id then links the result to that preset.
                    _workGroupRepository.AddOrUpdatePreset(preset);

                    Preset foundPreset = _workGroupRepository.GetPresetByDetails(preset.Name, preset.Job, preset.User);
                    result.PresetId = foundPreset.Id;
                    result.Preset = foundPreset;
                }
                catch (Exception ex)
                {
                    // Any decoding or repository failure is logged, not thrown, so callers always
                    // receive a Result, possibly only partly filled.
                    LogException(ex);
                }

                return result;
            }
        }
    }

    /// <summary>
    /// Parses the preset data 
    /// </summary>
    public Preset ParsePreset(string data)
    {
        // Decodes one preset record, which is hex text at fixed character offsets with multi-byte
        // numbers low byte first. Empty input, or input with fewer than 198 characters, throws
        // ArgumentException before the try block, so those errors reach the caller.
        Preset presetObject = new();

        if (string.IsNullOrWhiteSpace(data))
            throw new ArgumentException("Input data is null or empty.");

        data = data.Replace("\0", string.Empty);
        var lines = data.Split('\n');
        if (lines.Length < 1)
            throw new ArgumentException("Input data does not contain enough lines.");

        // A four-line reply carries the record on its second line. Any other shape uses the first
        // line, which is the only line when ParseResults passes a record tail.
        var preset = lines.Length == 4 ? lines[1] : lines[0];

        if (preset.Length < 198)
            throw new ArgumentException("Preset data is incomplete or too short.");

        try
        {
            // Name and Job are 12 bytes each, at offsets 2 and 28, and User is 4 bytes at offset
            // 54, all decoded as ASCII with trailing NULs removed. If the hex is invalid,
            // HexToBytesSafe returns zero bytes, so the field comes out empty rather than taking
            // the default text.
            presetObject.PresetNumber = SafeConvertToByte(preset.Substring(0, 2), 16);
            presetObject.Name = SafeDecodeString(HexToBytesSafe(preset.Substring(2, 24), 24), "Unnamed");
            presetObject.Job = SafeDecodeString(HexToBytesSafe(preset.Substring(28, 24), 24), "No Job");
            presetObject.User = SafeDecodeString(HexToBytesSafe(preset.Substring(54, 8), 8), "No User");

            // Unknown mode codes fall back to "Torque", the same as code 0.
            var mode = SafeConvertToByte(preset.Substring(64, 2), 16);
            presetObject.Mode = mode switch
            {
                0 => "Torque",
                1 => "Torque then Angle",
                2 => "Angle",
                3 => "Audit",
                4 => "TAM",
                _ => "Torque"
            };

            // Preset labels use "ft⋅lbs", while result records use "ft⋅lb". ConvertPreset and
            // ConvertPresetToWrenchPreset match on the "ft⋅lbs" form.
            var torqueUnits = SafeConvertToByte(preset.Substring(66, 2), 16); // Torque Units
            presetObject.TorqueUnits = torqueUnits switch
            {
                0 => "N⋅m",
                1 => "ft⋅lbs",
                2 => "lbf⋅ft",
                _ => "kgf⋅m"
            };
            presetObject.AngleUnits = SafeConvertToByte(preset.Substring(68, 2), 16) == 0 ? "Degrees" : "Turns"; // Angle Units
            presetObject.TorqueTolerance = SafeConvertToByte(preset.Substring(70, 2), 16); // Torque Tolerance
            presetObject.AngleTolerance = SafeConvertToByte(preset.Substring(72, 2), 16);  // Angle Tolerance
            // SafeBitConverter joins the byte at the first offset (low) and the byte at the second
            // offset (high) into a signed 16-bit value. For example, "E8" at 82 and "03" at 84
            // give TargetTorque 1000. Bytes above 7FFF give negative values.
            presetObject.SnugTorque = SafeBitConverter(preset, 74, 76, 0); // Snug Torque
            presetObject.MinTorque = SafeBitConverter(preset, 78, 80, 0);  // Minimum Torque
            presetObject.TargetTorque = SafeBitConverter(preset, 82, 84, 0); // Target Torque
            presetObject.MaxTorque = SafeBitConverter(preset, 86, 88, 0); // Max Torque
            // Each angle is the four-byte float that ConvertPreset writes, for example 90 to 97. Any
            // result outside 1 to 9999 is stored as 0.
            presetObject.MinAngle = Math.Max(SafeBitConverterToSingle(preset, 90, 98, 0), 0); // Min Angle
            if (presetObject.MinAngle > 9999 || presetObject.MinAngle < 1)
            {
                presetObject.MinAngle = 0;
            }
            presetObject.TargetAngle = SafeBitConverterToSingle(preset, 98, 106, 0); // Target Angle
            if (presetObject.TargetAngle > 9999 || presetObject.TargetAngle < 1)
            {
                presetObject.TargetAngle = 0;
            }
            presetObject.MaxAngle = SafeBitConverterToSingle(preset, 106, 114, 0); // Max Angle
            if (presetObject.MaxAngle > 9999 || presetObject.MaxAngle < 1)
            {
                presetObject.MaxAngle = 0;
            }
            presetObject.SnugTorqueNm = SafeBitConverter(preset, 114, 116, 0); // Snug Torque Nm
            presetObject.MinTorqueNm = SafeBitConverter(preset, 118, 120, 0);  // Min Torque Nm
            presetObject.TargetTorqueNm = SafeBitConverter(preset, 122, 124, 0); // Target Torque Nm
            presetObject.MaxTorqueNm = SafeBitConverter(preset, 126, 128, 0); // Max Torque Nm



            // Reads the seven hex pairs from 138 to 151. BitConverter.ToSingle uses only the first
            // four, characters 138 to 145, as a float. If the substring fails, the array is empty
            // and the angle becomes 0.
            var value = SafeBitConverterBytes(preset, 138, 144, 0);

            presetObject.TargetAngleDeg = value.Length != 0 ? BitConverter.ToSingle(value, 0) : 0;
            if (presetObject.TargetAngleDeg > 9999 || presetObject.TargetAngleDeg < 1)
            {
                presetObject.TargetAngleDeg = 0;
            }
            // The minimum and maximum angles are derived from the target angle and the tolerance,
            // not read from the record. For example, a target of 90 and a tolerance of 5 give 85
            // and 95. A target forced to 0 gives a minimum of 0 and a maximum equal to the
            // tolerance.
            presetObject.MinAngleDeg = Math.Max(0f, presetObject.TargetAngleDeg - presetObject.AngleTolerance);
            if (presetObject.MinAngleDeg > 9999 || presetObject.MinAngleDeg < 1)
            {
                presetObject.MinAngleDeg = 0;
            }


            presetObject.MaxAngleDeg = presetObject.TargetAngleDeg + presetObject.AngleTolerance;
            if (presetObject.MaxAngleDeg > 9999 || presetObject.MaxAngleDeg < 1)
            {
                presetObject.MaxAngleDeg = 0;
            }

            // One-byte settings run from offset 154 to 168. Bad hex in any of them gives 0 instead
            // of an exception.
            presetObject.Speed = SafeConvertToByte(preset.Substring(154, 2), 16); // Speed
            presetObject.Sparebyte = SafeConvertToByte(preset.Substring(156, 2), 16); // Spare
            // Direction code 0 is CW, 1 is CCW, and any other value is Both.
            presetObject.Direction = SafeConvertToByte(preset.Substring(158, 2), 16) == 0 ? "CW" : SafeConvertToByte(preset.Substring(158, 2), 16) == 1 ? "CCW" : "Both"; // Direction
            presetObject.LockMode = SafeConvertToByte(preset.Substring(160, 2), 16); // Lock Mode
            presetObject.RelaxMode = SafeConvertToByte(preset.Substring(162, 2), 16); // Relax
            presetObject.SafeToStart = SafeConvertToByte(preset.Substring(164, 2), 16); // Safe2Start
            presetObject.NextPreset = SafeConvertToByte(preset.Substring(166, 2), 16); // Next Preset
            presetObject.Sparebyte2 = SafeConvertToByte(preset.Substring(168, 2), 16); // Spare
            // These two-byte fields at 170 to 193 use the same low-byte-first form as the torques.
            presetObject.MinSnug = SafeBitConverter(preset, 170, 172, 0); // Min Snug
            presetObject.MaxSnug = SafeBitConverter(preset, 174, 176, 0); // Max Snug
            presetObject.MinSnugNM = SafeBitConverter(preset, 178, 180, 0); // Min Snug Nm
            presetObject.MaxSnugNM = SafeBitConverter(preset, 182, 184, 0); // Max Snug Nm
            presetObject.Count = SafeBitConverter(preset, 186, 188, 0); // Count
            presetObject.Counted = SafeBitConverter(preset, 190, 192, 0); // Counted

            return presetObject;
        }
        catch (Exception ex)
        {
            LogException(ex);
        }

        // Reached only after an exception has been logged. The preset is returned with whatever
        // fields were set before the failure.
        return presetObject;
    }

    /// <summary>
    /// Maps a stored preset onto the protocol library's WrenchPreset. Names and the torque and
    /// angle values are copied as they are, and modes and units go through fixed tables.
    /// </summary>
    public WrenchPreset ConvertPresetToWrenchPreset(Preset preset)
    {
        WrenchPreset wrenchHubPreset = new WrenchPreset();

        // A LockMode of 0 chooses the unlocked CW, CCW and BOTH values, any other the locked ones.
        wrenchHubPreset.DirectionAndLock = (preset.LockMode == 0) ?
         (preset.Direction switch
         {
             "CW" => Wrench.API.WinUI3.Protocal.ProtocolValues.PresetDirectionAndLock.CWLockDisabled,
             "CCW" => Wrench.API.WinUI3.Protocal.ProtocolValues.PresetDirectionAndLock.CCWLockDisabled,
             _ => Wrench.API.WinUI3.Protocal.ProtocolValues.PresetDirectionAndLock.BOTHLockDisabled
         }) :
         (preset.Direction switch
         {
             "CW" => Wrench.API.WinUI3.Protocal.ProtocolValues.PresetDirectionAndLock.CWLockEnabled,
             "CCW" => Wrench.API.WinUI3.Protocal.ProtocolValues.PresetDirectionAndLock.CCWLockEnabled,
             _ => Wrench.API.WinUI3.Protocal.ProtocolValues.PresetDirectionAndLock.BOTHLockEnabled
         });
        wrenchHubPreset.ID = preset.PresetNumber;

        // Only Torque, Torque then Angle and Angle have their own types. Audit, TAM and any
        // unknown mode map to TORQUE.
        wrenchHubPreset.PresetType = preset.Mode switch
        {
            "Torque" => Wrench.API.WinUI3.Protocal.ProtocolValues.PresetType.Torque,
            "Torque then Angle" => ProtocolValues.PresetType.TorqueThenAngle,
            "Angle" => ProtocolValues.PresetType.Angle,
            _ => ProtocolValues.PresetType.Torque,
        };
        wrenchHubPreset.Name = preset.Name;
        wrenchHubPreset.MinTorque = preset.MinTorque;
        wrenchHubPreset.TargetTorque = preset.TargetTorque;
        wrenchHubPreset.MaxTorque = preset.MaxTorque;
        wrenchHubPreset.MinAngle = (int)preset.MinAngle;
        wrenchHubPreset.TargetAngle = (int)preset.TargetAngle;
        wrenchHubPreset.MaxAngle = (int)preset.MaxAngle;
        wrenchHubPreset.BatchSize = preset.Count;
        // Batching is on only for a count of 2 or more. A count of 0 or 1 means a single
        // fastening.
        if (preset.Count > 1)
        {
            wrenchHubPreset.IsBatched = true;
        }
        else
        {
            wrenchHubPreset.IsBatched = false;
        }

        // Both "ft⋅lbs" and "lbf⋅ft" map to FTLB. Every other label, including the ft⋅lb text used
        // by results, maps to KGM.
        wrenchHubPreset.Unit = preset.TorqueUnits == "N⋅m" ? ProtocolValues.Units.NM :
                preset.TorqueUnits == "ft⋅lbs" ? ProtocolValues.Units.FTLB :
                preset.TorqueUnits == "lbf⋅ft" ? ProtocolValues.Units.FTLB :
                ProtocolValues.Units.KGM;
        return wrenchHubPreset;
    }

    /// <summary>
    /// Safely converts a string to a byte.
    /// </summary>
    private byte SafeConvertToByte(string value, int fromBase, byte defaultValue = 0)
    {
        // Converts one hex pair. Any exception, such as bad digits or a value too large for a
        // byte, returns the default instead.
        try
        {
            return Convert.ToByte(value, fromBase);
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Safely converts a hex string to a byte array.
    /// </summary>
    private byte[] HexToBytesSafe(string hex, int defaultLength)
    {
        // HexToBytes throws FormatException on a bad digit. In that case this returns
        // defaultLength zero bytes, so callers always get an array.
        try
        {
            return HexToBytes(hex);
        }
        catch
        {
            return new byte[defaultLength];
        }
    }

    /// <summary>
    /// Safely decodes a byte array to a string.
    /// </summary>
    private string SafeDecodeString(byte[] data, string defaultValue)
    {
        try
        {
            // Bytes above 0x7F decode as '?'. Only trailing NULs are removed, so a NUL inside the
            // text stays.
            return Encoding.ASCII.GetString(data).TrimEnd('\0');
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Safely converts a portion of a string to an integer using BitConverter.
    /// </summary>
    private int SafeBitConverter(string preset, int start, int end, int defaultValue)
    {
        // Only the two hex pairs at start and end are read, as the low and high byte. If either
        // substring is out of range, defaultValue is returned.
        try
        {
            return BitConverter.ToInt16(new byte[]
            {
                SafeConvertToByte(preset.Substring(start, 2), 16),
                SafeConvertToByte(preset.Substring(end, 2), 16)
            }, 0);
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Safely converts a portion of a string to a float using BitConverter.
    /// </summary>
    private float SafeBitConverterToSingle(string preset, int start, int end, float defaultValue)
    {
        // Builds a float from the pair at start followed by the pairs at end−6, end−4 and end−2,
        // in that order.
        try
        {
            return BitConverter.ToSingle(new byte[]
            {
                SafeConvertToByte(preset.Substring(start, 2), 16),
                SafeConvertToByte(preset.Substring(end - 6, 2), 16),
                SafeConvertToByte(preset.Substring(end - 4, 2), 16),
                SafeConvertToByte(preset.Substring(end - 2, 2), 16)
            }, 0);
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Safely converts a portion of a string to a byte array.
    /// </summary>
    private byte[] SafeBitConverterBytes(string preset, int start, int end, byte defaultValue)
    {
        try
        {
            // The array holds end − start + 1 bytes, starting at start and stepping two characters
            // per byte. For example, 138 and 144 give seven bytes covering characters 138 to 151.
            // If any substring is out of range, an empty array is returned.
            byte[] value = new byte[end - start + 1];
            for (int i = 0; i < value.Length; i++)
            {
                value[i] = SafeConvertToByte(preset.Substring(start + i * 2, 2), 16, defaultValue);
            }
            return value;
        }
        catch
        {
            return new byte[0];
        }
    }




    /// <summary>
    /// Writes a preset as hex text in the layout ParsePreset reads, with multi-byte numbers low
    /// byte first on a little-endian host. When every one-byte field fits in two hex digits the
    /// content is 194 characters long. It is then padded to 200 characters.
    /// </summary>
    public string ConvertPreset(Preset preset)

    {
        StringBuilder sb = new StringBuilder();

        sb.Append($"{preset.PresetNumber:X2}");
        // Null text fields are replaced with empty strings on the passed-in preset itself, not
        // only in the output.
        if (preset.Name == null)
        {
            preset.Name = "";
        }
        // Name and Job must be at most 12 ASCII characters. PadRight only adds NULs and never
        // shortens, so a longer value moves every later offset. The "00" after each field fills
        // the gap up to the next offset ParsePreset reads.
        sb.Append(BytesToHex(Encoding.ASCII.GetBytes(preset.Name.PadRight(12, '\0'))));
        sb.Append("00");
        if (preset.Job == null)
        {
            preset.Job = "";
        }
        sb.Append(BytesToHex(Encoding.ASCII.GetBytes(preset.Job.PadRight(12, '\0'))));
        sb.Append("00");
        if (preset.User == null)
        {
            preset.User = "";
        }
        // "ALL" is written as an empty user, and this also changes the caller's preset.
        if (preset.User == "ALL") preset.User = "";
        sb.Append(BytesToHex(Encoding.ASCII.GetBytes(preset.User.PadRight(4, '\0'))));
        sb.Append("00");
        // The mode, unit and angle-unit codes are the inverse of ParsePreset's tables. An unknown
        // mode is written as Torque, and an unknown torque unit as 03.
        string modeValueAendian = preset.Mode switch
        {
            "Torque" => "00",
            "Torque then Angle" => "01",
            "Angle" => "02",
            "Audit" => "03",
            "TAM" => "04",
            _ => "00",
        };
        sb.Append($"{modeValueAendian}");//mode 
        string torqueUnitsValueAendian = preset.TorqueUnits switch
        {
            "N⋅m" => "00",
            "ft⋅lbs" => "01",
            "lbf⋅ft" => "02",
            _ => "03",
        };
        sb.Append($"{torqueUnitsValueAendian}");//torqUnits
        string angleUnitsValueAendian = preset.AngleUnits switch
        {
            "Degrees" => "00",
            _ => "01",
        };
        sb.Append($"{angleUnitsValueAendian}");//angleUnits
        sb.Append($"{preset.TorqueTolerance:X2}");//torqtolerance
        sb.Append($"{preset.AngleTolerance:X2}");//angletolerance
        // Each two-byte value takes the first two bytes from BitConverter.GetBytes, so only the
        // low 16 bits are written. For example, 1000 becomes "E803".
        sb.Append($"{BitConverter.GetBytes(preset.SnugTorque)[0]:X2}");//snugtorque
        sb.Append($"{BitConverter.GetBytes(preset.SnugTorque)[1]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MinTorque)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MinTorque)[1]:X2}");//min torque
        sb.Append($"{BitConverter.GetBytes(preset.TargetTorque)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.TargetTorque)[1]:X2}");//target torque
        sb.Append($"{BitConverter.GetBytes(preset.MaxTorque)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MaxTorque)[1]:X2}");//max torque
        // Angles take four bytes each. For example, 90 becomes "5A000000" at offsets 90, 98 and
        // 106.
        sb.Append($"{BitConverter.GetBytes(preset.MinAngle)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MinAngle)[1]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MinAngle)[2]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MinAngle)[3]:X2}");//minangle
        sb.Append($"{BitConverter.GetBytes(preset.TargetAngle)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.TargetAngle)[1]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.TargetAngle)[2]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.TargetAngle)[3]:X2}");//targetangle
        sb.Append($"{BitConverter.GetBytes(preset.MaxAngle)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MaxAngle)[1]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MaxAngle)[2]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MaxAngle)[3]:X2}");//maxangle
        sb.Append($"{BitConverter.GetBytes(preset.SnugTorqueNm)[0]:X2}");//snugtorquenm
        sb.Append($"{BitConverter.GetBytes(preset.SnugTorqueNm)[1]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MinTorqueNm)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MinTorqueNm)[1]:X2}");//min torque nm
        sb.Append($"{BitConverter.GetBytes(preset.TargetTorqueNm)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.TargetTorqueNm)[1]:X2}");//target torque nm
        sb.Append($"{BitConverter.GetBytes(preset.MaxTorqueNm)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MaxTorqueNm)[1]:X2}");//maxtorque nm

        // The three derived angles fill offsets 130 to 153. The target lands at 138, where
        // ParsePreset reads its float.
        var minAngleHex = ConvertAndSendFloat(preset.MinAngleDeg);
        sb.Append(minAngleHex);//minimum angle

        var targetAngleHex = ConvertAndSendFloat(preset.TargetAngleDeg);
        sb.Append(targetAngleHex);//target angle

        var maxAngleHex = ConvertAndSendFloat(preset.MaxAngleDeg);
        sb.Append(maxAngleHex);//max angle

        sb.Append($"{preset.Speed:X2}");//speed
        sb.Append($"{preset.Sparebyte:X2}");
        // The direction codes match ParsePreset's table, with anything other than CW or CCW
        // written as 02.
        string directionValueAendian = preset.Direction switch
        {
            "CW" => "00",
            "CCW" => "01",
            _ => "02"
        };
        sb.Append($"{directionValueAendian}");//direction
        sb.Append($"{preset.LockMode:X2}");//lockmode
        sb.Append($"{preset.RelaxMode:X2}");//relaxmode
        sb.Append($"{preset.SafeToStart:X2}");//safetostart
        sb.Append($"{preset.NextPreset:X2}");//next preset
        sb.Append($"{preset.Sparebyte2:X2}");

        sb.Append($"{BitConverter.GetBytes(preset.MinSnug)[0]:X2}");//minsnug
        sb.Append($"{BitConverter.GetBytes(preset.MinSnug)[1]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MaxSnug)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MaxSnug)[1]:X2}");//maxsnug
        sb.Append($"{BitConverter.GetBytes(preset.MinSnugNM)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MinSnugNM)[1]:X2}");//minsnugnm
        sb.Append($"{BitConverter.GetBytes(preset.MaxSnugNM)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.MaxSnugNM)[1]:X2}");//maxsnugnm
        sb.Append($"{BitConverter.GetBytes(preset.Count)[0]:X2}");
        sb.Append($"{BitConverter.GetBytes(preset.Count)[1]:X2}");//count
        // Counted is always written as zero, whatever the preset holds.
        sb.Append("0000");//counted
        string result = sb.ToString();
        // Padding with '0' brings the text to the fixed 200-character length. Text that is already
        // longer is left as it is.
        result = result.PadRight(200, '0');
        return result;
    }

    /// <summary>
    /// Writes two uppercase hex digits per byte.
    /// </summary>
    private string BytesToHex(byte[] bytes)
    {
        var hexBuilder = new StringBuilder();
        foreach (var b in bytes)
        {
            hexBuilder.Append($"{b:X2}");
        }
        return hexBuilder.ToString();
    }

    /// <summary>
    /// An odd-length string drops its last character. A bad digit throws FormatException.
    /// </summary>
    private byte[] HexToBytes(string hexString)
    {
        int numBytes = hexString.Length / 2;
        byte[] bytes = new byte[numBytes];
        for (int i = 0; i < numBytes; i++)
            bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
        return bytes;
    }

    /// <summary>
    /// Float conversion out
    /// </summary>
    public string ConvertAndSendFloat(float value)
    {
        // The float's four bytes, as a uint32
        uint conversion = BitConverter.SingleToUInt32Bits(value);
        // The four bytes are then reversed into little-endian order, the order ParsePreset reads
        // them in. For example, 45 is "42340000" and is returned as "00003442".
        string hex = conversion.ToString("X8");
        string[] hexArray = new string[4];
        hexArray[0] = hex.Substring(0, 2);
        hexArray[1] = hex.Substring(2, 2);
        hexArray[2] = hex.Substring(4, 2);
        hexArray[3] = hex.Substring(6, 2);
        Array.Reverse(hexArray);
        return string.Join("", hexArray);
    }

    /// <summary>
    /// GraphCommand  
    /// </summary>
    public List<ResultGraph> ParseGraphs(string data)
    {
        // The first line is the title shared by every point. Each later line is a comma-separated
        // sample of M, tick, error code, torque, angle, motor, MOSFET and MCU temperature.
        var values = data.Split('\n');
        var graphs = new List<ResultGraph>(values.Length - 1);
        var title = values[0].Trim();
        for (int i = 1; i < values.Length; i++)
        {
            string value = values[i].Replace("\0", string.Empty).Trim();
            // Blank lines and the closing "OK" line are skipped. Missing or unparsable columns
            // become 0, and the decimal columns are parsed with the current culture.
            if (value.Length > 0 && value != "OK")
            {
                var components = value.Split(',');
                // Each tick counts as 50 time units. For example, a tick of 10 gives an
                // ElapsedTime of 500.
                int tick = components.Length > 1 && int.TryParse(components[1], out var t) ? t : 0;

                var graph = new ResultGraph
                {
                    Title = title,
                    M = components.Length > 0 && int.TryParse(components[0], out var m) ? m : 0,
                    ElapsedTime = tick * 50,
                    ErrorCode = components.Length > 2 && int.TryParse(components[2], out var error) ? error : 0,
                    TorqueNm = components.Length > 3 && double.TryParse(components[3], out var torque) ? torque : 0,
                    AngleDeg = components.Length > 4 && double.TryParse(components[4], out var angle) ? angle : 0,
                    MotorTemp = components.Length > 5 && double.TryParse(components[5], out var temp) ? temp : 0,
                    MosfetTemp = components.Length > 6 && double.TryParse(components[6], out var temp1) ? temp1 : 0,
                    MCUTemp = components.Length > 7 && double.TryParse(components[7], out var temp2) ? temp2 : 0,
                };
                graphs.Add(graph);
            }
        }

        return graphs;
    }

    // parses the torque fastening detail into a torque report
    public TorqueReport ParseTorqueReport(TorqueFasteningDetail torqueFasteningDetail)
    {
        // The statuses are compared by their enum names, so only the member named Pass counts as a
        // pass.
        string angleResult = torqueFasteningDetail.AngleResultStatus.ToString();
        string torqueResult = torqueFasteningDetail.TorqueResultStatus.ToString();
        string finalResult = torqueFasteningDetail.FinalResultStatus.ToString();

        return new TorqueReport
        {
            TimeStamp = torqueFasteningDetail.CreatedDateTime,
            PresetID = torqueFasteningDetail.PresetID,
            Mode = torqueFasteningDetail.PresetType.ToString(),
            TargetTorque = torqueFasteningDetail.TargetTorque,
            PeakTorque = torqueFasteningDetail.PeakTorque,
            TorqueUnit = torqueFasteningDetail.TorqueUnit.ToString(),
            TargetAngle = torqueFasteningDetail.TargetAngle,
            PeakAngle = torqueFasteningDetail.PeakAngle,
            AnglePass = angleResult == "Pass",
            TorquePass = torqueResult == "Pass",
            FinalPass = finalResult == "Pass",
            CycleCount = torqueFasteningDetail.CycleCount,
            Direction = torqueFasteningDetail.PresetDirection.ToString(),
            BatchCount = torqueFasteningDetail.BatchCount
        };
    }

    // Unlock the tool
    public async Task UnlockToolAsync()
    {
        // Sends an empty command and waits briefly before clearing, so stray text is discarded
        // before the handshake. SC:HELLO then returns a challenge string, which is stripped of
        // NULs and line breaks.
        _serialPortService.SendData("");
        await Task.Delay(10);
        ReceivedData = string.Empty;
        _serialPortService.SendData("SC:HELLO");
        await Task.Delay(50);
        var receive = ReceivedData.Trim(new[] { '\0', '\r', '\n' });
        // A fixed prefix and a space are joined to the challenge, and the ASCII bytes of the
        // result are checksummed.
        var input = "UNLOCK_KEY_PLACEHOLDER " + receive;
        // This is a 16-bit CRC with polynomial 0x1021 and a starting value of 0, processed most
        // significant bit first. For each byte, the inner loop works out bit by bit the value a
        // lookup table would give for the index ((crc >> 8) ^ byte).
        ushort crc = 0;
        var data = System.Text.Encoding.ASCII.GetBytes(input);
        for (int i = 0; i < data.Length; ++i)
        {
            ushort temp = (ushort)(((crc >> 8) & 0xff) ^ data[i]);
            ushort accumulator = 0;
            temp <<= 8;
            for (int bitLoop = 0; bitLoop < 8; bitLoop++)
            {
                if (((temp ^ accumulator) & 0x8000) > 0)
                {
                    accumulator = (ushort)((accumulator << 1) ^ 0x1021);
                }
                else
                {
                    accumulator <<= 1;
                }
                temp <<= 1;
            }
            // The old low byte moves up to the high byte and is mixed with that byte's table
            // value.
            crc = (ushort)((crc << 8) ^ accumulator);
        }
        ReceivedData = string.Empty;
        // The CRC is sent in decimal. For example, 0x1A2B is sent as "SC:UNLOCK:6699". The reply
        // is not checked, and the buffer is cleared after 50 ms.
        _serialPortService.SendData($"SC:UNLOCK:{crc}");
        await Task.Delay(50);
        ReceivedData = string.Empty;
    }

    /// <summary>
    /// Appends a timestamp, the message, the stack trace and a 50-dash separator to errorlog.txt in
    /// the application's base directory.
    /// </summary>
    public static void LogException(Exception ex)
    {
        // Get the full path to the output directory
        string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "errorlog.txt");

        // Check if the file exists, and create it if it doesn't
        if (!File.Exists(logFilePath))
        {
            // The file is created outside the try, so a failure here reaches the caller. Only
            // IOException is caught while writing, and other exceptions propagate.
            File.Create(logFilePath).Close();
        }

        // Write to the log file
        try
        {
            using StreamWriter sw = new(logFilePath, true);
            sw.WriteLine($"Timestamp: {DateTime.Now}");
            sw.WriteLine("Exception Message: " + ex.Message);
            sw.WriteLine("Stack Trace: " + ex.StackTrace);
            sw.WriteLine(new string('-', 50));
        }
        catch (IOException err)
        {
            // Handle any IO exceptions that might occur during writing to the file
            Console.WriteLine("Error writing to log file: " + err.Message);
        }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void SerialPortService_DataReceived(object? sender, string data)
    {
        // Replies can arrive in several chunks, and each chunk is appended in the order it
        // arrives.
        ReceivedData += data;
    }
}
