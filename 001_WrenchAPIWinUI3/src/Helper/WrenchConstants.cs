/*
 * Holds the GATT service and characteristic UUID strings the client looks up, the lowest firmware
 * version it accepts, and the user-facing error texts. Everything is static and set once at type
 * initialization.
 */
using System;
using Windows.Devices.Enumeration;

namespace Wrench.API.WinUI3.Helper
{
    internal static class WrenchConstants
    {

        internal static class BleServiceUUID
        {
            internal static string ServicePrivateId = "93e71000-5e9d-4804-8298-ee949daeada0";
            /// <summary>
            /// Standard Bluetooth SIG Device Information (0x180A) UUID and, below, Battery Service
            /// (0x180F), both in the 16-bit base form.
            /// </summary>
            internal static string ServiceDeviceInfoId = "0000180a-0000-1000-8000-00805f9b34fb";
            internal static string ServiceBatteryInfoID = "0000180F-0000-1000-8000-00805F9B34FB";

            /// <summary>
            /// Standard Firmware Revision String characteristic (0x2A26).
            /// </summary>
            public static string FirmwareVersionCharacteristicID = "00002a26-0000-1000-8000-00805f9b34fb";

            internal static string CDCharacteristicID = "AF090331-C221-4081-BF4C-D525CF30EFB9";
            internal static string CCCharacteristicID = "1077df3e-8e9a-4d8b-9eb4-e4afb27b95ca";

            internal static string TorqueReportCharacteristicID = "93e71011-5e9d-4804-8298-ee949daeada0";
            internal static string OfflineTorqueReportCharacteristicID = "D8901108-D85D-11EB-B8BC-0242AC130003";
        }

        public static System.Version MinimumSupportedVersion = new System.Version("2.1.3.0");

        internal static class Messages
        {
            public static string FirmwareVersionValidation = "Firmware version not availabe.";
            public static string BluetoothConnectionValidation = "Please connect to BLE wrench first.";
            public static string ApiUsageFirmwareValidation = "A firmware upgrade is required for the wrench. The minimum required firmware version is " + WrenchConstants.MinimumSupportedVersion?.ToString() + " .";
            public static string RadioBusyMessage = "The radio is busy. Wait for response from callback before calling another method.";
            public static string GenericErrorMessage = "Some error occurred, Please try again.";
        }
    }
}
