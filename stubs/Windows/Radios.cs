/*
 * Stands in for Windows.Devices.Radios and Windows.Devices.WiFi as the wrench library uses them: the
 * machine's one Bluetooth radio, which starts switched off and is switched by SetStateAsync, and the
 * radio access request, which this stand-in always grants since it has no user to ask. The Wi-Fi
 * access request answers what its caller set, Allowed unless a test says otherwise.
 */
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioKind { Other = 0, WiFi = 1, MobileBroadband = 2, Bluetooth = 3 }

    public enum RadioState { Unknown = 0, On = 1, Off = 2 }

    public enum RadioAccessStatus { Unspecified = 0, Allowed = 1 }

    public sealed class Radio
    {
        private static readonly Radio bluetooth = new Radio { Kind = RadioKind.Bluetooth, State = RadioState.Off };

        public RadioKind Kind { get; private set; }

        public RadioState State { get; private set; }

        internal static bool IsBluetoothOn => bluetooth.State == RadioState.On;

        public static IAsyncOperation<RadioAccessStatus> RequestAccessAsync() => AsyncOperation<RadioAccessStatus>.FromResult(RadioAccessStatus.Allowed);

        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync() => AsyncOperation<IReadOnlyList<Radio>>.FromResult(new[] { bluetooth });

        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            State = value;
            return AsyncOperation<RadioAccessStatus>.FromResult(RadioAccessStatus.Allowed);
        }
    }
}

namespace Windows.Devices.WiFi
{
    public enum WiFiAccessStatus { Unspecified = 0, Allowed = 1, DeniedByUser = 2, DeniedBySystem = 3 }

    public sealed class WiFiAdapter
    {
        /// <summary>What the Wi-Fi access request answers; a test sets it to stand for a machine
        /// without Wi-Fi or with Wi-Fi access denied.</summary>
        public static WiFiAccessStatus AccessStatus { get; set; } = WiFiAccessStatus.Allowed;

        public static IAsyncOperation<WiFiAccessStatus> RequestAccessAsync() => AsyncOperation<WiFiAccessStatus>.FromResult(AccessStatus);
    }
}
