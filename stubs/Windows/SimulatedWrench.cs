/*
 * Stands in for the physical torque wrench behind the Windows Bluetooth LE stack. It advertises its
 * services with a LocalName and answers the wrench protocol from the values its caller gives it:
 * "98"+code reads are answered on the reply characteristic with "98"+code+value, "99"+code+data
 * writes are stored (presets into the slot chosen by "18NN"), "9840" answers the last write's code and
 * status, stored results go out as indications and live results on the live characteristic, and
 * after "9927" it serves the firmware bootloader, checking the CRC-16/XMODEM the client sends.
 * Several wrenches can exist at once; each registers itself under its own address.
 */
using System.Globalization;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleSimulator
{
    /// <summary>One tightening result as the wrench stores and sends it.</summary>
    public class SimulatedResult
    {
        public DateTime Time;
        public float PeakTorque, TargetTorque;
        public int PeakAngle, TargetAngle, PresetType, Unit, PresetId, BatchCount, CycleCount;
        public bool TorquePass, AnglePass;
    }

    public class SimulatedWrench
    {
        private static readonly Guid PrivateService = new Guid("93e71000-5e9d-4804-8298-ee949daeada0");
        private static readonly Guid DeviceInformation = new Guid("0000180a-0000-1000-8000-00805f9b34fb");
        private static readonly Guid FirmwareRevision = new Guid("00002a26-0000-1000-8000-00805f9b34fb");
        private static readonly Guid BatteryService = new Guid("0000180f-0000-1000-8000-00805f9b34fb");
        private static readonly Guid BatteryLevelId = new Guid("00002a19-0000-1000-8000-00805f9b34fb");
        private static readonly Guid Command = new Guid("1077df3e-8e9a-4d8b-9eb4-e4afb27b95ca");
        private static readonly Guid Reply = new Guid("af090331-c221-4081-bf4c-d525cf30efb9");
        private static readonly Guid LiveResult = new Guid("93e71011-5e9d-4804-8298-ee949daeada0");
        private static readonly Guid StoredResult = new Guid("d8901108-d85d-11eb-b8bc-0242ac130003");
        // Preset fields that belong to the slot the last "18" read or write selected.
        private static readonly string[] SlotCodes = { "19", "28", "14", "20", "47" };
        private static readonly List<SimulatedWrench> all = new List<SimulatedWrench>();

        private readonly List<BluetoothLEDevice> links = new List<BluetoothLEDevice>();
        private Task notifying = Task.CompletedTask;
        private int slot, lastStatus, imageSize, nextSequence, inWindow;
        private string lastCode = "00";
        private bool inBootloader, imageValid;
        private readonly List<byte> image = new List<byte>();

        public SimulatedWrench(ulong address, string name)
        {
            Address = address;
            Name = name;
            lock (all) all.Add(this);
        }

        public ulong Address { get; }
        public string Name { get; }
        public List<Guid> AdvertisedServices { get; } = new List<Guid> { PrivateService };
        /// <summary>Value text of each read code, e.g. Values["30"] = serial number.</summary>
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();
        /// <summary>Preset slots: slot number to code to value text; code "18" holds the name.</summary>
        public Dictionary<int, Dictionary<string, string>> Presets { get; } = new Dictionary<int, Dictionary<string, string>>();
        public int PresetSlots { get; set; } = 50;
        /// <summary>Status the "9840" reply gives after a write of that code; 0 (stored) when absent.</summary>
        public Dictionary<string, int> WriteStatus { get; } = new Dictionary<string, int>();
        public Queue<SimulatedResult> StoredResults { get; } = new Queue<SimulatedResult>();
        public string FirmwareVersion { get; set; } = "";
        public byte BatteryLevel { get; set; }
        public byte BootProtocolVersion { get; set; } = 1;
        public byte BootWindowSize { get; set; } = 4;
        public byte BootPacketSize { get; set; } = 16;
        /// <summary>Firmware image that the last activated update installed.</summary>
        public byte[] InstalledImage { get; private set; }
        public bool IsConnected { get { lock (links) return links.Count > 0; } }
        /// <summary>When set, a request to enable indications fails, as on a wrench that refuses the descriptor write.</summary>
        public bool RefusesIndications { get; set; }

        /// <summary>Sends a result on the live characteristic as the 20-byte record or the 19-character
        /// form; its angle data becomes the "33" value the client reads after the character form.</summary>
        public void SendLiveResult(SimulatedResult result, bool asciiForm)
        {
            Values["33"] = result.PeakAngle.ToString("000") + result.TargetAngle.ToString("000") + (result.AnglePass ? "P" : "F");
            Notify(LiveResult, asciiForm ? AsciiRecord(result) : BinaryRecord(result, false));
        }

        internal static SimulatedWrench Find(ulong address)
        {
            lock (all) return all.FirstOrDefault(w => w.Address == address);
        }

        internal static List<BluetoothLEAdvertisementReceivedEventArgs> Advertisements()
        {
            lock (all)
                return all.Select(w =>
                {
                    var advertisement = new BluetoothLEAdvertisement { LocalName = w.Name };
                    w.AdvertisedServices.ForEach(advertisement.ServiceUuids.Add);
                    return new BluetoothLEAdvertisementReceivedEventArgs(w.Address, advertisement);
                }).ToList();
        }

        internal IReadOnlyList<GattDeviceService> CreateServices(BluetoothLEDevice device) => new[]
        {
            new GattDeviceService(device, DeviceInformation, FirmwareRevision),
            new GattDeviceService(device, BatteryService, BatteryLevelId),
            new GattDeviceService(device, PrivateService, Command, Reply, LiveResult, StoredResult)
        };

        internal void Attach(BluetoothLEDevice device) { lock (links) links.Add(device); }

        internal void Detach(BluetoothLEDevice device) { lock (links) links.Remove(device); }

        internal byte[] Read(Guid characteristic) =>
            characteristic == FirmwareRevision ? Encoding.UTF8.GetBytes(FirmwareVersion)
            : characteristic == BatteryLevelId ? new[] { BatteryLevel } : Array.Empty<byte>();

        internal void Write(byte[] frame)
        {
            lock (image)
            {
                if (inBootloader)
                {
                    Bootloader(frame);
                    return;
                }
                var text = Encoding.Latin1.GetString(frame);
                if (text.StartsWith("98"))
                    Answer(text.Substring(2));
                else if (text.StartsWith("99") && text.Length >= 4)
                    Store(text.Substring(2, 2), text.Substring(4));
            }
        }

        /// <summary>Enabling indications on the stored-result characteristic sends the queued results.</summary>
        internal void Subscribed(Guid characteristic)
        {
            if (characteristic != StoredResult)
                return;
            lock (image)
                while (StoredResults.TryDequeue(out var result))
                    Notify(StoredResult, BinaryRecord(result, StoredResults.Count > 0));
        }

        private Dictionary<string, string> Table(string code) =>
            SlotCodes.Contains(code) && Presets.TryGetValue(slot, out var preset) ? preset : Values;

        private void Answer(string code)
        {
            string value;
            if (code == "40")
                value = lastCode + lastStatus;
            else if (code == "44")
                value = StoredResults.Count.ToString();
            else if (code.Length == 4 && code.StartsWith("18"))
            {
                slot = int.Parse(code.Substring(2));
                value = slot >= PresetSlots ? "EOL" : Presets.TryGetValue(slot, out var preset) ? preset["18"] : "EMPTY";
            }
            else
                value = Table(code).GetValueOrDefault(code, "");
            Notify(Reply, Encoding.Latin1.GetBytes("98" + code + value));
        }

        private void Store(string code, string data)
        {
            lastCode = code;
            lastStatus = WriteStatus.GetValueOrDefault(code);
            if (lastStatus != 0)
                return;
            if (code == "18")
                Presets[slot = int.Parse(data.Substring(0, 2))] = new Dictionary<string, string> { ["18"] = data.Substring(2) };
            else if (code == "21" && data == "99")
                Presets.Clear();
            else if (code == "21")
                Presets.Remove(int.Parse(data));
            else if (code == "44")
                StoredResults.Clear();
            else if (code == "27")
            {
                inBootloader = true;
                DropLinks();
            }
            else if (code == "14")
                Table(code)[code] = Math.Round(double.Parse(data, CultureInfo.InvariantCulture)).ToString("000000;-00000"); // thousandths, six characters
            else
                Table(code)[code] = data;
        }

        private void Bootloader(byte[] frame)
        {
            switch (frame[0])
            {
                case 0x60: BootReply(0x60, 0); break;
                case 0x61:
                    imageSize = frame[1] << 16 | frame[2] << 8 | frame[3];
                    BootReply(0x61, 0);
                    break;
                case 0x62: BootReply(0x62, BootProtocolVersion); break;
                case 0x63: BootReply(0x63, BootWindowSize); break;
                case 0x64: BootReply(0x64, BootPacketSize); break;
                case 0x70:
                    image.Clear();
                    nextSequence = inWindow = 0;
                    BootReply(0x70, 0);
                    break;
                case 0x71:
                    if (frame[1] != (byte)nextSequence)
                        break;
                    image.AddRange(frame.Skip(3));
                    nextSequence++;
                    if (++inWindow == BootWindowSize)
                        goto case 0x73;
                    break;
                case 0x73:
                    inWindow = 0;
                    BootReply(0x72, (byte)nextSequence);
                    break;
                case 0x75:
                    imageValid = image.Count == imageSize && Crc16Xmodem(image) == (frame[1] << 8 | frame[2]);
                    BootReply(0x75, (byte)(imageValid ? 0 : 1));
                    break;
                case 0x76:
                    if (!imageValid)
                        break;
                    InstalledImage = image.ToArray();
                    inBootloader = false;
                    DropLinks();
                    break;
            }
        }

        private void BootReply(byte command, byte value) => Notify(Reply, new[] { command, value });

        private static int Crc16Xmodem(IEnumerable<byte> data)
        {
            int crc = 0;
            foreach (var b in data)
            {
                crc ^= b << 8;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (crc << 1 ^ 0x1021) & 0xFFFF : crc << 1 & 0xFFFF;
            }
            return crc;
        }

        private void DropLinks()
        {
            lock (links)
                foreach (var link in links.ToList())
                    link.Drop();
        }

        /// <summary>Delivers notifications one after another, in the order the wrench sent them.</summary>
        private void Notify(Guid characteristic, byte[] value)
        {
            lock (links)
                notifying = notifying.ContinueWith(_ =>
                {
                    List<BluetoothLEDevice> targets;
                    lock (links) targets = links.ToList();
                    targets.ForEach(link => link.Characteristic(characteristic)?.Raise(value));
                }, TaskScheduler.Default);
        }

        /// <summary>20 bytes, little-endian: time stamp with bit 31 set when more follow, peak and target
        /// torque floats, peak and target angles, status/preset type/unit bits, then 6-bit preset id,
        /// 9-bit batch count and 9-bit cycle count.</summary>
        private static byte[] BinaryRecord(SimulatedResult r, bool more)
        {
            var t = r.Time;
            uint stamp = (more ? 1u << 31 : 0) | (uint)(t.Year - 2021) << 26 | (uint)t.Month << 22 | (uint)t.Day << 17
                | (uint)t.Hour << 12 | (uint)t.Minute << 6 | (uint)t.Second;
            var status = (r.TorquePass ? 0x80 : 0) | (r.AnglePass ? 0x40 : 0) | r.PresetType << 3 | r.Unit;
            return BitConverter.GetBytes(stamp)
                .Concat(BitConverter.GetBytes(r.PeakTorque)).Concat(BitConverter.GetBytes(r.TargetTorque))
                .Concat(BitConverter.GetBytes((ushort)r.PeakAngle)).Concat(BitConverter.GetBytes((ushort)r.TargetAngle))
                .Append((byte)status)
                .Concat(BitConverter.GetBytes(r.PresetId << 18 | r.BatchCount << 9 | r.CycleCount).Take(3)).ToArray();
        }

        /// <summary>19 ASCII characters: torque (6), unit, target torque (5), P/F, preset id (2),
        /// cycle count (3), preset type.</summary>
        private static byte[] AsciiRecord(SimulatedResult r) => Encoding.ASCII.GetBytes(
            r.PeakTorque.ToString("0.##", CultureInfo.InvariantCulture).PadLeft(6) + r.Unit
            + r.TargetTorque.ToString("0.##", CultureInfo.InvariantCulture).PadLeft(5) + (r.TorquePass ? "P" : "F")
            + r.PresetId.ToString("00") + r.CycleCount.ToString("000") + r.PresetType);
    }
}
