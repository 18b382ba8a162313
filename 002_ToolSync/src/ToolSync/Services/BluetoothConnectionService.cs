/*
 * Single shared holder of whether a wireless link is up. Lazy builds it on first use of Instance,
 * thread-safe by default, and Fody adds change notification so bindings update when IsBLEConnected
 * is set.
 */
using System;
using PropertyChanged;

namespace ToolSync.Services
{
    [AddINotifyPropertyChangedInterface]
    public class BluetoothConnectionService
    {
        private static readonly Lazy<BluetoothConnectionService> _instance =
            new(() => new BluetoothConnectionService());

        private BluetoothConnectionService() { }

        public static BluetoothConnectionService Instance => _instance.Value;

        public bool IsBLEConnected { get; set; } = false;
    }
}
