/*
 * Builds bootloader and firmware-update command frames for the wrench and passes each one to
 * WrenchBluetoothConnector.Instance.WriteDONOTUSE, with one method per command. Every method
 * except SetBootLoader hands the connector's response string and error flag straight to the
 * caller's callback, so results arrive whenever the connector invokes it. Single-byte commands
 * contain only the command code, while image size and data validation append big-endian payload
 * bytes. One shared instance is reached through BLEProtocolObject, and the methods keep no state
 * between calls, so the order of the update steps is up to the caller.
 */
using System;
using System.Text;
using Wrench.API.WinUI3.Bluetooth;
using Wrench.API.WinUI3.Protocol;
using Wrench.API.WinUI3.Models;
using System.Collections.Generic;

namespace Wrench.API.WinUI3.Protocol
{
    /// <summary>
    /// Full BLE path : Phone (write char) => OpenEndWrench (Command char) => 
    /// OpenEndWrench (Response char) => Phone (Response char)
    /// 
    /// BLE characteristics :
    ///     1. createWrenchData (notify, write)
    ///     2. createWrenchProtocol (write)
    ///     3. createWrenchFirmware (write, no response)
    ///     4. createWrenchLog (notify)
    /// </summary>
    class BLEProtocols
    {
        // Firmware Download
        private static BLEProtocols bLEProtocol = null;
        /// <summary>
        /// Guards the first creation of bLEProtocol in BLEProtocolObject.
        /// </summary>
        private static readonly object lockObject = new object();

        private Dictionary<string, byte[]> byteArrayCommunicationDataCollection = new Dictionary<string, byte[]>();

        /*
        * input string => "27"
        */
        public const string START_BOOTLOADER = "27";
        // 3.1 SetBootloader command : none
        // 3.3.1 Indicate DFU command
        public const int BOOTLOADER_START_DFU = 0x60;
        // 3.3.2 SetImageSize command
        public const int BOOTLOADER_IMAGE_SIZE = 0x61;
        // 3.3.5 Get Protocol version command
        public const int BOOTLOADER_GET_PROTOCOL_VERSION = 0x62;
        // 3.3.5 Get Window Size version command
        public const int BOOTLOADER_GET_WINDOW_SIZE = 0x63;
        // 3.3.7 GetPacketSize command
        public const int BOOTLOADER_GET_PACKET_SIZE = 0x64;
        // 3.3.4 StatusResponse command
        public const int BOOTLOADER_STATUS_RESPONSE = 0x65;
        // 3.3.8 BeginDataTransfer command
        public const int BOOTLOADER_BEGIN_DATA_TRANSFER = 0x70;
        // 3.3.13 GetNextSequence
        public const int BOOTLOADER_NEXT_SEQUENCE = 0x73;
        // 3.3.17 BeginDataValidation
        public const int BOOTLOADER_DATA_VALIDATION = 0x75;
        // 3.3.19 ActivateImage
        public const int BOOTLOADER_ACTIVATE_IMAGE = 0x76;

        // READ/WRITE
        public const int READ_OPERATION = 1;
        public const int WRITE_OPERATION = 2;
        // EnableProtocol command type
        public const string READ_PROTOCOL = "98"; // characteristic path createWrenchProtocol should be called
        /// <summary>
        /// Prefixed to START_BOOTLOADER in SetBootLoader, which gives the ASCII text "9927" that is
        /// sent to the tool.
        /// </summary>
        public const string WRITE_PROTOCOL = "99"; // characteristic path createWrenchProtocol should be called

        public const string OPERATION_FAILED = "Tool_Operation_Failed";
        public const string OPERATION_SUCCESS = "Tool_Operation_Success";

        public BLEProtocols()
        {

        }

        /// <summary>
        /// Sends a text command as ASCII bytes rather than a numeric code. Unlike the other
        /// commands, the caller's callback runs only after WriteDONOTUSE returns, using whatever
        /// ErrorCheck the lambda has stored in err by then, and the response string is not passed
        /// on.
        /// </summary>
        internal void SetBootLoader(Action<string, bool> setBootLoaderCallback)
        {
            const string bootloader = WRITE_PROTOCOL + START_BOOTLOADER;
            var data = System.Text.Encoding.ASCII.GetBytes(bootloader);
            ErrorCheck err = new ErrorCheck();
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(data, (_, error) =>
                err = error
            );

            setBootLoaderCallback(err.Error, err.HasError);
        }

        internal void BootLoaderStartDFU(Action<string, bool> BootLoaderstartDFUCallback)
        {
            // The int constant fits in a byte, so the implicit constant conversion in the array
            // initializer compiles; a code above 0xFF or a non-const value would not compile here.
            var cmd = new byte[] { BOOTLOADER_START_DFU };
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(cmd, (response, error) =>
            {
                BootLoaderstartDFUCallback(response, error.HasError);
            });
        }

