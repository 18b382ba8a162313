/*
 * Stands in for the torque wrench at the other end of the USB serial link, the device that
 * SerialPortService talks to through System.IO.Ports. It implements ISerialPortService and answers
 * the program's serial text commands from the state its owner gives it: factory lines, stored
 * results with their curves, preset slots, users, calibration interval and clock. Each reply is
 * raised at once through DataReceived, before SendData returns. It holds no unlock key: SC:UNLOCK
 * is refused and nothing else is gated by it.
 */
using System.Globalization;
using ToolSync.Services;

namespace SerialWrench;

/// <summary>
/// One stored tightening: the fields of the result record, the 200-character preset record it
/// was made with, and its curve as the eight CSV columns of each sample.
/// </summary>
public class WrenchResult
{
    public DateTime Time { get; set; }
    public bool TorquePass { get; set; }
    public bool AnglePass { get; set; }
    public int Direction { get; set; }
    public int TorqueUnits { get; set; }
    public int AngleUnits { get; set; }
    public int Torque { get; set; }
    public int Angle { get; set; }
    public int ErrorCode { get; set; }
    public int BatchCount { get; set; }
    public int MosfetTemp { get; set; }
    public string Preset { get; set; } = "";
    public List<double[]> Curve { get; set; } = new();
}

public class SerialWrenchDevice : ISerialPortService
{
    /// <summary>Factory table, one "label: value" line each; line 4 is the Bluetooth name, 10 the comms code.</summary>
    public List<string> Factory { get; } = new();
    public List<WrenchResult> Results { get; } = new();
    public string?[] Presets { get; } = new string?[50];
    public string?[] Users { get; } = new string?[10];
    public string?[] UserPasswords { get; } = new string?[10];
    public bool UsersEnabled { get; set; }
    public int CalibrationInterval { get; set; }
    public string SupervisorPassword { get; set; } = "";
    public DateTime Clock { get; set; }
    public string Challenge { get; set; } = Guid.NewGuid().ToString("N")[..16];
    public string PortName { get; set; } = "COM1";
    public int Vid { get; set; }
    public int Pid { get; set; }

    private readonly string[] _presetChunks = new string[10];

    public event EventHandler<string>? DataReceived;
    public event EventHandler? ConnectionStatusChanged;
    public bool IsConnected { get; private set; }
    public string SerialNumber => Factory.Count > 0 ? Value(0) : "";

    public IEnumerable<string> GetAvailablePorts() => new[] { PortName };
    public string GetDevicePidAndVid(string portName) => $"VID: VID_{Vid:X4}, PID: PID_{Pid:X4}";

    public void Connect(string portName, int baudRate)
    {
        IsConnected = portName == PortName;
        ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Disconnect()
    {
        IsConnected = false;
        ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SendData(string data)
    {
        if (!IsConnected)
        {
            return;
        }
        string reply = Answer(data.Trim());
        if (reply.Length > 0)
        {
            DataReceived?.Invoke(this, reply);
        }
    }

    private string Answer(string command)
    {
        string[] part = command.Split(':');
        string head = part.Length > 1 ? $"{part[0]}:{part[1]}".ToUpperInvariant() : command;
        string arg = part.Length > 2 ? string.Join(":", part[2..]) : "";
        switch (head)
        {
            case "SC:HELLO": return Challenge + "\r\n";
            case "SC:UNLOCK": return "ERR\r\n";
            case "RS:FACTORY": return string.Concat(Factory.Select(l => l + "\r\n"));
            case "RS:RESULTCOUNT": return Results.Count + "\r\n";
            case "RS:RESULT": return $"Result {arg}\r\n{ResultRecord(Results[int.Parse(arg)])}\r\nOK\r\n";
            case "RS:GRAPH":
                var curve = Results[int.Parse(arg)].Curve.Select(s => string.Join(",", s.Select(v => v.ToString(CultureInfo.InvariantCulture))));
                return $"Result {arg}\r\n" + string.Concat(curve.Select(l => l + "\r\n")) + "OK\r\n";
            case "SC:CINT" when arg == "": return $"SC:CINT:{CalibrationInterval}\r\n";
            case "SC:CINT": CalibrationInterval = int.Parse(arg); return "OK\r\n";
            case "SC:TN": SetValue(4, arg); return "OK\r\n";
            // Sent after every rename; the comms type is left as it is.
            case "SC:COMMS": return "OK\r\n";
            case "SC:PASS0": SupervisorPassword = arg; return "OK\r\n";
            case "DAT:C": return $"OK:{Clock.ToString("dd/MM/yy HH:mm:ss", CultureInfo.InvariantCulture)}\r\n";
            case "DAT:S": Clock = DateTime.ParseExact(arg, "dd,MM,yy,HH,mm,ss", CultureInfo.InvariantCulture); return "";
            case "TR:RPRESET":
                string? preset = Presets[int.Parse(arg)];
                return preset == null ? "EMPTY\r\n" : $"Preset {arg}\r\n{preset}\r\nOK\r\n";
            case "TR:DPRESET":
                int slot = int.Parse(arg);
                for (int i = 0; i < Presets.Length; i++)
                {
                    if (slot == 99 || slot == i) Presets[i] = null;
                }
                return "OK\r\n";
            case "TR:SPRESET":
                // "0<i>" numbers the chunk; the tenth chunk completes the record, whose first
                // byte is its slot.
                int chunk = arg[1] - '0';
                _presetChunks[chunk] = arg[2..];
                if (chunk == 9)
                {
                    string record = string.Concat(_presetChunks);
                    Presets[Convert.ToByte(record[..2], 16)] = record;
                }
                return "OK\r\n";
            case "SC:USERS_RESET": Array.Fill(Users, null); Array.Fill(UserPasswords, null); return "OK\r\n";
            case "SC:USERS_ENABLE": UsersEnabled = arg == "1"; return "OK\r\n";
            case "SC:USERS" when arg == "":
                return $"{Users.Count(u => u != null)}\r\n"
                    + string.Concat(Users.Select((u, i) => $"{i} '{u}'\r\n")) + "OK\r\n";
            case "SC:USERS":
                string[] user = arg.Split(',');
                Users[int.Parse(user[0])] = user[1];
                UserPasswords[int.Parse(user[0])] = user[2];
                return "OK\r\n";
            default:
                // The bare line sent before SC:HELLO, and TR:NPRESET after a preset upload, await
                // no reply.
                return "";
        }
    }

    private string Value(int line) => Factory[line][(Factory[line].IndexOf(':') + 1)..].Trim();

    private void SetValue(int line, string value) =>
        Factory[line] = $"{Factory[line][..Factory[line].IndexOf(':')]}: {value}";

    /// <summary>
    /// Lays a result out as the hex record the tool sends: one byte per field, torque, angle and
    /// MOSFET temperature low byte first, six spare bytes, then the preset record.
    /// </summary>
    private static string ResultRecord(WrenchResult r)
    {
        DateTime t = r.Time;
        int[] bytes =
        {
            0xA5, 0, 0, 0, r.TorquePass ? 1 : 0, r.AnglePass ? 1 : 0,
            t.Hour, t.Minute, t.Second, t.Day, t.Month, t.Year - 2000,
            r.Direction, r.TorqueUnits, r.AngleUnits, r.Torque & 0xFF, r.Torque >> 8, r.Angle & 0xFF, r.Angle >> 8,
            r.ErrorCode, r.BatchCount, r.MosfetTemp & 0xFF, r.MosfetTemp >> 8, 0, 0, 0, 0, 0, 0
        };
        return string.Concat(bytes.Select(b => b.ToString("X2"))) + r.Preset;
    }
}
