/*
 * Stands in for Windows.Devices.Bluetooth and Windows.Devices.Bluetooth.Advertisement as the wrench
 * library uses them. A BluetoothLEDevice is one handle on a simulated wrench: opening its GATT
 * services connects it, Dispose or the wrench dropping the link disconnects it, and either raises
 * ConnectionStatusChanged. The advertisement watcher reports, every 200 ms while the Bluetooth radio
 * is on, each simulated wrench whose advertised services include every UUID of the filter.
 */
using BleSimulator;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached = 0, Uncached = 1 }

    public enum BluetoothConnectionStatus { Disconnected = 0, Connected = 1 }

    public sealed class BluetoothSignalStrengthFilter
    {
        public short? InRangeThresholdInDBm { get; set; }
        public short? OutOfRangeThresholdInDBm { get; set; }
        public TimeSpan? OutOfRangeTimeout { get; set; }
        public TimeSpan? SamplingInterval { get; set; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly SimulatedWrench Wrench;
        private GattDeviceServicesResult services;
        private bool isDisposed;

        private BluetoothLEDevice(SimulatedWrench wrench) { Wrench = wrench; }

        public ulong BluetoothAddress => Wrench.Address;

        public string Name => Wrench.Name;

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var wrench = SimulatedWrench.Find(bluetoothAddress);
            return AsyncOperation<BluetoothLEDevice>.FromResult(wrench == null ? null : new BluetoothLEDevice(wrench));
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            if (!isDisposed && ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                ConnectionStatus = BluetoothConnectionStatus.Connected;
                Wrench.Attach(this);
            }
            // The cache mode is ignored, and the services are built once per handle and reused
            // after that, whereas Windows reads them from the device again when Uncached is asked
            // for.
            services ??= new GattDeviceServicesResult(Wrench.CreateServices(this));
            return AsyncOperation<GattDeviceServicesResult>.FromResult(services);
        }

        internal GattCharacteristic Characteristic(Guid uuid) =>
            services?.Services.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Uuid == uuid);

        internal void Drop()
        {
            if (ConnectionStatus != BluetoothConnectionStatus.Connected)
                return;
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            Wrench.Detach(this);
            Task.Run(() => ConnectionStatusChanged?.Invoke(this, null));
        }

        public void Dispose()
        {
            isDisposed = true;
            Drop();
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive = 0, Active = 1 }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; }
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public sealed class BluetoothLEAdvertisementFilter
    {
        public BluetoothLEAdvertisement Advertisement { get; set; } = new BluetoothLEAdvertisement();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong address, BluetoothLEAdvertisement advertisement)
        {
            BluetoothAddress = address;
            Advertisement = advertisement;
        }

        public ulong BluetoothAddress { get; }
        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private CancellationTokenSource scanning;

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; set; } = new BluetoothSignalStrengthFilter();
        public BluetoothLEAdvertisementFilter AdvertisementFilter { get; set; } = new BluetoothLEAdvertisementFilter();

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            if (scanning != null)
                return;
            var token = (scanning = new CancellationTokenSource()).Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // Only the service UUIDs of the filter are matched. The filter's LocalName and
                    // this watcher's SignalStrengthFilter are ignored here, whereas Windows
                    // applies both the name and the signal-strength filters.
                    var wanted = AdvertisementFilter.Advertisement.ServiceUuids;
                    foreach (var advert in Radio.IsBluetoothOn ? SimulatedWrench.Advertisements() : [])
                    {
                        if (wanted.All(advert.Advertisement.ServiceUuids.Contains))
                            Received?.Invoke(this, advert);
                    }
                    await Task.Delay(200);
                }
            });
        }

        public void Stop()
        {
            scanning?.Cancel();
            scanning = null;
        }
    }
}