        internal void BootLoaderImageSize(ulong fileSize, Action<string, bool> BootLoaderImagesizeCallback)
        {
            // The frame is the command byte followed by the size as three bytes, most significant
            // first, so only the low 24 bits of fileSize are sent. For example, 200000 (0x030D40)
            // gives 0x61 0x03 0x0D 0x40.
            var cmd = new byte[4];
            cmd[0] = BOOTLOADER_IMAGE_SIZE; 
            cmd[1] = (byte)(fileSize >> 16); // firm size in order of MSB to LSB
            cmd[2] = (byte)(fileSize >> 8);
            cmd[3] = (byte)(fileSize);
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(cmd, (response, error) =>
            {
                BootLoaderImagesizeCallback(response, error.HasError);
            });
        }

        internal void BootLoaderGetProtocolVersion(Action<string, bool> BootLoaderGetProtocolVersionCallback)
        {
            var cmd = new byte[] { BOOTLOADER_GET_PROTOCOL_VERSION };
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(cmd, (response, error) =>
            {
                BootLoaderGetProtocolVersionCallback(response, error.HasError);
            });
        }

        internal void BootLoaderGetWindowSize(Action<string, bool> BootLoaderGetWindowSizeCallback)
        {
            var cmd = new byte[] { BOOTLOADER_GET_WINDOW_SIZE };
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(cmd, (response, error) =>
            {
                BootLoaderGetWindowSizeCallback(response, error.HasError);
            });
        }

        internal void BootLoaderGetPacketSize(Action<string, bool> BootLoaderGetPacketSizeCallback)
        {
            var cmd = new byte[] { BOOTLOADER_GET_PACKET_SIZE };
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(cmd, (response, error) =>
            {
                BootLoaderGetPacketSizeCallback(response, error.HasError);
            });
        }

        internal void BootLoaderStatusResponse(Action<string, bool> BootLoaderStatusResponse)
        {
            var cmd = new byte[] { BOOTLOADER_STATUS_RESPONSE };
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(cmd, (response, error) =>
            {
                BootLoaderStatusResponse(response, error.HasError);
            });
        }

        internal void BootLoaderBeginDataTransfer(Action<string, bool> BootLoaderBeginDataTransfer)
        {
            var cmd = new byte[] { BOOTLOADER_BEGIN_DATA_TRANSFER };
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(cmd, (response, error) =>
            {
                BootLoaderBeginDataTransfer(response, error.HasError);
            });
        }

        /// <summary>
        /// Each inner list is written as its own packet in list order, and the callback runs once
        /// per packet. An empty list writes nothing and never calls back.
        /// </summary>
        internal void BootLoaderWriteFirmwareData(int sequence, List<List<byte>> data, Action<string, bool> BootLoaderWriteFirmwareData)
        {
            foreach (var d in data)
            {
                WrenchBluetoothConnector.Instance.WriteDONOTUSE(d.ToArray(), (response, error) =>
                {
                    BootLoaderWriteFirmwareData(response, error.HasError);
                });
            }
        }

        internal void BootLoaderGetNextSequence(Action<string, bool> BootLoaderGetNextSequence)
        {
            var cmd = new byte[] { BOOTLOADER_NEXT_SEQUENCE };
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(cmd, (response, error) =>
            {
                BootLoaderGetNextSequence(response, error.HasError);
            });
        }

        internal void BootLoaderBeginDataValidation(Action<string, bool> BootLoaderBeginDataValidation, int crc)
        {
            // Only the low 16 bits of crc are sent, high byte first, followed by a zero byte. For
            // example, crc 0xABCD gives 0x75 0xAB 0xCD 0x00.
            var cmd = new byte[4];
            cmd[0] = BOOTLOADER_DATA_VALIDATION;
            cmd[1] = (byte)(crc >> 8) ; cmd[2] = (byte)(crc); cmd[3] = 0; //crc byte 0 is 0x00
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(cmd, (response, error) =>
            {
                BootLoaderBeginDataValidation(response, error.HasError);
            });
        }

        internal void BootLoaderActivateImage(Action<string, bool> BootLoaderActivateImage)
        {
            var cmd = new byte[] { BOOTLOADER_ACTIVATE_IMAGE };
            WrenchBluetoothConnector.Instance.WriteDONOTUSE(cmd, (response, error) =>
            {
                BootLoaderActivateImage(response, error.HasError);
            });
        }

        #region BLEProtocolObject

        /// <summary>
        /// Creates the shared instance on first use. The outer null check skips the lock once the
        /// instance exists. The inner check stops two threads that both passed the outer check from
        /// each creating an instance.
        /// </summary>
        internal static BLEProtocols BLEProtocolObject
        {
            get
            {
                if (bLEProtocol == null)
                {
                    lock (lockObject)
                    {
                        if (bLEProtocol == null)
                        {
                            bLEProtocol = new BLEProtocols();
                        }
                    }
                }

                return bLEProtocol;
            }
        }
        #endregion
    }
}
