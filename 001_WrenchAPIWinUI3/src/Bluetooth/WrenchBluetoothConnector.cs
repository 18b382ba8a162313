/*
 * Connects Windows Bluetooth LE torque tools one request at a time. A queue feeds a single attempt
 * that repeatedly checks the link status and the tool's GATT services until the link has stayed
 * stable long enough, then subscribes to the tool's characteristics. A successful link is saved as
 * a BleConnectionDetail snapshot and becomes the active device. The active device's
 * characteristics live in shared fields, which SetActiveWrench swaps from those snapshots, so
 * commands, reads, battery queries and offline reports always go to whichever tool those fields
 * hold. Command replies come back through ReadCharacteristic_ValueChanged to one stored callback,
 * and SingleCommandSemaphore keeps a single command in flight. Live and stored results arrive as
 * characteristic notifications and are parsed into TorqueFasteningDetail objects.
 */
using System.Collections;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Wrench.API.WinUI3.Helper;
using Wrench.API.WinUI3.Helper.Locker;
using Wrench.API.WinUI3.Locker;
using Wrench.API.WinUI3.Logger;
using Wrench.API.WinUI3.Models;

namespace Wrench.API.WinUI3.Bluetooth
{
    /// <summary>
    /// Public members report through callbacks or events, not return values. Failures come back as
    /// an ErrorCheck with HasError set instead of being thrown; the exception is a null callback,
    /// which several methods reject with ArgumentNullException.
    /// </summary>
    public class WrenchBluetoothConnector
    {
        /// <summary>
        /// Raised for each live tightening result. On a parse or read failure the detail is null
        /// and errorCheck carries the message.
        /// </summary>
        public delegate void LiveTorqueReportDelegate(TorqueFasteningDetail torqueFasteningDetail, ErrorCheck errorCheck);

        /// <summary>
        /// Raised for every connect outcome and every disconnect the stack reports. address is the
        /// hex text of the tool's address. For an already connected tool, isConnected is true and
        /// HasError is false.
        /// </summary>
        public delegate void ConnectionDelegate(bool isConnected, string address, ErrorCheck errorCheck);

        public event ConnectionDelegate ConnectionChangedEventHandler;

        public event LiveTorqueReportDelegate LiveTorqueReportEventHandler;

        /// <summary>
        /// Device instance for the attempt currently running. DisposeAndFetchBluetoothLE replaces
        /// it during retries. After a successful attempt the same object is handed to
        /// PerformPostConnectionTasks and becomes bluetoothLEDevice.
        /// </summary>
        private Windows.Devices.Bluetooth.BluetoothLEDevice bluetoothLEDeviceTemp;
        /// <summary>
        /// True while one attempt is running. ProcessQueue starts nothing new until EndProcessQueue
        /// clears it, so every exit path of an attempt must end by calling EndProcessQueue or the
        /// queue stalls.
        /// </summary>
        internal bool isConnecting;

        /// <summary>
        /// Firmware of the active tool. CheckValidCommunication compares it with
        /// WrenchConstants.MinimumSupportedVersion to block protocol commands on older tools.
        /// </summary>
        internal Version FirmwareVersion;
        /// <summary>
        /// Address that Disconnect recorded just before disposing the device. The status-change
        /// handler compares it with the dropped tool's address to decide whether to release
        /// OfflineTorqueReportSemaphore.
        /// </summary>
        internal string disconnectedAddress;

        /// <summary>
        /// Only one slot exists for a command reply. Every write or read overwrites it, so a reply
        /// is always delivered to the callback of the most recent command.
        /// </summary>
        private Action<string, ErrorCheck> readCharacteristicCallback;
        private Action<TorqueFasteningDetail, ErrorCheck> offlineTorqueReportCharacteristicCallback;

        /// <summary>
        /// The characteristic fields describe the active tool only. SetActiveWrench overwrites them
        /// from a stored snapshot, and PerformPostConnectionTasks overwrites them for a newly
        /// connected tool, putting the active tool's back if that setup fails.
        /// </summary>
        private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic writeCharacteristic;
        private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic readCharacteristic;
        private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic binaryTorqueReportCharacteristic;
        private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic offlineTorqueReportCharacteristic;
        private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic batteryStatusGattCharacteristic;
        internal Windows.Devices.Bluetooth.BluetoothLEDevice bluetoothLEDevice;

        /// <summary>
        /// Each connection attempt overwrites this with the connecting tool's services, a failed
        /// attempt puts the active tool's back, and SetActiveWrench restores it from a snapshot.
        /// Battery, offline report and firmware lookups search this result for their service.
        /// </summary>
        private Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceServicesResult gattDeviceServicesResult;

        /// <summary>
        /// One entry per connected tool. Entries are replaced with filtered copies, never edited in
        /// place, so an entry for an address is removed before a fresh one is added.
        /// </summary>
        internal List<Models.BleConnectionDetail> bleConnectionDetailCollection = new List<Models.BleConnectionDetail>();

        internal string ActiveDeviceAddress { get; set; }
        /// <summary>
        /// Returns an empty string when no device is active, so log headings never throw.
        /// </summary>
        internal string ActiveDeviceNameLoggingOnly => bluetoothLEDevice?.Name ?? "";

        internal void InvokeConnectionChangedEvent(bool isConnected, string address, ErrorCheck errorCheck)
        {
            ConnectionChangedEventHandler?.Invoke(isConnected, address, errorCheck);
        }

        internal void InvokeLiveTorqueReportDelEvent(TorqueFasteningDetail torqueFasteningDetail, ErrorCheck errorCheck)
        {
            LiveTorqueReportEventHandler?.Invoke(torqueFasteningDetail, errorCheck);
        }

        #region Connect and Disconnect Methods

        /// <summary>
        /// Connection requests waiting to run. The lock object below is static while the queue
        /// belongs to the instance; the class is used as a singleton, so the two match.
        /// </summary>
        private Queue<BluetoothDetail> connectionRequestQueue = new Queue<BluetoothDetail>();
        private static readonly object wrenchBluetoothConnectorLockObject = new object();
        /// <summary>
        /// Validates the request, then queues it. The method returns at once; the result always
        /// arrives later through ConnectionChangedEventHandler.
        /// </summary>
        public void ConnectToDevice(BluetoothDetail bluetoothDetailModel)
        {
            try
            {
                // The null check is thrown and caught here so that even a null request produces an
                // event instead of an exception. That event carries a null address because the
                // model is null.
                if (bluetoothDetailModel == null)
                    throw new ArgumentNullException(nameof(bluetoothDetailModel));
            }
            catch (Exception ex)
            {
                InvokeConnectionChangedEvent(false, bluetoothDetailModel?.Name, new ErrorCheck { HasError = true, Error = ex.Message });
                return;
            }

            // While a firmware update runs, only the tool being updated may connect. Requests for
            // any other address are rejected without being queued.
            if (WrenchFirmwareUpdateManager.Instance.IsFirmwareUpdating && bluetoothDetailModel.Address != WrenchFirmwareUpdateManager.Instance.selectedBLEDevice.Address)
            {
                InvokeConnectionChangedEvent(false, bluetoothDetailModel.Address, new ErrorCheck { HasError = true, Error = "Firmware Update is in progress. Tool cannot be connected" });
                return;
            }

            connectionRequestQueue.Enqueue(bluetoothDetailModel);
            ProcessQueue();
        }

