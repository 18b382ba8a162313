/*
 * Runs a firmware update on the one connected wrench as a chain of asynchronous steps joined by
 * instance fields. StartFirmwareInstallation checks the connection, finds the active tool, matches
 * the file name prefix to the tool's category, then starts a 30 second timeout and requests the
 * bootloader. The disconnect that follows makes the connection handler, registered in the private
 * constructor, reconnect and, after a pause, begin the bootloader handshake. Each handshake
 * callback sends the next request. Firmware then goes out in windows of packets, is validated by
 * CRC and activated, and the final disconnect reports Pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Wrench.API.WinUI3.Models;
using static Wrench.API.WinUI3.Protocol.BLEProtocols;
using static Wrench.API.WinUI3.Protocal.ProtocolValues;
using static Wrench.API.WinUI3.Bluetooth.WrenchFirmwareUpdateManager;

namespace Wrench.API.WinUI3.Bluetooth
{
    /// <summary>
    /// Provides configuration and parameter managing functions over bluetooth for monitoring firmware version of the wrench and updating firmware of the wrench.
    /// </summary>
    public class WrenchFirmwareUpdateManager
    {
        #region Firmware Update properties

        /// <summary>
        /// Result given to the completion callback: Pass only after activation and the tool's next
        /// disconnect, Fail for any rejected start or timeout.
        /// </summary>
        public enum FirmwareUpdateStatus
        {
            Pass = 0,
            Fail = 1,
        };

        /// <summary>
        /// Set once validation succeeds and activation is requested; the next disconnect then
        /// counts as a finished update and reports Pass.
        /// </summary>
        private bool isActivatingFirmware;
        /// <summary>
        /// True from the bootloader request until data validation begins. While it is set,
        /// connection changes for the selected tool are treated as steps of the update.
        /// </summary>
        internal bool IsFirmwareUpdating;
        /// <summary>
        /// Marks the next disconnect of the selected tool as the expected drop into the bootloader,
        /// which triggers the reconnect; it is cleared after that one use.
        /// </summary>
        private bool isBootloaderInitiated;

        private static WrenchFirmwareUpdateManager instance = null;
        private static readonly object lockObject = new object();

        /// <summary>
        /// Generator used by GetCRC for the 16-bit checksum sent with the validation request.
        /// </summary>
        private int POLYNOMIAL = 0x1021;
        /// <summary>
        /// First byte of every firmware data packet, ahead of the sequence byte and the packet
        /// size.
        /// </summary>
        private const int BOOTLOADER_WRITE_FIRMWAREDATA = 0x71;

        /// <summary>
        /// The int is a step number from 1 to 5 during setup, then a byte count during transfer,
        /// and the file size at validation's end.
        /// </summary>
        private Action<int, string, ErrorCheck> progressCallback;
        private Action<FirmwareUpdateStatus, ErrorCheck> completionCallback;
        /// <summary>
        /// Started just before the bootloader request. If the tool has not disconnected within 30
        /// seconds it reports Fail, and WrenchDisconnectAfterBootloader stops it.
        /// </summary>
        private System.Timers.Timer OperationTimer;


        private string wrenchCategory;
        /// <summary>
        /// Packets per window and bytes per packet, both taken from the tool's replies during the
        /// handshake.
        /// </summary>
        private int windowSize;
        private int packetSize;
        /// <summary>
        /// Set when the file has run out, so the next matching sequence reply starts validation
        /// instead of sending another window.
        /// </summary>
        private bool isLastWindowProcessing = false;
        /// <summary>
        /// Keeps validation from starting twice when more than one reply arrives after the last
        /// window.
        /// </summary>
        private bool isDataValidationStarted = false;
        /// <summary>
        /// Index of the next packet to send. It grows past 255 while only its low byte is sent, and
        /// it is moved back when the tool reports a different sequence.
        /// </summary>
        private int seq;
        private byte[] firmwareFileBytes;
        private int firmwareFileSize;
        private int progressValue = 0;
        private UInt64 fileSize = 0;

        /// <summary>
        /// Tool returned by GetActiveWrench at start; its address filters connection events, and it
        /// is the device reconnected after the bootloader drop.
        /// </summary>
        internal BluetoothDetail selectedBLEDevice = null;

        #endregion

        #region Public Function

        /// <summary>
        /// Starts the Firmware Installation procedure and informs progress through callbacks.
        /// </summary>
        /// <param name="firmwareFileBytes">Byte Array of 
        /// firmware file.</param>
        /// <param name="fileName">Name of the firmware file.</param>
        /// <param name="completionCallback">Action method to be invoked when firmware installation is completed.</param>
        /// <param name="progressCallback">Action method invoked to showcase progress of the firmware installation.</param>
        public async void StartFirmwareInstallation(byte[] firmwareFileBytes, string fileName, Action<FirmwareUpdateStatus, ErrorCheck> completionCallback, Action<int, string, ErrorCheck> progressCallback)
        {
            // Callbacks and file are stored first because every later step reads them from these
            // fields, on whatever thread the replies arrive.
            this.progressCallback = progressCallback;
            this.completionCallback = completionCallback;
            this.firmwareFileBytes = firmwareFileBytes;

            // Early rejections go straight to completionCallback with Fail, before any update flag
            // is set.
            if (WrenchBluetoothConnector.Instance.isConnecting == true)
            {
                this.completionCallback(FirmwareUpdateStatus.Fail, new ErrorCheck() { HasError = true, Error = "Please wait for the tool to connect before starting firmware update" });
                return;
            }

            if (WrenchBluetoothConnector.Instance.bleConnectionDetailCollection.Count > 1)
            {
                this.completionCallback(FirmwareUpdateStatus.Fail, new ErrorCheck() { HasError = true, Error = "Only one tool should be connected while updating firmware." });
                return;
            }

            // fileSize holds the same length as an unsigned 64-bit value for the image size
            // request.
            firmwareFileSize = firmwareFileBytes.Count();
            fileSize = (UInt64)firmwareFileSize;

            selectedBLEDevice = null;
            // Each callback-based call is wrapped in a TaskCompletionSource so the steps run in
            // order. Because the method is async void, the caller gets control back at the first
            // await and learns the outcome only through the callbacks.
            var tcs1 = new TaskCompletionSource<bool>();
            WrenchBluetoothConnector.Instance.GetActiveWrench((activeTool, errorcheck) =>
            {
                if (errorcheck.HasError)
                {
                    this.completionCallback(FirmwareUpdateStatus.Fail, errorcheck);
                    tcs1.TrySetResult(false);
                    return;
                }
                this.selectedBLEDevice = activeTool;
                tcs1.TrySetResult(true);
            });
            await tcs1.Task;

            if (tcs1.Task.Result == false) { return; }

            tcs1 = new TaskCompletionSource<bool>();
            WrenchIdentificationManager wrenchIdentification = new WrenchIdentificationManager();
            wrenchIdentification.ReadWrenchCategory((a, b) =>
            {
                if (b.HasError)
                {
                    this.completionCallback(FirmwareUpdateStatus.Fail, b);
                    tcs1.TrySetResult(false);
                    return;
                }
                wrenchCategory = a.ToString();
                tcs1.TrySetResult(true);
            });
            if (await tcs1.Task)
            {
                // The file name must start with the prefix for the tool's category: 3200 for
                // Standard, 2200 for MicroCTECH, 2100 for Screwdriver. Any other pairing,
                // including an unlisted category, fails here before anything is sent to the tool.
                if (!((wrenchCategory == WrenchCategory.Standard.ToString() && fileName.StartsWith("3200")) ||
                        (wrenchCategory == WrenchCategory.MicroCTECH.ToString() && fileName.StartsWith("2200")) || (wrenchCategory == WrenchCategory.Screwdriver.ToString() && fileName.StartsWith("2100"))))
                {
                    this.completionCallback(FirmwareUpdateStatus.Fail, new ErrorCheck() { HasError = true, Error = "Please select the correct firmware file." });
                    return;
                }
                // Transfer flags are reset so state from a previous run does not carry over.
                // IsFirmwareUpdating and isBootloaderInitiated are set before SetBootLoader, so
                // the disconnect it causes is already routed to the reconnect path.
                isDataValidationStarted = false;
                isLastWindowProcessing = false;
                IsFirmwareUpdating = true;

                tcs1 = new TaskCompletionSource<bool>();
                isBootloaderInitiated = true;
                // The timeout runs from before the request, so the drop it causes always finds
                // this run's timer to stop.
                OperationTimer = new System.Timers.Timer(30 * 1000);
                OperationTimer.Elapsed += OperationTimer_Elapsed;
                OperationTimer.Start();
                BLEProtocolObject.SetBootLoader((a1, b1) =>
                {
                    // A true flag means SetBootLoader failed, with the error text in a1. Clearing
                    // IsFirmwareUpdating makes the handler ignore later connection changes.
                    if (b1)
                    {
                        OperationTimer.Stop();
                        this.completionCallback(FirmwareUpdateStatus.Fail, new ErrorCheck() { Error = a1, HasError = true });
                        this.IsFirmwareUpdating = false;
                        tcs1.TrySetResult(false);
                        return;
                    }
                    this.progressCallback(1, "Starting bootloader", new ErrorCheck() { HasError = false });
                    tcs1.TrySetResult(true);
                });
                await tcs1.Task;
                if (tcs1.Task.Result == false)
                {
                    return;
                }
            }
        }

        #endregion
        #region Private methods

        /// <summary>
        /// Runs on a thread-pool thread when the timeout passes; it stops the timer, clears the
        /// update flags so a late drop into the bootloader is no longer followed, and reports Fail.
        /// </summary>
        private void OperationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            OperationTimer.Stop();
            IsFirmwareUpdating = false;
            isBootloaderInitiated = false;
            completionCallback(FirmwareUpdateStatus.Fail, new ErrorCheck() { Error = "Unable to start bootloader", HasError = true });
        }
        /// <summary>
        /// Called by the connection handler on the first disconnect after the bootloader request:
        /// stops the timeout and reconnects to the same tool.
        /// </summary>
        private void WrenchDisconnectAfterBootloader()
        {
            OperationTimer.Stop();
            WrenchBluetoothConnector.Instance.ConnectToDevice(selectedBLEDevice);
            progressCallback(2, "Connecting to tool please wait...", new ErrorCheck() { Error = "", HasError = false });
        }

        private void WrenchConnectedAfterBootloader()
        {
            progressCallback(3, "Tool connected", new ErrorCheck() { Error = "", HasError = false });

            // The handshake starts on a pool thread after an 8 second delay, so this handler
            // returns at once.
            Task.Run(async () =>
            {
                await Task.Delay(8000);
                BLEProtocolObject.BootLoaderStartDFU(StartDfuBootLoaderCallback);
            });
        }

        /// <summary>
        /// Each handshake step below checks a status byte of the reply, taken as UTF-8 bytes, and
        /// on success sends the next request with the next method as its callback. On failure it
        /// reports through progressCallback with HasError set under step 4, and the chain stops
        /// without calling completionCallback.
        /// </summary>
        private void StartDfuBootLoaderCallback(string arg1, bool arg2)
        {
            progressCallback(4, "Preparing for update...", new ErrorCheck() { Error = "", HasError = false });

            // A zero second byte counts as success here, in the image size reply and in the
            // validation reply.
            if (Encoding.UTF8.GetBytes(arg1)[1] == 0x00)
            {
                BLEProtocolObject.BootLoaderImageSize(fileSize, bootLoaderImagesizeCallback);
                return;
            }
            progressCallback(4, "Preparing for update...", new ErrorCheck() { Error = "Error occured while preparing for update : StartDfuBootLoaderCallback", HasError = true });
        }

        private void bootLoaderImagesizeCallback(string arg1, bool arg2)
        {
            if (Encoding.UTF8.GetBytes(arg1)[1] == 0x00)
            {
                BLEProtocolObject.BootLoaderGetProtocolVersion(bootLoaderGetProtocolVersionCallback);
                return;
            }
            progressCallback(4, "Preparing for update...", new ErrorCheck() { Error = "Error occured while preparing for update : bootLoaderImagesizeCallback", HasError = true });

        }

        private void bootLoaderGetProtocolVersionCallback(string arg1, bool arg2)
        {
            // This reply, like the window size and packet size replies, is checked by its first
            // byte instead.
            if (Encoding.UTF8.GetBytes(arg1)[0] == BOOTLOADER_GET_PROTOCOL_VERSION)
            {
                BLEProtocolObject.BootLoaderGetWindowSize(bootLoaderGetWindowSizeCallback);
                return;
            }
            progressCallback(4, "Preparing for update...", new ErrorCheck() { Error = "Error occured while preparing for update : bootLoaderGetProtocolVersionCallback", HasError = true });
        }

        private void bootLoaderGetWindowSizeCallback(string arg1, bool arg2)
        {
            var bytes = Encoding.UTF8.GetBytes(arg1);

            // The window size is read from the second byte before the first byte is checked.
            windowSize = bytes[1];

            if (bytes[0] == BOOTLOADER_GET_WINDOW_SIZE)
            {
                BLEProtocolObject.BootLoaderGetPacketSize(bootLoaderGetPacketSizeCallback);
                return;
            }
            progressCallback(4, "Preparing for update...", new ErrorCheck() { Error = "Error occured while preparing for update : bootLoaderGetWindowSizeCallback", HasError = true });
        }

        private void bootLoaderGetPacketSizeCallback(string arg1, bool arg2)
        {
            var bytes = Encoding.UTF8.GetBytes(arg1);

            packetSize = bytes[1];

            if (bytes[0] == BOOTLOADER_GET_PACKET_SIZE)
            {
                BLEProtocolObject.BootLoaderBeginDataTransfer(bootLoaderBeginDataTransfer);
                return;
            }
            progressCallback(4, "Preparing for update...", new ErrorCheck() { Error = "Error occured while preparing for update : bootLoaderGetPacketSizeCallback", HasError = true });
        }

        private void bootLoaderBeginDataTransfer(string arg1, bool b)
        {
            var value = Encoding.UTF8.GetBytes(arg1);

            // Transfer starts at packet 0. Passing "0" below makes the sequence match on the first
            // call, so the first window is sent directly.
            seq = 0;

            if (value[1] == 0x00)
            {
                progressCallback(5, "Updating firmware on tool please wait...", new ErrorCheck() { Error = " ", HasError = false });
                bootLoaderBeginDataTransferCallback("0", false);
                return;
            }
            progressCallback(4, "Preparing for update...", new ErrorCheck() { Error = "Error occured while preparing for update : bootLoaderBeginDataTransfer", HasError = true });
        }

        /// <summary>
        /// Runs after every window and every next-sequence query, with the sequence the tool
        /// expects. It either resends from that point, sends the next window, or starts validation
        /// once the last window is acknowledged.
        /// </summary>
        private void bootLoaderBeginDataTransferCallback(string arg1, bool b)
        {
            // A dropped connection or a true error flag ends the transfer here with no callback.
            if (WrenchBluetoothConnector.Instance.bluetoothLEDevice == null || WrenchBluetoothConnector.Instance.bluetoothLEDevice.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Disconnected || b == true)
            {
                // device disconnected
                return;
            }
            var valueseq = Convert.ToByte(arg1);

            // Sequences are compared by low byte only. On a mismatch, seq is rewound to the tool's
            // packet, with the gap wrapping at 256: seq 10 with reply 7 gives a difference of 3
            // and seq 7; seq 258 (low byte 2) with reply 250 gives -248, so seq drops by 8 to 250.
            // The last-window flag is cleared so that window is sent again.
            if (valueseq != (byte)seq)
            {
                isLastWindowProcessing = false;
                var seqDifference = (byte)seq - Convert.ToByte(arg1);

                if (seqDifference > 0)
                {
                    seq -= seqDifference;
                }
                else
                {
                    seq -= (seqDifference + 256);

                }
            }

            // Only a reply whose sequence matches after the last window reaches this branch.
            if (isLastWindowProcessing)
            {
                if (isDataValidationStarted == false)
                {
                    // The last window's write and its next-sequence query both use this callback,
                    // so two replies can arrive. The double check under the lock lets only one of
                    // them start validation.
                    lock (this)
                    {
                        if (isDataValidationStarted == false)
                        {
                            progressCallback(progressValue, "Validating firmware data, please wait...", new ErrorCheck() { Error = " ", HasError = false });
                            isDataValidationStarted = true;
                            // Clearing IsFirmwareUpdating here sends the activation disconnect to
                            // the isActivatingFirmware branch of the connection handler.
                            IsFirmwareUpdating = false;
                            progressValue = 0;
                            // The CRC covers the whole file and goes with the validation request.
                            BLEProtocolObject.BootLoaderBeginDataValidation(BootLoaderBeginDataValidationCallback, GetCRC(firmwareFileBytes.Select(o => (sbyte)o).ToArray()));
                        }
                    }
                }
            }
            else
            {

                var dataTransferList = new List<List<byte>>();

                // Builds one window of up to windowSize packets. Each packet is 0x71, the low byte
                // of seq, packetSize, then up to packetSize file bytes from offset seq times
                // packetSize. With packetSize 128 and windowSize 4, starting at seq 0 it builds
                // packets 0 to 3 covering bytes 0 to 511 and leaves seq at 4. Being do-while, it
                // builds at least one packet per call.
                do
                {
                    var Data = firmwareFileBytes.Skip(seq * packetSize).Take(packetSize).ToArray();

                    if (Data.Count() > 0)
                    {
                        var firmware = new List<byte>();

                        firmware.Add(BOOTLOADER_WRITE_FIRMWAREDATA);
                        firmware.Add((byte)seq);
                        firmware.Add((byte)packetSize);
                        firmware.AddRange(Data);
                        dataTransferList.Add(firmware);
                    }
                    else
                    {
                        // An empty slice means the file is used up, so no further packets are
                        // built for this window.
                        isLastWindowProcessing = true;
                        break;
                    }

                    seq++;


                } while (dataTransferList.Count() < windowSize);

                if (dataTransferList.Any())
                {
                    // Progress is the byte offset reached, seq times packetSize, for example 512
                    // after the window above.
                    progressValue = seq * packetSize;
                    progressCallback(progressValue, "Updating firmware on tool please wait...", new ErrorCheck() { Error = " ", HasError = false });
                    // The next seq's low byte is sent along with the packets. This same method is
                    // the reply callback, so each reply from the tool drives the next window.
                    BLEProtocolObject.BootLoaderWriteFirmwareData((byte)seq, dataTransferList, bootLoaderBeginDataTransferCallback);

                    // When this window reached the end of the file, the tool is also asked for its
                    // next sequence, and that reply starts validation.
                    if (isLastWindowProcessing)
                    {
                        BLEProtocolObject.BootLoaderGetNextSequence(bootLoaderBeginDataTransferCallback);
                    }
                }
                else
                {
                    // No bytes were left for this window, so only the next-sequence query is sent.
                    isLastWindowProcessing = true;
                    BLEProtocolObject.BootLoaderGetNextSequence(bootLoaderBeginDataTransferCallback);
                }

            }

        }

        /// <summary>
        /// Bitwise CRC-16, most significant bit first, starting from zero. Each byte is XORed into
        /// the top of the register, then eight shifts each XOR in POLYNOMIAL when bit 15 was set.
        /// Sign extension of the sbyte input only touches bits above 15, which never shift back
        /// down, so the masked 16-bit result equals that of the unsigned bytes.
        /// </summary>
        private int GetCRC(sbyte[] data)
        {
            int CRC1 = 0x0;

            for (int i = 0; i < data.Count(); i++)
            {
                CRC1 ^= (data[i] << 8);

                for (int j = 0; j < 8; j++)
                {
                    if ((CRC1 & 0x8000) == 0x8000)
                    {
                        CRC1 = ((CRC1 << 1)) ^ POLYNOMIAL;
                    }
                    else
                    {
                        CRC1 <<= 1;
                    }
                }

            }
            return CRC1 & 0xFFFF;
        }

        private void BootLoaderBeginDataValidationCallback(string arg1, bool arg2)
        {
            // On success, activation is requested with an empty callback; Pass comes only from the
            // connection handler when the tool then disconnects. A failed validation goes to
            // progressCallback with HasError set, not to completionCallback.
            if (Encoding.UTF8.GetBytes(arg1)[1] == 0x00)
            {
                isActivatingFirmware = true;
                progressCallback(firmwareFileSize, "Activating new firmware. Once completed, tool will restart and app will disconnect.", new ErrorCheck() { Error = " ", HasError = false });
                BLEProtocolObject.BootLoaderActivateImage((a, b) =>
                {

                });
                return;
            }
            progressCallback(firmwareFileSize, "Validation Error", new ErrorCheck() { Error = "Validation failed, please turn off the wrench.", HasError = true });
            return;
        }

        #endregion
        #region Singleton setup

        /// <summary>
        /// Created on first use with double-checked locking; the private constructor keeps it to
        /// one manager, and so one connection handler, per process.
        /// </summary>
        public static WrenchFirmwareUpdateManager Instance
        {
            get
            {
                if (instance is null)
                {
                    lock (lockObject)
                    {
                        if (instance is null)
                        {
                            instance = new WrenchFirmwareUpdateManager();
                        }
                    }
                }
                return instance;
            }
        }

        private WrenchFirmwareUpdateManager()
        {
            // Registered once for the singleton's lifetime. During an update, events for the
            // selected tool are routed by state: a connect starts the handshake, the first
            // disconnect after the bootloader request reconnects, and any later disconnect clears
            // the update flag. Otherwise a disconnect while activating completes with Pass.
            WrenchBluetoothConnector.Instance.ConnectionChangedEventHandler += (bool isToolConnected, string address, Wrench.API.WinUI3.Models.ErrorCheck errorCheck) =>
            {
                // IsFirmwareUpdating is checked first, so selectedBLEDevice is read only while an
                // update is running.
                if (IsFirmwareUpdating && address == selectedBLEDevice.Address)
                {
                    if (isToolConnected == true)
                    {
                        WrenchConnectedAfterBootloader();
                    }
                    else if (isBootloaderInitiated)
                    {
                        WrenchDisconnectAfterBootloader();
                        isBootloaderInitiated = false;
                    }
                    else
                    {
                        IsFirmwareUpdating = false;
                    }

                    return;
                }

                if (isActivatingFirmware)
                {
                    if (!isToolConnected)
                    {
                        this.isActivatingFirmware = false;
                        this.completionCallback(FirmwareUpdateStatus.Pass, new ErrorCheck() { Error = " ", HasError = false });
                    }
                }

            };
        }

        #endregion
    }
}
