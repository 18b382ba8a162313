namespace Wrench.API.WinUI3.Models
{
    /// <summary>
    /// Used to show the list of available devices in the Connect bluetooth tab
    /// </summary>
    public class BluetoothDetail
    {
        /// <summary>
        /// Get the name of the device
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Get the address (mac address) of the device represented in HEX format
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Get the address (mac address) of the device represented in unsigned long format
        /// </summary>
        public ulong AddressInUlong { get; set; }

        /// <summary>
        /// Get this value to know if the device is in range
        /// </summary>
        public bool IsInRange { get; set; }

        /// <summary>
        /// Get this value to know if this device is connected
        /// </summary>
        public bool IsActive { get; set; }

    }
}