        /// <summary>
        /// Called at the end of every attempt, whether it succeeded or failed. Clearing the flag
        /// and processing again starts the next waiting request.
        /// </summary>
        private void EndProcessQueue()
        {
            isConnecting = false;
            ProcessQueue();
        }
        private void ProcessQueue()
        {
            // The flag is checked again inside the lock because two callers can both pass this
            // first check. The second check lets only one of them dequeue a request.
            if (!isConnecting)
            {
                lock (wrenchBluetoothConnectorLockObject)
                {
                    if (!isConnecting && connectionRequestQueue.TryDequeue(out BluetoothDetail bluetoothDetailModel))
                    {
                        isConnecting = true;
                        // The int argument selects the private async overload. Being async void,
                        // it returns to this caller at its first incomplete await, so the lock is
                        // held only for the synchronous start of the attempt.
                        ConnectToDevice(bluetoothDetailModel, 0);
                    }
                }
            }
        }
        /// <summary>
        /// Checks that the tool's services can be used. It needs the device info service with its
        /// firmware characteristic, and the private service with its CD, CC and torque report
        /// characteristics. Single and First throw when a service is missing or duplicated or a
        /// characteristic is absent. Any such exception is logged and returns false, as does a
        /// services status other than Success. It reads gattDeviceServicesResult, so the caller
        /// must store a fresh result first.
        /// </summary>
        private async Task<bool> IsServiceValidated(BluetoothDetail bluetoothDetailModel)
        {
            WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"IsServiceValidated: Entered {gattDeviceServicesResult.Status}");
            try
            {
                if (gattDeviceServicesResult.Status == Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                {

                    IReadOnlyList<Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceService> service = gattDeviceServicesResult.Services;

                    var gattCharacteristicsResultServiceDevices = await service.Single(s => s.Uuid == new Guid(WrenchConstants.BleServiceUUID.ServiceDeviceInfoId)).GetCharacteristicsAsync();
                    WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"IsServiceValidated: gattCharacteristicsResultServiceDevices {gattCharacteristicsResultServiceDevices.Status}");
                    var readFirmwareVersion = gattCharacteristicsResultServiceDevices.Characteristics.Where(o => (o.Uuid == new Guid(WrenchConstants.BleServiceUUID.FirmwareVersionCharacteristicID))).First();


                    var gattCharacteristicsResultPrivate = await service.Single(s => s.Uuid == new Guid(WrenchConstants.BleServiceUUID.ServicePrivateId)).GetCharacteristicsAsync();
                    WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"IsServiceValidated: gattCharacteristicsResultPrivate {gattCharacteristicsResultPrivate.Status}");
                    var characteristicsReadCD = gattCharacteristicsResultPrivate.Characteristics.Where(o => (o.Uuid == new Guid(WrenchConstants.BleServiceUUID.CDCharacteristicID))).First();
                    // Switches notifications on and then off again, 500 ms apart, as a probe that
                    // the descriptor write works. Notifications stay off until
                    // PerformPostConnectionTasks subscribes for real.
                    await characteristicsReadCD.WriteClientCharacteristicConfigurationDescriptorAsync(Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    await Task.Delay(500);
                    await characteristicsReadCD.WriteClientCharacteristicConfigurationDescriptorAsync(Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.None);

                    var characteristicsWriteCCC = gattCharacteristicsResultPrivate.Characteristics.Where(o => (o.Uuid == new Guid(WrenchConstants.BleServiceUUID.CCCharacteristicID))).First();

                    //private characteristics                
                    var characteristicsTorqueReport = gattCharacteristicsResultPrivate.Characteristics.Where(o => (o.Uuid == new Guid(WrenchConstants.BleServiceUUID.TorqueReportCharacteristicID))).First();

                    // The values read here are not inspected. Only an exception from these reads
                    // can turn the result into false.
                    await characteristicsReadCD.ReadValueAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached);
                    await characteristicsReadCD.ReadValueAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Cached);
                    await characteristicsWriteCCC.ReadValueAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached);
                    await characteristicsWriteCCC.ReadValueAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Cached);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"IsServiceValidated: Error {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true and restarts the stability window whenever the connection status differs
        /// from lastStatus. Both retry and startTime are reset, and isServiceWorking is cleared
        /// when the new status is not Connected. The connect loop therefore ends only after the
        /// status has stayed unchanged for 24 passes, or after 45 seconds with no change.
        /// </summary>
        private bool ValidateConnectionUnstable(BluetoothDetail bluetoothDetailModel, ref bool isServiceWorking, ref int retry, ref Windows.Devices.Bluetooth.BluetoothConnectionStatus lastStatus, ref DateTime startTime)
        {
            WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"State: {bluetoothLEDeviceTemp.ConnectionStatus.ToString()} / Service: {isServiceWorking.ToString()}");
            if (lastStatus != bluetoothLEDeviceTemp.ConnectionStatus)
            {
                startTime = DateTime.Now;
                retry = 0;
                if (bluetoothLEDeviceTemp.ConnectionStatus != Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected)
                {
                    isServiceWorking = false;
                }

                lastStatus = bluetoothLEDeviceTemp.ConnectionStatus;
                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"Connection Unstable: Retry reset to 0");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drops the current device object and gets a fresh one for the same address. The 2000 ms
        /// wait comes after Dispose. Failures in either step are only logged, so
        /// bluetoothLEDeviceTemp may still hold the disposed object if the fetch throws.
        /// </summary>
        private async Task DisposeAndFetchBluetoothLE(BluetoothDetail bluetoothDetailModel)
        {
            WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- DisposeAndFetchBluetoothLE", "Entered");
            try
            {
                bluetoothLEDeviceTemp.Dispose();
                await Task.Delay(2000);
            }
            catch
            {
                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- DisposeAndFetchBluetoothLE", "Dispose Failed");
            }

            try
            {
                //To avoid issue in GetGattServicesAsync BluetoothCacheMode.Uncached when using with new device instance
                bluetoothLEDeviceTemp = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothDetailModel.AddressInUlong);
            }
            catch
            {
                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- DisposeAndFetchBluetoothLE", "Fetch Failed");
            }
            WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- DisposeAndFetchBluetoothLE", "Completed");
        }

        /// <summary>
        /// Runs one queued attempt from start to finish. It checks that the adapter is on, that the
        /// tool is not already connected and that fewer than five tools are connected. It then
        /// fetches the device, loads its services and polls until the link is stable. Success hands
        /// over to PerformPostConnectionTasks; every failure path raises a disconnected event and
        /// calls EndProcessQueue.
        /// </summary>
        private async void ConnectToDevice(BluetoothDetail bluetoothDetailModel, int unUsed)
        {
            try
            {
                WrenchLogger.Instance.Log("************************************", "*************************************");
                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Entered");
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                // Turns the callback-style adapter check into an awaitable result. TrySetResult
                // ignores a second invocation of the callback.
                WrenchBluetoothAdapter.Instance.IsBluetoothEnabled((isEnabled, error) =>
                {
                    tcs.TrySetResult(isEnabled);
                });

                if (await tcs.Task == false)
                {
                    WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Ble is disabled");
                    // With the adapter off, every waiting request is dropped. Only the current
                    // request gets an event; the queued ones are discarded silently.
                    connectionRequestQueue.Clear();
                    EndProcessQueue();
                    InvokeConnectionChangedEvent(false, bluetoothDetailModel.Address, new ErrorCheck { HasError = true, Error = "Ble is disabled" });
                    return;
                }

                GetAllConnectedWrenches(async (connectedDeviceList, connectedDeviceError) =>
                {

                    try
                    {
                        // An entry that cannot be read is reported on its own, with no list,
                        // before the full list comes; the attempt runs once, on that list.
                        if (connectedDeviceList == null)
                            return;
                        // Duplicate requests are matched on the numeric address. An already
                        // connected tool counts as success and is not connected again.
                        if (connectedDeviceList.Where(o => o.AddressInUlong == bluetoothDetailModel.AddressInUlong).Count() > 0)
                        {
                            WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Tool is already connected.");
                            InvokeConnectionChangedEvent(true, bluetoothDetailModel.Address, new ErrorCheck { HasError = false, Error = "Tool is already connected." });
                            EndProcessQueue();
                            return;
                        }
                        // More than four entries means five tools are already linked. For example,
                        // with five connected a sixth request is rejected, while with four it goes
                        // ahead.
                        if (connectedDeviceList.Count() > 4)
                        {
                            InvokeConnectionChangedEvent(false, bluetoothDetailModel.Address, new ErrorCheck { HasError = true, Error = "Maximum 5 wrench can be connected." });
                            WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Maximum 5 wrench can be connected.");
                            EndProcessQueue();
                            return;
                        }
                        Task.Delay(500).Wait();
                        WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Fetching Device.");
                        bluetoothLEDeviceTemp = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothDetailModel.AddressInUlong);
                        // A null device from the address lookup ends the attempt at once, without
                        // entering the retry loop.
                        if (bluetoothLEDeviceTemp == null)
                        {
                            InvokeConnectionChangedEvent(false, bluetoothDetailModel.Address, new ErrorCheck { HasError = true, Error = "Not able to retrive ble device instance." });
                            WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"Not able to retrive ble device instance.");
                            EndProcessQueue();
                            return;
                        }

                        WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"Trying connect and fetching Gatt services.");

                        await Task.Delay(250);
                        gattDeviceServicesResult = await bluetoothLEDeviceTemp.GetGattServicesAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Cached);

                        bool isServiceWorking = await IsServiceValidated(bluetoothDetailModel);

                        int retry = 0;
                        var lastStatus = bluetoothLEDeviceTemp.ConnectionStatus;
                        WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"State: {bluetoothLEDeviceTemp.ConnectionStatus.ToString()} / Service: {isServiceWorking.ToString()}");
                        var startTime = DateTime.Now;
                        // Each pass waits at least 500 ms in total across its two delays. A link
                        // that stays stable and working therefore takes about 24 × 0.5 s = 12 s
                        // before the loop ends; the loop never exits early on success. A status
                        // change resets both the count and the 45 s window.
                        do
                        {
                            retry++;
                            await Task.Delay(250);

                            // After a status change the rest of the pass is skipped, so the new
                            // status is re-checked on the next pass before any service retry.
                            if (ValidateConnectionUnstable(bluetoothDetailModel, ref isServiceWorking, ref retry, ref lastStatus, ref startTime))
                                continue;
                            else if (!isServiceWorking && bluetoothLEDeviceTemp.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected)
                            {
                                // Connected but with failed services: the count restarts and the
                                // device object is rebuilt. Services are fetched and validated
                                // again immediately instead of waiting for the check below.
                                retry = 0;
                                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"Service Failure: Extra Trying connect and fetching Gatt services again.Because Service failed but Connected, Retry reset to 0");
                                await DisposeAndFetchBluetoothLE(bluetoothDetailModel);

                                //To avoid issue in GetGattServicesAsync BluetoothCacheMode.Uncached when using with new device instance
                                gattDeviceServicesResult = await bluetoothLEDeviceTemp.GetGattServicesAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Cached);

                                isServiceWorking = await IsServiceValidated(bluetoothDetailModel);
                            }

                            await Task.Delay(250);
                            ValidateConnectionUnstable(bluetoothDetailModel, ref isServiceWorking, ref retry, ref lastStatus, ref startTime);

                            // This second recovery runs when services are still failing, including
                            // when the link is not Connected. It rebuilds the device the same way.
                            if (!isServiceWorking)
                            {
                                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Service Failure: Trying connect and fetching Gatt services again.");

                                await DisposeAndFetchBluetoothLE(bluetoothDetailModel);

                                //To avoid issue in GetGattServicesAsync BluetoothCacheMode.Uncached when using with new device instance
                                gattDeviceServicesResult = await bluetoothLEDeviceTemp.GetGattServicesAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Cached);

                                isServiceWorking = await IsServiceValidated(bluetoothDetailModel);
                                ValidateConnectionUnstable(bluetoothDetailModel, ref isServiceWorking, ref retry, ref lastStatus, ref startTime);
                            }

                        } while (retry < 24 && DateTime.Now.Subtract(startTime).TotalSeconds < 45);

                        // Success needs both conditions at the moment the loop ends. Working
                        // services alone are not enough if the link dropped on the final pass.
                        if (isServiceWorking && bluetoothLEDeviceTemp.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected)
                        {
                            WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Delay completed, Device Connected");

                            // The queue advances inside PerformPostConnectionTasks, so this
                            // callback only disposes the device on failure or raises the result
                            // event on success.
                            PerformPostConnectionTasks(
                                (error) =>
                            {
                                if (error.HasError)
                                {
                                    try
                                    {
                                        bluetoothLEDeviceTemp.Dispose();
                                        WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Device disposed.");
                                    }
                                    catch
                                    {
                                        WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Device disposed Failed.");
                                    }
                                    InvokeConnectionChangedEvent(false, bluetoothDetailModel.Address, error);
                                    return;
                                }

                                // The status-change handler is attached only after setup succeeds.
                                // A drop during setup is therefore not routed to
                                // BluetoothLEDevice_ConnectionStatusChanged.
                                bluetoothLEDeviceTemp.ConnectionStatusChanged += BluetoothLEDevice_ConnectionStatusChanged;
                                // The reported connected flag reflects the status at this moment.
                                // A link that dropped during post-connection setup is reported as
                                // not connected but without an error.
                                InvokeConnectionChangedEvent(bluetoothLEDeviceTemp.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected, bluetoothDetailModel.Address, new ErrorCheck { HasError = false });
                            }, bluetoothLEDeviceTemp, bluetoothDetailModel.Name);
                        }
                        else
                        {
                            // The attempt stored this tool's services in the shared field; the
                            // active tool's own come back from its snapshot.
                            gattDeviceServicesResult = bleConnectionDetailCollection.LastOrDefault(o => o.bluetoothLEDevice == bluetoothLEDevice)?.gattDeviceServicesResult;
                            if (!isServiceWorking)
                            {
                                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Fetching Gatt services Failure.");
                            }

                            WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Delay completed, Device Disconnected");
                            try
                            {
                                bluetoothLEDeviceTemp.Dispose();
                                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Device disposed.");
                            }
                            catch
                            {
                                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", "Device disposed Failed.");
                            }
                            // Waits two seconds after disposing before reporting the tool
                            // unreachable and letting the next queued request start.
                            await Task.Delay(2000);
                            InvokeConnectionChangedEvent(false, bluetoothDetailModel.Address, new ErrorCheck { HasError = true, Error = "Ble device Unreachable." });
                            EndProcessQueue();
                        }
                    }
                    catch (Exception ex)
                    {
                        WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"Failed {ex.Message}");
                        gattDeviceServicesResult = bleConnectionDetailCollection.LastOrDefault(o => o.bluetoothLEDevice == bluetoothLEDevice)?.gattDeviceServicesResult;
                        EndProcessQueue();
                        InvokeConnectionChangedEvent(false, bluetoothDetailModel.Address, new ErrorCheck { HasError = true, Error = ex.Message });
                    }
                });
            }
            catch (Exception ex)
            {
                WrenchLogger.Instance.Log($"{bluetoothDetailModel.Name} -- Connection Requested", $"Failed {ex.Message}");
                EndProcessQueue();
                InvokeConnectionChangedEvent(false, bluetoothDetailModel.Address, new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }

        /// <summary>
        /// Handles link changes for tools that finished setup. Only Disconnected does real work: it
        /// detaches this handler, waits 2 s, disposes the device, releases the offline report lock
        /// when the dropped tool is the active or just-disconnected one, and removes its entry. The
        /// event raised for the dropped tool has no error; a failure raises one with an empty
        /// address.
        /// </summary>
        private async void BluetoothLEDevice_ConnectionStatusChanged(Windows.Devices.Bluetooth.BluetoothLEDevice sender, object args)
        {
            try
            {
                string logHeading = $"{sender.Name} -- BleStack Connection Changed";
                WrenchLogger.Instance.Log($"{logHeading}", "Entered");
                var macAddress = sender.BluetoothAddress.UlongtoHex();
                switch (sender.ConnectionStatus)
                {
                    case Windows.Devices.Bluetooth.BluetoothConnectionStatus.Disconnected:
                        WrenchLogger.Instance.Log($"{logHeading} - DISCONNECTED", $"Device Disconnected");
                        sender.ConnectionStatusChanged -= BluetoothLEDevice_ConnectionStatusChanged;
                        await Task.Delay(2000);
                        try
                        {
                            sender.Dispose();
                            WrenchLogger.Instance.Log($"{logHeading} - DISCONNECTED", "Device disposed.");
                        }
                        catch
                        {
                            WrenchLogger.Instance.Log($"{logHeading} - DISCONNECTED", "Device disposed Failed.");
                        }
                        // Releasing here ends any offline transfer that was waiting for the last
                        // record from a tool that is now gone.
                        if (disconnectedAddress == macAddress || ActiveDeviceAddress == macAddress)
                        {
                            OfflineTorqueReportSemaphore.Instance.Release();
                        }
                        // Matching uses the device object itself, whose properties can no longer be
                        // read after Dispose, so entries for other tools stay in place.
                        bleConnectionDetailCollection = bleConnectionDetailCollection.Where(o => o.bluetoothLEDevice != sender).ToList();
                        InvokeConnectionChangedEvent(false, macAddress, new ErrorCheck { HasError = false });
                        break;
                    case Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected:
                        WrenchLogger.Instance.Log($"{logHeading} - CONNECTED", $"Device Connected");
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                InvokeConnectionChangedEvent(false, "", new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }

        /// <summary>
        /// Reads one characteristic of the stored services and decodes its bytes as UTF-8. It
        /// throws when the service or characteristic is missing; the caller catches that.
        /// </summary>
        private async Task<string> GetDataFromGenericService(string serviceID, string characteristicsID)
        {
            var gattCharacteristicsResult = await gattDeviceServicesResult.Services.Single(s => s.Uuid == new Guid(serviceID)).GetCharacteristicsAsync();
            var readValue = await gattCharacteristicsResult.Characteristics.Where(o => o.Uuid == new Guid(characteristicsID)).First().ReadValueAsync();
            var reader = Windows.Storage.Streams.DataReader.FromBuffer(readValue.Value);
            var input = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(input);
            return Encoding.UTF8.GetString(input);
        }

        /// <summary>
        /// Finishes a connection that passed the stability loop. It takes the read, write and live
        /// report characteristics from gattDeviceServicesResult, enables reply notifications, reads
        /// the firmware version and, on new enough firmware, enables live report indications. The
        /// tool then becomes active and is added to bleConnectionDetailCollection. Success and
        /// failure both advance the queue before the callback runs.
        /// </summary>
        private async void PerformPostConnectionTasks(Action<ErrorCheck> subscribeUnSubscribeCallback, Windows.Devices.Bluetooth.BluetoothLEDevice bleDevice, string deviceName)
        {
            try
            {
                //Private service
                WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", "Fetching private service");
                var serviceDevices = gattDeviceServicesResult.Services.Single(s => s.Uuid == new Guid(WrenchConstants.BleServiceUUID.ServicePrivateId));

                WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", "Fetching private service Characteristics");
                var gattCharacteristicsResultPrivate = await serviceDevices.GetCharacteristicsAsync();

                WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", "Fetching private service Read Characteristic");
                // The CD characteristic carries command replies and CC carries commands. First
                // throws when either is missing, which fails the whole setup.
                readCharacteristic = gattCharacteristicsResultPrivate.Characteristics.Where(o => (o.Uuid == new Guid(WrenchConstants.BleServiceUUID.CDCharacteristicID))).First();

                WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", "Fetching private service Write Characteristic");
                writeCharacteristic = gattCharacteristicsResultPrivate.Characteristics.Where(o => (o.Uuid == new Guid(WrenchConstants.BleServiceUUID.CCCharacteristicID))).First();

                WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", "Fetching private service Live Torque Report Characteristic");
                // FirstOrDefault leaves this null when the characteristic is missing. Subscribing
                // to it below would then throw and fail the setup.
                binaryTorqueReportCharacteristic = gattCharacteristicsResultPrivate.Characteristics.Where(o => (o.Uuid == new Guid(WrenchConstants.BleServiceUUID.TorqueReportCharacteristicID))).FirstOrDefault();


                WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", "Subscribe Read Characteristic");
                // The handler is attached before notifications are enabled, so no reply that
                // arrives right after enabling is missed.
                readCharacteristic.ValueChanged += ReadCharacteristic_ValueChanged;

                int counter = 1;
                //Retry added, When device connected first time subscribe is not working, second try working
                while (counter <= 2)
                {
                    try
                    {
                        WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", $"Subscribe Read Characteristic Set Descriptor Notify{counter.ToString()}");
                        await readCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.Notify);
                        break;
                    }
                    catch (Exception ex)
                    {
                        await Task.Delay(250);
                        WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", $"Failed {ex.Message} **** {ex.GetType().Name}");
                        // On the second failure the exception is rethrown with the original
                        // message. That reaches the outer catch and reports the whole connection
                        // as failed.
                        if (counter == 2)
                            throw new Exception(ex.Message, ex.InnerException);
                    }
                    counter++;
                }

                try
                {
                    WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", "Fetching Firmware Version");
                    var firmwareVersion = await GetDataFromGenericService(WrenchConstants.BleServiceUUID.ServiceDeviceInfoId, WrenchConstants.BleServiceUUID.FirmwareVersionCharacteristicID);
                    WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", $"Fetching Firmware Version {firmwareVersion}");
                    // The UTF-8 text must parse as a Version. For example, "1.2.3" becomes 1.2.3.
                    // Text that does not parse lands in the catch.
                    FirmwareVersion = new Version(firmwareVersion);
                }
                catch
                {
                    WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", $"Fetching Firmware Version - Failed");
                    FirmwareVersion = new Version("0.0.0.0");
                }

                // Live reports are only subscribed on tools that meet the minimum version. Older
                // tools connect without them, and their handler is never attached.
                if (FirmwareVersion >= WrenchConstants.MinimumSupportedVersion)
                {
                    WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", "Subscribe Live Torque Report Characteristic");
                    binaryTorqueReportCharacteristic.ValueChanged += BinaryTorqueReportCharacteristic_ValueChanged;
                    counter = 1;

                    while (counter <= 2)
                    {
                        try
                        {
                            WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", $"Subscribe Live Torque Report Characteristic Indicate{counter.ToString()}");
                            await binaryTorqueReportCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.Indicate);
                            break;
                        }
                        catch (Exception ex)
                        {
                            await Task.Delay(250);
                            WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", $"Failed {ex.Message} **** {ex.GetType().Name}");
                            if (counter == 2)
                                throw new Exception(ex.Message, ex.InnerException);
                        }
                        counter++;
                    }
                }
                // The newly connected tool becomes active even if another tool was active before.
                ActiveDeviceAddress = bleDevice.BluetoothAddress.UlongtoHex();
                bluetoothLEDevice = bleDevice;

                // Removing any old entry for the same address keeps one snapshot per tool. The
                // snapshot copies the shared fields so SetActiveWrench can restore them later.
                bleConnectionDetailCollection = bleConnectionDetailCollection.Where(o => o.bluetoothLEDevice.BluetoothAddress.UlongtoHex() != bluetoothLEDevice.BluetoothAddress.UlongtoHex()).ToList();
                Models.BleConnectionDetail bleConnectionDetail = new Models.BleConnectionDetail
                {
                    binaryTorqueReportCharacteristic = binaryTorqueReportCharacteristic,
                    bluetoothLEDevice = bluetoothLEDevice,
                    gattDeviceServicesResult = gattDeviceServicesResult,
                    readCharacteristic = readCharacteristic,
                    writeCharacteristic = writeCharacteristic,
                    FirmwareVersion = FirmwareVersion
                };

                bleConnectionDetailCollection.Add(bleConnectionDetail);
                WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process", "Completed");
                // The queue advances before the callback, so the next request may already be
                // starting when the caller learns about this result.
                EndProcessQueue();
                subscribeUnSubscribeCallback.Invoke(new ErrorCheck { HasError = false });
            }
            catch (Exception ex)
            {
                WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process - Failed", $"Gatt services failed");
                WrenchLogger.Instance.Log($"{deviceName} -- After Connection Process - Failed", $"{gattDeviceServicesResult?.Status.ToString() ?? "Error"} - {ex.Message}");
                // The failed tool's services, characteristics and firmware went into the shared
                // fields above; the active tool's own come back from its snapshot.
                var activeBle = bleConnectionDetailCollection.LastOrDefault(o => o.bluetoothLEDevice == bluetoothLEDevice);
                readCharacteristic = activeBle?.readCharacteristic;
                writeCharacteristic = activeBle?.writeCharacteristic;
                binaryTorqueReportCharacteristic = activeBle?.binaryTorqueReportCharacteristic;
                gattDeviceServicesResult = activeBle?.gattDeviceServicesResult;
                FirmwareVersion = activeBle?.FirmwareVersion;
                EndProcessQueue();
                subscribeUnSubscribeCallback.Invoke(new ErrorCheck { HasError = true, Error = ex.Message });
            }

        }

        /// <summary>
        /// Tears down the active tool. It detaches the reply and live report handlers, turns off
        /// their descriptors (two attempts each, failures only logged), disposes every service and
        /// the device, and clears the active device fields. It leaves bleConnectionDetailCollection
        /// unchanged; entries are removed by BluetoothLEDevice_ConnectionStatusChanged.
        /// </summary>
        internal void Disconnect(Action<ErrorCheck> disconnectCallback)
        {
            _ = InnerDisconnect();
            async Task InnerDisconnect()
            {
                string logHeading = "";
                try
                {
                    logHeading = $"{bluetoothLEDevice?.Name ?? ""}";
                    WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested", "Entered");
                    // Passing false skips the firmware check, so tools below the minimum version
                    // can still be disconnected. Only a missing or unconnected device stops it
                    // here.
                    var checkValidState = CheckValidCommunication(false);

                    if (checkValidState.HasError)
                    {
                        disconnectCallback(checkValidState);
                        return;
                    }

                    //Private
                    WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested", "Services");
                    var services = gattDeviceServicesResult.Services;
                    WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested", "Read Characteristic DeInitilize");
                    readCharacteristic.ValueChanged -= ReadCharacteristic_ValueChanged;


                    int counter = 1;
                    while (counter <= 2)
                    {
                        try
                        {
                            WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested", $"Read Characteristic Set Descriptor None{counter.ToString()}");
                            await readCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.None);
                            break;
                        }
                        catch (Exception ex)
                        {
                            await Task.Delay(250);
                            WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested", $"Failed {ex.Message} **** {ex.GetType().Name}");
                        }
                        counter++;
                    }



                    WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested", "Live Torque Characteristic DeInitilize");
                    // This runs even on firmware where the live handler was never attached.
                    // Removing a handler that was never added does nothing; the descriptor write
                    // that follows may fail and is only logged.
                    binaryTorqueReportCharacteristic.ValueChanged -= BinaryTorqueReportCharacteristic_ValueChanged;


                    counter = 1;
                    //Retry added, When device connected first time is not working, second try working
                    while (counter <= 2)
                    {
                        try
                        {
                            WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested", $"Live Torque Characteristic Set Descriptor None{counter.ToString()}");
                            await binaryTorqueReportCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.None);
                            break;
                        }
                        catch (Exception ex)
                        {
                            await Task.Delay(250);
                            WrenchLogger.Instance.Log($"{logHeading} --Disconnection Requested", $"Failed {ex.Message}****{ex.GetType().Name}");
                        }
                        counter++;
                    }



                    //Service
                    foreach (var service in services)
                    {
                        WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested", "Service Dispose");
                        service?.Dispose();
                    }

                    WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested", "bluetoothLEDevice.BluetoothAddress.UlongtoHex()");
                    // The address is saved before Dispose so the status-change handler can still
                    // match it after the device object is gone.
                    disconnectedAddress = bluetoothLEDevice.BluetoothAddress.UlongtoHex();
                    bluetoothLEDevice.Dispose();
                    bluetoothLEDevice = null;
                    writeCharacteristic = null;

                    WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested", " Device disposed");
                    disconnectCallback(new ErrorCheck { HasError = false });
                    services = null;
                }
                catch (Exception ex)
                {
                    // After a failure the code waits a second and looks at the link again. A
                    // device still connected, or already cleared to null, reports the error; a
                    // device that dropped anyway counts as a successful disconnect.
                    await Task.Delay(1000);
                    try
                    {
                        if (bluetoothLEDevice == null || bluetoothLEDevice.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected)
                        {
                            WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested1", $"Failed {ex.Message} **** {ex.GetType().Name}");
                            disconnectCallback(new ErrorCheck { Error = ex.Message, HasError = true });
                        }
                        else
                        {
                            disconnectCallback(new ErrorCheck { HasError = false });
                        }
                    }
                    catch
                    {
                        WrenchLogger.Instance.Log($"{logHeading} -- Disconnection Requested2", $"Failed {ex.Message} **** {ex.GetType().Name}");
                        disconnectCallback(new ErrorCheck { Error = ex.Message, HasError = true });
                    }

                }
            }
        }

        /// <summary>
        /// Builds the list synchronously from bleConnectionDetailCollection. The callback runs once
        /// for each entry that throws (with a null list) and once more at the end with every entry
        /// that succeeded, so callers can see more than one invocation.
        /// </summary>
        public void GetAllConnectedWrenches(Action<List<BluetoothDetail>, ErrorCheck> connectedDevicesCallback)
        {
            try
            {
                var connectedDeviceList = new List<BluetoothDetail>();
                foreach (var item in bleConnectionDetailCollection)
                {
                    try
                    {
                        BluetoothDetail bluetoothDetail = new BluetoothDetail
                        {
                            Name = item.bluetoothLEDevice.Name,
                            Address = item.bluetoothLEDevice.BluetoothAddress.UlongtoHex(),
                            AddressInUlong = item.bluetoothLEDevice.BluetoothAddress,
                            IsInRange = true,
                            IsActive = bluetoothLEDevice?.BluetoothAddress.UlongtoHex() == item.bluetoothLEDevice.BluetoothAddress.UlongtoHex()
                        };
                        connectedDeviceList.Add(bluetoothDetail);

                    }
                    catch (Exception ex)
                    {
                        connectedDevicesCallback(null, new ErrorCheck { HasError = true, Error = ex.Message });
                    }
                }
                connectedDevicesCallback(connectedDeviceList, new ErrorCheck { HasError = false });
            }
            catch (Exception ex)
            {
                connectedDevicesCallback(null, new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }

        /// <summary>
        /// Switches which connected tool receives commands by copying its snapshot into the shared
        /// fields. Both semaphores are held during the swap so no command or offline transfer runs
        /// against a half-switched set of fields. finally releases both, including on the not-found
        /// early return.
        /// </summary>
        public async void SetActiveWrench(BluetoothDetail blueToothModel, Action<BluetoothDetail, ErrorCheck> activeChangedCallback)
        {
            try
            {
                await MultipleCommandSemaphore.Instance.WaitAsync();
                await GenericSemaphoreObject.Instance.GenericSemaphoreSlim.WaitAsync();

                // LastOrDefault picks the newest entry if duplicates exist. Matching is on the
                // numeric address.
                var settedBle = bleConnectionDetailCollection.Where(o => o.bluetoothLEDevice.BluetoothAddress == blueToothModel.AddressInUlong).LastOrDefault();

                if (settedBle == null)
                {
                    activeChangedCallback(blueToothModel, new ErrorCheck { HasError = true, Error = "Ble not found." });
                    return;
                }

                readCharacteristic = settedBle.readCharacteristic;
                writeCharacteristic = settedBle.writeCharacteristic;
                bluetoothLEDevice = settedBle.bluetoothLEDevice;
                gattDeviceServicesResult = settedBle.gattDeviceServicesResult;
                binaryTorqueReportCharacteristic = settedBle.binaryTorqueReportCharacteristic;
                FirmwareVersion = settedBle.FirmwareVersion;
                ActiveDeviceAddress = bluetoothLEDevice?.BluetoothAddress.UlongtoHex();
                // The flag is set on the caller's model, which is passed back through the
                // callback.
                blueToothModel.IsActive = true;
                activeChangedCallback(blueToothModel, new ErrorCheck { HasError = false });
            }
            catch (Exception ex)
            {
                activeChangedCallback(blueToothModel, new ErrorCheck { HasError = true, Error = ex.Message });
            }
            finally
            {
                MultipleCommandSemaphore.Instance.Release();
                GenericSemaphoreObject.Instance.GenericSemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Uses the IsActive flag computed by GetAllConnectedWrenches. A listing error is reported
        /// as "No active wrench found." and the underlying message is dropped.
        /// </summary>
        public void GetActiveWrench(Action<BluetoothDetail, ErrorCheck> activeBleWrenchCallback)
        {
            if (activeBleWrenchCallback == null)
                throw new ArgumentNullException(nameof(activeBleWrenchCallback));

            try
            {
                GetAllConnectedWrenches((bleList, error) =>
                {
                    if (error.HasError)
                    {
                        activeBleWrenchCallback(null, new ErrorCheck { HasError = true, Error = "No active wrench found." });
                        return;
                    }

                    var activeDevice = bleList.Where(o => o.IsActive).FirstOrDefault();
                    if (activeDevice != null)
                    {
                        activeBleWrenchCallback(activeDevice, new ErrorCheck { HasError = false });
                    }
                    else
                    {
                        activeBleWrenchCallback(null, new ErrorCheck { HasError = true, Error = "No active wrench found." });
                    }
                });
            }
            catch (Exception ex)
            {
                activeBleWrenchCallback(null, new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }

        #endregion

        #region Communication Handlers


        /// <summary>
        /// Reads the battery service of the active tool. Its first characteristic is used, and its
        /// first byte is returned as decimal text; for example, byte 0x55 becomes "85". An empty
        /// value makes First throw, which is reported as an error. A null callback throws before
        /// any await, so it surfaces from this async void method and not through a callback.
        /// </summary>
        public async void GetBatteryStatus(Action<string, ErrorCheck> batteryStatusCallback)
        {
            string logHeading = bluetoothLEDevice?.Name ?? "";
            WrenchLogger.Instance.Log($"{logHeading} -- GetBatteryStatus", "Entered");

            if (batteryStatusCallback == null)
                throw new ArgumentNullException(nameof(batteryStatusCallback));

            // The default check includes the firmware version, so tools below the minimum cannot
            // report battery level through this method.
            var isValidState = CheckValidCommunication();
            if (isValidState.HasError)
            {
                batteryStatusCallback(null, isValidState);
                return;
            }

            try
            {
                var gattCharacteristicsResultServiceDevices = await gattDeviceServicesResult.Services.Single(s => s.Uuid == new Guid(WrenchConstants.BleServiceUUID.ServiceBatteryInfoID)).GetCharacteristicsAsync();
                this.batteryStatusGattCharacteristic = gattCharacteristicsResultServiceDevices.Characteristics.First();

                var readValue = await batteryStatusGattCharacteristic.ReadValueAsync();
                if (readValue.Status == Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                {
                    var reader = Windows.Storage.Streams.DataReader.FromBuffer(readValue.Value);
                    var input = new byte[reader.UnconsumedBufferLength];
                    reader.ReadBytes(input);
                    var batteryStatusValue = input.First();
                    batteryStatusCallback(Convert.ToString(batteryStatusValue), new ErrorCheck { HasError = false });
                    WrenchLogger.Instance.Log($"{logHeading} -- GetBatteryStatus", $"Success - {Convert.ToString(batteryStatusValue)}");
                }
                else
                {
                    WrenchLogger.Instance.Log($"{logHeading} -- GetBatteryStatus", "GattCommunicationStatus.Success is false");
                    batteryStatusCallback(null, new ErrorCheck { HasError = true, Error = "GattCommunicationStatus.Success is false" });
                }
            }
            catch (Exception ex)
            {
                WrenchLogger.Instance.Log($"{logHeading} -- GetBatteryStatus", $"Crash - {ex.Message}");
                batteryStatusCallback(null, new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }
        #region offline torque
        /// <summary>
        /// Starts a transfer of stored results from the active tool. It holds
        /// MultipleCommandSemaphore while reading the queued count and subscribing. The offline
        /// report lock, taken through WaitAsyncOrCallback, stays held until the last record
        /// arrives, a short packet ends the transfer, the tool disconnects, or the subscription
        /// fails. Each record reaches the callback separately.
        /// </summary>
        public async void FetchOfflineTorqueReport(Action<TorqueFasteningDetail, ErrorCheck> offlineTorqueReportCallback)
        {
            if (offlineTorqueReportCallback == null)
                throw new ArgumentNullException(nameof(offlineTorqueReportCallback));

            var isValidState = CheckValidCommunication();
            if (isValidState.HasError)
            {
                offlineTorqueReportCallback(null, isValidState);
                return;
            }

            WrenchSettingsReadManager wrenchSettingsReadManager = new WrenchSettingsReadManager();

            await MultipleCommandSemaphore.Instance.WaitAsync();

            wrenchSettingsReadManager.ReadOfflineQueuedTorqueCount((count, error) =>
            {
                if (error.HasError)
                {
                    offlineTorqueReportCallback(null, error);
                    // Every branch releases MultipleCommandSemaphore. When the count is above
                    // zero, the release happens only after the subscribe attempt finishes, whether
                    // it succeeded or failed.
                    MultipleCommandSemaphore.Instance.Release();
                }
                else if (count > 0)
                {
                    OfflineTorqueReportSemaphore.Instance.WaitAsyncOrCallback(async () =>
                    {
                        await SubscribeUnSubscribeOfflineTorqueReport(true, (subscribeError) =>
                        {
                            // No record can come without the subscription, so its failure
                            // detaches the record handler, frees the offline report lock and goes
                            // to the caller.
                            if (subscribeError.HasError)
                            {
                                if (offlineTorqueReportCharacteristic != null)
                                    offlineTorqueReportCharacteristic.ValueChanged -= OfflineTorqueReportCharacteristic_ValueChanged;
                                OfflineTorqueReportSemaphore.Instance.Release();
                                offlineTorqueReportCallback(null, subscribeError);
                            }
                            MultipleCommandSemaphore.Instance.Release();
                        }, offlineTorqueReportCallback);
                    });
                }
                else
                {
                    MultipleCommandSemaphore.Instance.Release();
                }
            });
        }

        /// <summary>
        /// Looks up the offline report characteristic again on every call from
        /// gattDeviceServicesResult, so it targets whichever tool is active at that moment. On
        /// subscribe, the handler is attached before indications are enabled; on unsubscribe, it is
        /// detached before they are disabled.
        /// </summary>
        private async Task SubscribeUnSubscribeOfflineTorqueReport(bool subscribe, Action<ErrorCheck> subscribeUnSubscribeCallback,
            Action<TorqueFasteningDetail, ErrorCheck> offlineTorqueReportCallback)
        {
            try
            {
                // The callback is stored even on unsubscribe, so the value-changed handler and its
                // error path always use the latest one.
                this.offlineTorqueReportCharacteristicCallback = offlineTorqueReportCallback;
                var gattCharacteristicsResultPrivate = await gattDeviceServicesResult.Services.Single(s => s.Uuid == new Guid(WrenchConstants.BleServiceUUID.ServicePrivateId)).GetCharacteristicsAsync();
                this.offlineTorqueReportCharacteristic = gattCharacteristicsResultPrivate.Characteristics.Where(o => o.Uuid == new Guid(WrenchConstants.BleServiceUUID.OfflineTorqueReportCharacteristicID)).FirstOrDefault();

                if (subscribe)
                {
                    WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- Subscribe Offline Torque Report", "Indicate");
                    offlineTorqueReportCharacteristic.ValueChanged += OfflineTorqueReportCharacteristic_ValueChanged;
                    await offlineTorqueReportCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.Indicate);
                }
                else
                {
                    WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- Unsubscribe Offline Torque Report", "None");
                    offlineTorqueReportCharacteristic.ValueChanged -= OfflineTorqueReportCharacteristic_ValueChanged;
                    await offlineTorqueReportCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.None);
                }

                subscribeUnSubscribeCallback(new ErrorCheck { HasError = false });
            }
            catch (Exception ex)
            {
                WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- {(subscribe ? "Subscribe" : "Unsubscribe")} Offline Torque Report", $"Failed {ex.Message}");
                subscribeUnSubscribeCallback(new ErrorCheck { Error = ex.Message, HasError = true });
            }
        }

        /// <summary>
        /// Each stored record restarts the elapsed-time counter on OfflineTorqueReportSemaphore. A
        /// packet shorter than two bytes, or a record marked IsLastRecord, unsubscribes and
        /// releases the lock. Parse failures go to the stored callback, and the subscription and
        /// lock are left as they are.
        /// </summary>
        private async void OfflineTorqueReportCharacteristic_ValueChanged(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic sender, Windows.Devices.Bluetooth.GenericAttributeProfile.GattValueChangedEventArgs args)
        {
            try
            {
                WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack OfflineTorqueReport Received", "Entered");
                OfflineTorqueReportSemaphore.Instance.ResetElapsedTime();

                var input = new byte[args.CharacteristicValue.Length];
                var reader = Windows.Storage.Streams.DataReader.FromBuffer(args.CharacteristicValue);
                reader.ReadBytes(input);

                WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack OfflineTorqueReport Received", string.Join(" ", input));

                if (input.Count() < 2)
                {
                    await SubscribeUnSubscribeOfflineTorqueReport(false, (error) =>
                    {
                        OfflineTorqueReportSemaphore.Instance.Release();
                    }, offlineTorqueReportCharacteristicCallback);
                    return;
                }

                // The local variable hides the field of the same name, which is why the active
                // check below uses this.bluetoothLEDevice.
                var bluetoothLEDevice = sender.Service.Device;
                var mcAdress = bluetoothLEDevice.BluetoothAddress.UlongtoHex();
                BluetoothDetail bluetoothDetail = new BluetoothDetail
                {
                    Name = bluetoothLEDevice.Name,
                    Address = mcAdress,
                    AddressInUlong = bluetoothLEDevice.BluetoothAddress,
                    IsInRange = true,
                    IsActive = this.bluetoothLEDevice?.BluetoothAddress.UlongtoHex() == mcAdress
                };
                TorqueFasteningDetail torqueFasteningDetail = Utility.ParseOfflineTorque(input);
                torqueFasteningDetail.ActiveBluetoothDetail = bluetoothDetail;

                WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack OfflineTorqueReport Received", $"Completed " + System.Text.Json.JsonSerializer.Serialize(torqueFasteningDetail));
                offlineTorqueReportCharacteristicCallback(torqueFasteningDetail, new ErrorCheck { HasError = false });

                if (torqueFasteningDetail.IsLastRecord)
                {

                    await SubscribeUnSubscribeOfflineTorqueReport(false, (error) =>
                    {
                        OfflineTorqueReportSemaphore.Instance.Release();
                    }, offlineTorqueReportCharacteristicCallback);
                }
            }
            catch (Exception ex)
            {
                WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack OfflineTorqueReport Received", $"Failed " + string.Join(" ", ex.Message));
                offlineTorqueReportCharacteristicCallback(null, new ErrorCheck { Error = ex.Message, HasError = true });
            }
        }

        #endregion

        /// <summary>
        /// Handles live results. A 19-byte packet is parsed as ASCII and then completed with angle
        /// data from ReadAngleData; any other length uses the offline parser. Every live result is
        /// marked as the last record and raised through LiveTorqueReportEventHandler with the
        /// sending tool's details.
        /// </summary>
        private async void BinaryTorqueReportCharacteristic_ValueChanged(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic sender, Windows.Devices.Bluetooth.GenericAttributeProfile.GattValueChangedEventArgs args)
        {

            try
            {
                WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack LiveTorqueReport Received", "Entered");
                var input = new byte[args.CharacteristicValue.Length];
                var reader = Windows.Storage.Streams.DataReader.FromBuffer(args.CharacteristicValue);
                reader.ReadBytes(input);

                WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack LiveTorqueReport Received", string.Join(" ", input));
                TorqueFasteningDetail torqueFasteningDetail = new TorqueFasteningDetail();

                if (input.Length == 19)
                {
                    torqueFasteningDetail = Utility.ParseTorqueDataASCII(input);
                    TaskCompletionSource tcs = new TaskCompletionSource();
                    WrenchSettingsReadManager wrenchSettingsReadManager = new WrenchSettingsReadManager();
                    // The angle read is awaited through a TaskCompletionSource, so the event fires
                    // only after angle data is merged or the read has failed. On failure the angle
                    // fields and final status stay as ParseTorqueDataASCII set them.
                    wrenchSettingsReadManager.ReadAngleData((angle, error) =>
                    {
                        if (!error.HasError)
                        {
                            torqueFasteningDetail.PeakAngle = angle.PeakAngle;
                            torqueFasteningDetail.TargetAngle = angle.TargetAngle;
                            torqueFasteningDetail.AngleResultStatus = angle.AngleResultStatus;
                            if (Protocal.ProtocolValues.PresetType.Angle == torqueFasteningDetail.PresetType)
                            {
                                torqueFasteningDetail.FinalResultStatus = torqueFasteningDetail.AngleResultStatus;
                            }
                            else if (torqueFasteningDetail.PresetType == Protocal.ProtocolValues.PresetType.Torque)
                            {
                                torqueFasteningDetail.FinalResultStatus = torqueFasteningDetail.TorqueResultStatus;
                            }
                            else // combined torque angle
                            {
                                // For combined presets, the result is Fail unless both angle and
                                // torque are Pass. For example, torque Pass with angle Fail gives
                                // Fail.
                                torqueFasteningDetail.FinalResultStatus = torqueFasteningDetail.AngleResultStatus != Protocal.ProtocolValues.FasteningStatus.Pass || torqueFasteningDetail.TorqueResultStatus != Protocal.ProtocolValues.FasteningStatus.Pass ? Protocal.ProtocolValues.FasteningStatus.Fail : Protocal.ProtocolValues.FasteningStatus.Pass;
                            }
                        }
                        tcs.TrySetResult();
                    });
                    await tcs.Task;
                }
                else
                {
                    torqueFasteningDetail = Utility.ParseOfflineTorque(input);
                }
                // Forced true for every live packet, so consumers can handle live and stored
                // records the same way.
                torqueFasteningDetail.IsLastRecord = true;


                var bluetoothLEDevice = sender.Service.Device;
                var mcAdress = bluetoothLEDevice.BluetoothAddress.UlongtoHex();
                BluetoothDetail bluetoothDetail = new BluetoothDetail
                {
                    Name = bluetoothLEDevice.Name,
                    Address = mcAdress,
                    AddressInUlong = bluetoothLEDevice.BluetoothAddress,
                    IsInRange = true,
                    IsActive = this.bluetoothLEDevice?.BluetoothAddress.UlongtoHex() == mcAdress
                };
                torqueFasteningDetail.ActiveBluetoothDetail = bluetoothDetail;
                WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack LiveTorqueReport Received", $"Completed " + System.Text.Json.JsonSerializer.Serialize(torqueFasteningDetail));
                InvokeLiveTorqueReportDelEvent(torqueFasteningDetail, new ErrorCheck { HasError = false });
            }
            catch (Exception ex)
            {
                WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack LiveTorqueReport Received", $"Failed " + string.Join(" ", ex.Message));

                InvokeLiveTorqueReportDelEvent(null, new ErrorCheck { Error = ex.Message, HasError = true });
            }
        }

        /// <summary>
        /// Routes every command reply to the stored callback and releases SingleCommandSemaphore so
        /// the next command can run. A reply starting with "9843" is neither released nor
        /// delivered, so the command stays pending until another reply or a timeout. A decode or
        /// parse failure releases the semaphore and reports the error.
        /// </summary>
        private void ReadCharacteristic_ValueChanged(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic sender, Windows.Devices.Bluetooth.GenericAttributeProfile.GattValueChangedEventArgs args)
        {
            byte[] input = null;
            string dataString = "";
            try
            {
                input = new byte[args.CharacteristicValue.Length];
                var reader = Windows.Storage.Streams.DataReader.FromBuffer(args.CharacteristicValue);
                reader.ReadBytes(input);

                dataString = Encoding.UTF8.GetString(input);
            }
            catch (Exception ex)
            {
                SingleCommandSemaphore.Instance.Release();
                readCharacteristicCallback("", new ErrorCheck { Error = ex.Message, HasError = true });
                return;
            }

            try
            {
                WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack Command Response", dataString);

                // When the first byte equals 114, the second byte is returned as its decimal text.
                if (input[0] == 114)
                {
                    SingleCommandSemaphore.Instance.Release();
                    readCharacteristicCallback(input[1].ToString(), new ErrorCheck { HasError = false });
                }
                else if (dataString.StartsWith("9819"))
                {
                    SingleCommandSemaphore.Instance.Release();
                    // Replies starting with "9819" are decoded as ISO-8859-1 rather than UTF-8
                    // before the four-character prefix is dropped, so every byte maps to exactly
                    // one character.
                    readCharacteristicCallback(new string(Encoding.GetEncoding("iso-8859-1").GetString(input).Skip(4).ToArray()), new ErrorCheck { HasError = false });
                }
                else if (dataString.StartsWith("9843"))
                {
                    //do nothing
                }
                else if (dataString.StartsWith("9840"))
                {
                    // The status is the text from the seventh character on. For example,
                    // "98400003" gives 3, which maps to "Incorrect parameter value". Text that
                    // does not parse as a number throws and is handled by the catch below.
                    short status = Convert.ToInt16(new string(dataString.Skip(6).ToArray()));
                    if (status == 0)
                    {
                        SingleCommandSemaphore.Instance.Release();
                        readCharacteristicCallback("", new ErrorCheck { HasError = false });
                    }
                    else
                    {
                        string message = "";
                        if (status == 1)
                        {
                            message = "Invalid parameter ID";
                        }
                        else if (status == 2)
                        {
                            message = "Incorrect message length";
                        }
                        else if (status == 3)
                        {
                            message = "Incorrect parameter value";
                        }
                        else
                        {
                            message = "Invalid operation";
                        }

                        SingleCommandSemaphore.Instance.Release();
                        readCharacteristicCallback("", new ErrorCheck { HasError = true, Error = message });
                    }
                }
                else
                {
                    SingleCommandSemaphore.Instance.Release();
                    // Any other reply loses its first four characters when long enough. For
                    // example, "9831ABC" returns "ABC", while "98" is returned whole.
                    if (dataString.Count() < 4)
                        readCharacteristicCallback(new string(dataString.ToArray()), new ErrorCheck { HasError = false });
                    else
                        readCharacteristicCallback(new string(dataString.Skip(4).ToArray()), new ErrorCheck { HasError = false });
                }
            }
            catch (Exception ex)
            {
                if (readCharacteristicCallback == null)
                {
                    WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack Command Response", $"Crash - readCharacteristicCallback - {ex.Message}");
                }
                else
                {
                    WrenchLogger.Instance.Log($"{sender.Service.Device.Name} -- BleStack Command Response", $" Crash - {ex.Message}");
                }
                SingleCommandSemaphore.Instance.Release();
                readCharacteristicCallback?.Invoke("", new ErrorCheck { Error = ex.Message, HasError = true });
            }
        }


        /// <summary>
        /// Fails when no device is active or the link is not Connected. When checkProtocol is true,
        /// it also fails when FirmwareVersion is below the minimum. Callers pass false for commands
        /// in whiteListCommand so those still work on older firmware.
        /// </summary>
        private ErrorCheck CheckValidCommunication(bool checkProtocol = true)
        {
            string logHeading = bluetoothLEDevice?.Name ?? "";
            WrenchLogger.Instance.Log($"{logHeading} -- CheckValidCommunication ", "Started");
            if (bluetoothLEDevice == null || bluetoothLEDevice.ConnectionStatus != Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected)
            {
                WrenchLogger.Instance.Log($" -- CheckValidCommunication ", "Failed : " + WrenchConstants.Messages.BluetoothConnectionValidation);
                return new ErrorCheck { HasError = true, Error = WrenchConstants.Messages.BluetoothConnectionValidation };
            }
            if (FirmwareVersion < WrenchConstants.MinimumSupportedVersion && checkProtocol)
            {
                WrenchLogger.Instance.Log($"{logHeading} -- CheckValidCommunication ", "Failed : " + WrenchConstants.Messages.ApiUsageFirmwareValidation);
                return new ErrorCheck { HasError = true, Error = WrenchConstants.Messages.ApiUsageFirmwareValidation };
            }

            WrenchLogger.Instance.Log($"{logHeading} -- CheckValidCommunication ", "Success");
            return new ErrorCheck { HasError = false };
        }

        /// <summary>
        /// Callback wrapper for GetCharacteristicsAsync on a given service; the result goes to the
        /// callback unchecked.
        /// </summary>
        private async void GetGattCharacteristicsResultAsync(Windows.Devices.Bluetooth.GenericAttributeProfile.GattDeviceService gattDeviceService,
            Action<Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicsResult> result)
        {
            var gattCharacteristicsResult = await gattDeviceService.GetCharacteristicsAsync();
            result(gattCharacteristicsResult);
        }

        #endregion

        #region Write
        /// <summary>
        /// Writes the raw bytes without taking SingleCommandSemaphore and without the follow-up
        /// status read. Any reply reaches writeCallback through ReadCharacteristic_ValueChanged.
        /// </summary>
        public async void WriteDONOTUSE(byte[] commandData, Action<string, ErrorCheck> writeCallback)
        {
            try
            {
                this.readCharacteristicCallback = writeCallback;
                await this.writeCharacteristic.WriteValueAsync(commandData.AsBuffer());
                await Task.Delay(50);
            }
            catch (Exception ex)
            {
                writeCallback("", new ErrorCheck { Error = ex.Message, HasError = true });
            }
        }

        /// <summary>
        /// Sends a write command and then a status read. Command "25" is written without the
        /// semaphore, after which writeCharacteristic stays null until SetActiveWrench or a new
        /// connection assigns it. Other commands take SingleCommandSemaphore and record the command
        /// in ErrorCode, then ReadData("40") sends "9840" while the semaphore is still held. The
        /// reply to that read arrives through the same callback.
        /// </summary>
        private async void WriteWithDelay(string command, byte[] commandData, Action<string, ErrorCheck> writeCallback)
        {
            try
            {
                if (command == "25")
                {
                    WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- Command Write", $"{command}");
                    await this.writeCharacteristic.WriteValueAsync(commandData.AsBuffer());
                    this.writeCharacteristic = null;
                    writeCallback("", new ErrorCheck { HasError = false });
                    return;
                }

                WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- SingleCommandSemaphore.Instance.WaitAsync()", Encoding.ASCII.GetString(commandData));
                await SingleCommandSemaphore.Instance.WaitAsync();

                WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- Command Write", Encoding.ASCII.GetString(commandData));
                this.ErrorCode = command;
                this.readCharacteristicCallback = writeCallback;
                await this.writeCharacteristic.WriteValueAsync(commandData.AsBuffer());
                // The 50 ms pause separates the command write from the status read that follows.
                await Task.Delay(50);

                ReadData("40", writeCallback);
            }
            catch (Exception ex)
            {
                WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- Command Write", $"Failed {ex.Message}");
                // Command "25" is written without taking the semaphore, so it has none to free.
                if (command != "25")
                    SingleCommandSemaphore.Instance.Release();
                // The check is repeated after a failure so a dropped link or old firmware is
                // reported instead of the raw exception. Convert.ToInt32 throws inside this catch
                // if command is not numeric.
                var checkValidState = CheckValidCommunication(!whiteListCommand.Contains(Convert.ToInt32(command)));
                if (checkValidState.HasError)
                {
                    writeCallback(default(string), checkValidState);
                }
                else
                {
                    writeCallback(default(string), new ErrorCheck { HasError = true, Error = ex.Message });
                }
            }
        }
        #endregion

        /// <summary>
        /// Completes a pending command whose reply never arrived. An invalid link reports its own
        /// error. When ErrorCode ends with "9840", a status read was the last step and silence is
        /// treated as success; for example, after WriteData("30", ...) ErrorCode is "30 9840".
        /// Anything else gets the generic error. The semaphore is not released here.
        /// </summary>
        internal void ForceReadCallbackInvokeDuetoreadTimeOut()
        {
            if (readCharacteristicCallback != null)
            {
                var checkValidState = CheckValidCommunication();
                if (checkValidState.HasError)
                {
                    WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- Command Timeout", checkValidState.Error);
                    readCharacteristicCallback(default(string), checkValidState);
                }
                else if (this.ErrorCode.EndsWith("9840"))
                {
                    readCharacteristicCallback("", new ErrorCheck { HasError = false });
                }
                else
                {
                    readCharacteristicCallback(default(string), new ErrorCheck { HasError = true, Error = WrenchConstants.Messages.GenericErrorMessage });
                }
            }
        }

        /// <summary>
        /// Sends "98" plus the command and lets ReadCharacteristic_ValueChanged deliver the reply;
        /// for example, ReadData("19") writes "9819". Command "40" skips the semaphore because
        /// WriteWithDelay already holds it, and it appends to ErrorCode instead of replacing it.
        /// Validation runs before the fire-and-forget task, so an invalid link is reported
        /// synchronously.
        /// </summary>
        internal void ReadData(string command, Action<string, ErrorCheck> readCallback)
        {
            var checkValidState = CheckValidCommunication(!whiteListCommand.Contains(Convert.ToInt32(command)));
            if (checkValidState.HasError)
            {
                // The status read "40" runs under the semaphore WriteWithDelay took for the whole
                // command, which ends here.
                if (command == "40")
                    SingleCommandSemaphore.Instance.Release();
                readCallback("", checkValidState);
                return;
            }

            _ = DoAction();

            async Task DoAction()
            {
                try
                {
                    //command - 40(0KSTATUS)
                    if (command != "40")
                    {
                        WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- SingleCommandSemaphore.Instance.WaitAsync()", $"98{command}");
                        await SingleCommandSemaphore.Instance.WaitAsync();
                    }

                    var data = "98" + command;

                    if (command != "40")
                        this.ErrorCode = data;
                    else
                        this.ErrorCode = $"{this.ErrorCode} {data}";

                    this.readCharacteristicCallback = readCallback;
                    // The callback is stored before the write so a fast reply still finds it.
                    await this.writeCharacteristic.WriteValueAsync(Encoding.ASCII.GetBytes(data).AsBuffer());
                    WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- Command Read", $"{data}");
                    data = null;
                }
                catch (Exception ex)
                {
                    WrenchLogger.Instance.Log($"{ActiveDeviceNameLoggingOnly} -- Command Read", $"Failed {ex.Message}");
                    // Releasing here frees the semaphore for "40" too, which WriteWithDelay
                    // acquired for the whole command.
                    SingleCommandSemaphore.Instance.Release();
                    var checkValidState = CheckValidCommunication(!whiteListCommand.Contains(Convert.ToInt32(command)));
                    if (checkValidState.HasError)
                    {
                        readCallback(default(string), checkValidState);
                    }
                    else
                    {
                        readCallback(default(string), new ErrorCheck { HasError = true, Error = ex.Message });
                    }


                }
            }
        }

        /// <summary>
        /// Builds the ASCII frame "99" + command + data; for example, command "30" with data "ABC"
        /// sends "9930ABC".
        /// </summary>
        internal void WriteData(string command, string commandData, Action<string, ErrorCheck> writeCallback)
        {
            //command - 25(write5parameters(offlinetorque only)),30(write5parameters),31(receive5parameters),36(writepsetparameters),37,getpsetparameters,41(writethresholdanddirection),;
            var checkValidState = CheckValidCommunication(!whiteListCommand.Contains(Convert.ToInt32(command)));
            if (checkValidState.HasError)
            {
                writeCallback("", checkValidState);
                return;
            }

            string data = "99" + command + commandData;
            WriteWithDelay(command, Encoding.ASCII.GetBytes(data), writeCallback);
        }

        /// <summary>
        /// Sends the bytes exactly as given, with no "99" prefix. The command text is used only for
        /// the whitelist check and for the handling inside WriteWithDelay.
        /// </summary>
        internal void WriteData(string command, byte[] commandData, Action<string, ErrorCheck> writeCallback)
        {
            //command - 25(write5parameters(offlinetorque only)),30(write5parameters),31(receive5parameters),36(writepsetparameters),37,getpsetparameters,41(writethresholdanddirection),;
            var checkValidState = CheckValidCommunication(!whiteListCommand.Contains(Convert.ToInt32(command)));
            if (checkValidState.HasError)
            {
                writeCallback("", checkValidState);
                return;
            }
            WriteWithDelay(command, commandData, writeCallback);
        }

        #region singelton

        // prevent parameterless construction
        private WrenchBluetoothConnector()
        { }

        private static WrenchBluetoothConnector instance = null;
        private static readonly object lockObject = new object();
        /// <summary>
        /// Double-checked creation under lockObject, so concurrent first calls still share one
        /// instance.
        /// </summary>
        public static WrenchBluetoothConnector Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        if (instance == null)
                            instance = new WrenchBluetoothConnector();
                    }
                }
                return instance;
            }
        }

        #endregion


        /// <summary>
        /// Holds the last command text for ForceReadCallbackInvokeDuetoreadTimeOut: a read sets
        /// "98"+command, a write sets the bare command, and the follow-up status read appends "
        /// 9840".
        /// </summary>
        private string ErrorCode { get; set; } = string.Empty;
        /// <summary>
        /// Commands that skip the firmware version check, matched after Convert.ToInt32 on the
        /// command text; for example, "31" becomes 31 and is allowed on older firmware.
        /// </summary>
        private List<int> whiteListCommand = new List<int>() { 25, 30, 31, 36, 37, 41 };
    }
}
