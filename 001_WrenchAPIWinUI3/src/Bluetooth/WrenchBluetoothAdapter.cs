/*
 * Wraps the Windows radio and BLE advertisement APIs behind one lazily created instance, and
 * reports every result through caller-supplied callbacks rather than return values.
 * EnableBluetooth asks for radio access, switches the Bluetooth radio on, and then calls
 * IsBluetoothEnabled to read the state back and report it. StartBleScan stores its callback in a
 * field and attaches watcher_Received to the shared watcher. Each matching advertisement then goes
 * through that handler to the stored callback until StopBleScan detaches it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Radios;
using Windows.Storage.Streams;
using Wrench.API.WinUI3.Helper;
using Wrench.API.WinUI3.Models;

namespace Wrench.API.WinUI3.Bluetooth
{
    public class WrenchBluetoothAdapter
    {
        /// <summary>
        /// StartBleScan and StopBleScan both work on this one watcher object, so the handler is
        /// attached to and detached from the same instance.
        /// </summary>
        private BluetoothLEAdvertisementWatcher watcher = WrenchSingleton<BluetoothLEAdvertisementWatcher>.TypeInstance;
        /// <summary>
        /// Set by StartBleScan and read by watcher_Received. A later StartBleScan replaces it, so
        /// only the most recent callback gets results.
        /// </summary>
        private Action<BluetoothDetail, ErrorCheck>? scanCallback;

        #region Singleton
        private static WrenchBluetoothAdapter? instance = null;
        private static readonly object lockObject = new object();

        private WrenchBluetoothAdapter() { }

        public static WrenchBluetoothAdapter Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both saw null from each creating an instance.
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        if (instance == null)
                        {
                            instance = new WrenchBluetoothAdapter();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion

        #region Public Bluetooth API
        public async void EnableBluetooth(Action<bool, ErrorCheck> callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }
            try
            {
                //Request radio access first.
                var accessStatus = await Radio.RequestAccessAsync();
                if (accessStatus == RadioAccessStatus.Allowed)
                {
                    var allRadios = await Radio.GetRadiosAsync();
                    // If there is no Bluetooth radio, this is null and the next line throws. The
                    // catch below reports that through the callback with false.
                    var bluetoothRadio = allRadios.Where(o => o.Kind == RadioKind.Bluetooth).FirstOrDefault();
                    await bluetoothRadio.SetStateAsync(RadioState.On);
                    // The success path does not invoke the callback itself. IsBluetoothEnabled
                    // reads the radio state after the change and reports it.
                    IsBluetoothEnabled(callback);
                }
                else
                {
                    callback.Invoke(false, new ErrorCheck
                    {
                        HasError = true,
                        Error = "Bluetooth permission required. " + Enum.GetName(typeof(RadioAccessStatus), accessStatus)
                    });
                }
            }
            catch (Exception ex)
            {
                callback.Invoke(false, new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }

        public async void IsBluetoothEnabled(Action<bool, ErrorCheck> callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }
            try
            {
                // In a 32-bit process the radios are not queried, and true is always reported.
                if(Environment.Is64BitProcess)
                {
                    var allRadios = await Radio.GetRadiosAsync();
                    var bluetoothRadio = allRadios.FirstOrDefault(radio => radio.Kind == RadioKind.Bluetooth);
                    // A machine with no Bluetooth radio is reported as disabled, not as an error.
                    var isBluetoothEnabled = bluetoothRadio != null && bluetoothRadio.State == RadioState.On;
                    callback.Invoke(isBluetoothEnabled, new ErrorCheck { HasError = false });
                }
                else
                {
                    callback.Invoke(true, new ErrorCheck { HasError = false });
                }
 
            }
            catch (Exception ex)
            {
                callback.Invoke(false, new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }

        public void StartBleScan(Action<BluetoothDetail, ErrorCheck> callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }
            try
            {
                this.scanCallback = callback;
                // The dashes are removed before parsing, so the constructor receives the
                // 32-hex-digit form.
                var serviceGUID = new Guid(WrenchConstants.BleServiceUUID.ServicePrivateId.Replace("-", string.Empty));

                // Active mode sends scan requests, so data from scan responses is also received.
                watcher.ScanningMode = BluetoothLEScanningMode.Active;

                // Use signal strength filter and advertisement filter to limit search result.
                watcher.SignalStrengthFilter = new BluetoothSignalStrengthFilter
                {
                    InRangeThresholdInDBm = -90,
                    OutOfRangeThresholdInDBm = -91,
                    OutOfRangeTimeout = TimeSpan.FromSeconds(5),
                    SamplingInterval = TimeSpan.FromSeconds(1)
                };

                // Only advertisements that list the service UUID reach watcher_Received.
                watcher.AdvertisementFilter = new BluetoothLEAdvertisementFilter
                {
                    Advertisement = new BluetoothLEAdvertisement
                    {
                        ServiceUuids = { serviceGUID }
                    }
                };

                // Each call adds another subscription, and each subscription invokes scanCallback
                // once per advertisement. Call StopBleScan between starts so the handler stays
                // attached only once.
                watcher.Received += watcher_Received;
                watcher.Start();
            }
            catch (Exception ex)
            {
                // On failure the callback receives a null detail, so callers must check HasError
                // before reading it.
                callback.Invoke(null, new ErrorCheck { HasError = true, Error = ex.Message });
            }

        }

        public void StopBleScan(Action<bool, ErrorCheck> callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }
            try
            {
                if (watcher != null)
                {
                    watcher.Stop();
                    // Detaching here means the next StartBleScan re-attaches the handler exactly
                    // once.
                    watcher.Received -= watcher_Received;
                    callback.Invoke(true, new ErrorCheck { HasError = false });
                }
                else
                {
                    callback.Invoke(false, new ErrorCheck { HasError = true, Error = "Watcher is null" });
                }
            }
            catch (Exception ex)
            {
                callback.Invoke(false, new ErrorCheck { HasError = true, Error = ex.Message });
            }
        }

        public string GetVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;

            if (version.Major == 0 && version.Minor == 0 && version.Build == 0 && version.Revision != 0)
            {
                return $"Preview {version.Revision}";
            }
            else
            {
                return $"{version}";
            }
        }
        #endregion

        #region Private Function CallBack
        private void watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            string address = WrenchExtensions.UlongtoHex(args.BluetoothAddress);
            // The address is kept both as hex text and as the raw ulong, and IsInRange is set to
            // true for every received advertisement.
            var detail = new BluetoothDetail
            {
                Name = args.Advertisement.LocalName,
                Address = address,
                AddressInUlong = args.BluetoothAddress,
                IsInRange = true
            };
            scanCallback.Invoke(detail, new ErrorCheck { HasError = false });
        }
        #endregion
    }
}
