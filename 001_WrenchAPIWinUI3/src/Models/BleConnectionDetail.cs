/*
 * Holds the results of connecting to a wrench as public nullable fields. Each field stays null
 * until the connection step that fills it has run, so readers must check for null before using it.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Wrench.API.WinUI3.Models
{
    /// <summary>
    /// Internally used class to hold intermediate connection establishment results and references
    /// </summary>
    class BleConnectionDetail
    {
        public BluetoothLEDevice? bluetoothLEDevice;               //The selected device
        public GattDeviceServicesResult? gattDeviceServicesResult; //The list of services proposed by the selected device 
        public GattCharacteristic? writeCharacteristic;
        public GattCharacteristic? readCharacteristic;
        public GattCharacteristic? binaryTorqueReportCharacteristic;
        public System.Version? FirmwareVersion;
    }
}
