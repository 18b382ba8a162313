/*
 * Stands in for Windows.Devices.Bluetooth.GenericAttributeProfile as the wrench library uses it:
 * services and characteristics of one simulated wrench seen through one device handle. Reads and
 * writes go to the wrench while the handle is connected; the wrench's notifications and indications
 * arrive through ValueChanged once the client characteristic configuration descriptor enables them.
 */
using BleSimulator;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    /// <summary>
    /// Only two of the statuses Windows defines exist here; ProtocolError and AccessDenied, which
    /// the real API can return, never occur with this stub.
    /// </summary>
    public enum GattCommunicationStatus { Success = 0, Unreachable = 1 }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None = 0, Notify = 1, Indicate = 2 }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) { Services = services; }

        /// <summary>
        /// Status is always Success here, unlike Windows, which can report Unreachable or another
        /// failure for service discovery.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) { Characteristics = characteristics; }

        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value) { Status = status; Value = value; }

        public GattCommunicationStatus Status { get; }
        public IBuffer Value { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) { CharacteristicValue = value; }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        internal GattDeviceService(BluetoothLEDevice device, Guid uuid, params Guid[] characteristics)
        {
            Device = device;
            Uuid = uuid;
            Characteristics = characteristics.Select(c => new GattCharacteristic(this, c)).ToList();
        }

        internal IReadOnlyList<GattCharacteristic> Characteristics { get; }

        public Guid Uuid { get; }
        public BluetoothLEDevice Device { get; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync() =>
            AsyncOperation<GattCharacteristicsResult>.FromResult(new GattCharacteristicsResult(Characteristics));

        public void Dispose() { }
    }

    public sealed class GattCharacteristic
    {
        private GattClientCharacteristicConfigurationDescriptorValue configuration;

        internal GattCharacteristic(GattDeviceService service, Guid uuid)
        {
            Service = service;
            Uuid = uuid;
        }

        public Guid Uuid { get; }
        public GattDeviceService Service { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        private bool IsConnected => Service.Device.ConnectionStatus == BluetoothConnectionStatus.Connected;

        private SimulatedWrench Wrench => Service.Device.Wrench;

        public IAsyncOperation<GattReadResult> ReadValueAsync() => ReadValueAsync(BluetoothCacheMode.Uncached);

        /// <summary>
        /// The cache mode is ignored: every read goes to the simulated wrench, whereas Windows
        /// answers a Cached read from its cache.
        /// </summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) =>
            AsyncOperation<GattReadResult>.FromResult(IsConnected
                ? new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(Wrench.Read(Uuid)))
                : new GattReadResult(GattCommunicationStatus.Unreachable, null));

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            if (!IsConnected)
                return AsyncOperation<GattCommunicationStatus>.FromResult(GattCommunicationStatus.Unreachable);
            // Only a ByteBuffer is accepted; any other IBuffer fails the cast here, though Windows
            // takes any IBuffer.
            Wrench.Write(((ByteBuffer)value).Bytes);
            return AsyncOperation<GattCommunicationStatus>.FromResult(GattCommunicationStatus.Success);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Indicate && Wrench.RefusesIndications)
                throw new InvalidOperationException("The attribute cannot be written.");
            configuration = clientCharacteristicConfigurationDescriptorValue;
            if (configuration == GattClientCharacteristicConfigurationDescriptorValue.Indicate)
                Wrench.Subscribed(Uuid);
            return AsyncOperation<GattCommunicationStatus>.FromResult(GattCommunicationStatus.Success);
        }

        internal void Raise(byte[] value)
        {
            if (configuration != GattClientCharacteristicConfigurationDescriptorValue.None)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
        }
    }
}
