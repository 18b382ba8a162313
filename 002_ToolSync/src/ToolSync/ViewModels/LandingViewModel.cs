/*
 * Drives the start screen of the tool companion. It picks a serial port by its USB ids, then
 * connects and unlocks the tool over serial, or it scans for the tool and connects over Bluetooth.
 * Once connected it shows the tool's versions, serial number, result count and any calibration
 * warning. The constructor copies the tool state the base class already holds, so coming back to
 * this screen while a tool is connected shows that tool. A five-second timer refreshes the port
 * list, but only while the serial link is down and this screen is shown. Navigation commands pass
 * a fixed screen key to one shared NavigateCommand.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Services;
using ToolSync.Stores;
using Wrench.API.WinUI3.Bluetooth;
using Wrench.API.WinUI3.Models;

namespace ToolSync.ViewModels
{
    public class LandingViewModel : ViewModelBase
    {
        /// <summary>
        /// A single navigator shared by every screen command; it also receives the serial service,
        /// so the link is passed along to the next screen.
        /// </summary>
        private readonly NavigateCommand _navigateCommand;
        private readonly NavigationStore _navigationStore;
        private readonly CsvUtility _csvUtility;
        private readonly DatabaseContext _dbContext;
        private readonly ToolRepository _toolRepository;
        /// <summary>
        /// Keeping the timer in a field keeps it reachable, because a System.Threading.Timer with
        /// no references can be garbage-collected and stop firing.
        /// </summary>
        private readonly Timer? _timer;

        /// <summary>
        /// The adapter and connector are shared singletons taken from their Instance properties,
        /// while the identification manager is created for each view model.
        /// </summary>
        private WrenchBluetoothAdapter? _wrenchBluetoothAdapter;
        private WrenchBluetoothConnector? _wrenchBluetoothConnector;
        private WrenchIdentificationManager? _wrenchIdentificationManager;

        private string _selectedPort;
        private string _currentSerialNumber;
        /// <summary>
        /// Raw text from the serial port. The DataReceived handler only appends to it, so it grows
        /// for as long as the screen is shown.
        /// </summary>
        private string _receivedData;
        private bool _isConnected;
        private string _softwareVersionNumber;
        private string _currentToolDetails;
        private string _currentDisplayVersion;
        private string _currentMotorVersion;
        private string _toolCalibrationWarning;
        private string _bluetoothDeviceStatus;
        private int _currentResultCount;
        private int _resultNumber;
        private int _resultDownloadCount;
        private ObservableCollection<BluetoothDetail> _deviceList;
        private BluetoothDetail _selectedBluetoothDevice;
        private Visibility _connectVisibility;
        private Visibility _disconnectVisibility;
        private Visibility _helpButtonVisibility;
        private Visibility _helpVisibility;
        private Visibility _calibrationWarningVisibility;
        private Visibility _usbVisibility;
        private Visibility _bleVisibility;
        private BitmapImage _background;
        private string _softwareTitle;

        /// <summary>
        /// Loaded from the Assets folder under the process's working directory, so the image file
        /// must exist there when the view model is built.
        /// </summary>
        private BitmapImage _logoImageSource =
                    new(new Uri(Path.Combine(Environment.CurrentDirectory, "Assets", "Dorvovel.png")));
        /// <summary>
        /// The negative top margin pulls the logo up by 20 units; TitleMargin uses the same offset.
        /// </summary>
        private Thickness _logoImageMargin = new(0, -20, 0, 0);
        private Thickness _titleMargin = new(0, -20, 0, 0);
        private string _calibrationContactString = "Contact Dorvovel for Recalibration";


        /// <summary>
        /// Bindable contact text that starts from the field's default; the setter raises
        /// PropertyChanged only when the new text differs by ordinal comparison.
        /// </summary>
        public string CalibrationContactString
        {
            get => _calibrationContactString;
            set
            {
                if (!string.Equals(_calibrationContactString, value, StringComparison.Ordinal))
                {
                    _calibrationContactString = value;
                    OnPropertyChanged(nameof(CalibrationContactString));
                }
            }
        }
        /// <summary>
        /// Builds the database, commands and Bluetooth helpers first, then copies the tool state
        /// already held by the base class, so the screen reflects an existing connection.
        /// </summary>
        public LandingViewModel(NavigationStore navigationStore, ISerialPortService serialPortService) : base(serialPortService)
        {
            var uri = new Uri(Path.Combine(Environment.CurrentDirectory, "Assets", "BlueBackground.jpg"));
            Background = new BitmapImage(uri);

            _serialPortService = serialPortService;
            _csvUtility = new CsvUtility();
            _dbContext = new DatabaseContext();
            // Creates the SQLite schema when the database does not exist yet and does nothing when
            // it does, so the repeated call in Connect only checks it again.
            _dbContext.Database.EnsureCreated();
            _toolRepository = new ToolRepository(_dbContext);

            AvailablePorts = new(_serialPortService.GetAvailablePorts());
            ConnectCommand = new RelayCommand(Connect);
            DisconnectCommand = new RelayCommand(Disconnect);

            // Subscribed before any connect, so no incoming serial text is missed.
            _serialPortService.DataReceived += SerialPortService_DataReceived;
            _wrenchBluetoothAdapter = WrenchBluetoothAdapter.Instance;
            _wrenchBluetoothConnector = WrenchBluetoothConnector.Instance;
            // Both handlers are removed once another screen is shown and added again by the view
            // model built when this screen comes back, so a tool that drops is seen here too.
            _wrenchBluetoothConnector.ConnectionChangedEventHandler += ConnectionChangedEventHandler;
            _wrenchIdentificationManager = new WrenchIdentificationManager();

            _navigateCommand = new NavigateCommand(navigationStore, serialPortService);
            NavigateToToolCommand = new RelayCommand(() => _navigateCommand.Execute("Tool"));
            NavigateToResultsCommand = new RelayCommand(NavigateToResults);
            NavigateToPresetsCommand = new RelayCommand(() => _navigateCommand.Execute("Presets"));
            NavigateToToolResultsCommand = new RelayCommand(() => _navigateCommand.Execute("ToolResults"));
            NavigateToUsersCommand = new RelayCommand(() => _navigateCommand.Execute("Users"));
            NavigateToBLEToolCommand = new RelayCommand(() => _navigateCommand.Execute("BLETool"));
            NavigateToTorqueReportsCommand = new RelayCommand(() => _navigateCommand.Execute("TorqueReports"));
            StartScanCommand = new RelayCommand(StartScan);
            ConnectToDeviceCommand = new RelayCommand(ConnectToDevice);

            // Pre-selects the first serial port whose USB id string contains this PID and VID
            // pair. If no port matches, SelectedPort stays null and Connect asks the user to
            // choose one.
            SelectDeviceWithPidAndVid(0xF818, 0x4D8);

            HelpCommand = new RelayCommand(() =>
            {
                HelpButtonVisibility = Visibility.Collapsed;
                HelpVisibility = Visibility.Visible;
            });
            OpenLinkCommand = new RelayCommand(OpenLink);
            SendEmailCommand = new RelayCommand(SendEmail);

            DeviceList = new();
            // The window title comes from the executing assembly's AssemblyTitleAttribute.
            SoftwareTitle = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
            SoftwareVersionNumber = SoftwareVersion;
            CurrentDisplayVersion = DisplayVersion;
            CurrentMotorVersion = MotorVersion;
            CurrentSerialNumber = SerialNumber;
            CurrentResultCount = ResultCount;
            ResultDownloadCount = 0;
            ConnectVisibility = Visibility.Visible;
            // Both connection flags come from shared services, so the Connect and Disconnect
            // buttons and the USB and BLE panels open in the state an earlier screen left them in.
            IsConnected = _serialPortService.IsConnected;
            BluetoothDeviceStatus = IsBLEConnected ? "Connected" : "Disconnected";

            if (IsConnected)
            {
                ConnectVisibility = Visibility.Hidden;
                DisconnectVisibility = Visibility.Visible;
            }
            else
            {
                ConnectVisibility = Visibility.Visible;
                DisconnectVisibility = Visibility.Hidden;
            }

            HelpButtonVisibility = Visibility.Visible;
            HelpVisibility = Visibility.Collapsed;
            CalibrationWarningVisibility = Visibility.Collapsed;

            if (IsBLEConnected)
            {
                USBVisibility = Visibility.Collapsed;
                BLEVisibility = Visibility.Visible;
            }
            else
            {
                USBVisibility = Visibility.Visible;
                BLEVisibility = Visibility.Collapsed;
            }

            // The first tick comes after five seconds and then every five seconds, on a
            // thread-pool thread; that is why RefreshSerialPorts marshals its list changes to the
            // dispatcher. The timer is disposed once another screen is shown; coming back builds
            // a new view model with its own timer.
            _timer = new Timer(RefreshSerialPorts, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            _navigationStore = navigationStore;
            _navigationStore.CurrentViewModelChanged += NavigationStore_CurrentViewModelChanged;
        }

        private void NavigationStore_CurrentViewModelChanged()
        {
            if (_navigationStore.CurrentViewModel != this)
            {
                _timer?.Dispose();
                _serialPortService.DataReceived -= SerialPortService_DataReceived;
                _wrenchBluetoothConnector!.ConnectionChangedEventHandler -= ConnectionChangedEventHandler;
                _navigationStore.CurrentViewModelChanged -= NavigationStore_CurrentViewModelChanged;
            }
        }

        public ObservableCollection<string> AvailablePorts { get; }
        public ICommand ConnectCommand { get; }
        public ICommand DisconnectCommand { get; }
        public ICommand NavigateToToolCommand { get; }
        public ICommand NavigateToResultsCommand { get; }
        public ICommand NavigateToToolResultsCommand { get; }
        public ICommand NavigateToFaultsCommand { get; }
        public ICommand NavigateToPresetsCommand { get; }
        public ICommand NavigateToUsersCommand { get; }
        public ICommand NavigateToBLEToolCommand { get; }
        public ICommand NavigateToTorqueReportsCommand { get; }
        public ICommand HelpCommand { get; }
        public ICommand OpenLinkCommand { get; }
        public ICommand SendEmailCommand { get; }
        public ICommand StartScanCommand { get; }
        public ICommand ConnectToDeviceCommand { get; }
        /// <summary>
        /// Set either by the user or by SelectDeviceWithPidAndVid; Connect opens whichever port it
        /// holds.
        /// </summary>
        public string SelectedPort
        {
            get => _selectedPort;
            set
            {
                if (!string.Equals(_selectedPort, value, StringComparison.Ordinal))
                {
                    _selectedPort = value;
                    OnPropertyChanged(nameof(SelectedPort));
                }
            }
        }
        public string CurrentSerialNumber
        {
            get => _currentSerialNumber;
            set
            {
                if (!string.Equals(_currentSerialNumber, value, StringComparison.Ordinal))
                {
                    _currentSerialNumber = value;
                    OnPropertyChanged(nameof(CurrentSerialNumber));
                }
            }
        }
        public string ReceivedData
        {
            get => _receivedData;
            set
            {
                if (!string.Equals(_receivedData, value, StringComparison.Ordinal))
                {
                    _receivedData = value;
                    OnPropertyChanged(nameof(ReceivedData));
                }
            }
        }
        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged(nameof(IsConnected));
                }
            }
        }
        public string SoftwareVersionNumber
        {
            get => _softwareVersionNumber;
            set
            {
                if (!string.Equals(_softwareVersionNumber, value, StringComparison.Ordinal))
                {
                    _softwareVersionNumber = value;
                    OnPropertyChanged(nameof(SoftwareVersionNumber));
                }
            }
        }
        public string CurrentToolDetails
        {
            get => _currentToolDetails;
            set
            {
                if (!string.Equals(_currentToolDetails, value, StringComparison.Ordinal))
                {
                    _currentToolDetails = value;
                    OnPropertyChanged(nameof(CurrentToolDetails));
                }
            }
        }
        public string CurrentDisplayVersion
        {
            get => _currentDisplayVersion;
            set
            {
                if (!string.Equals(_currentDisplayVersion, value, StringComparison.Ordinal))
                {
                    _currentDisplayVersion = value;
                    OnPropertyChanged(nameof(CurrentDisplayVersion));
                }
            }
        }
        public string CurrentMotorVersion
        {
            get => _currentMotorVersion;
            set
            {
                if (!string.Equals(_currentMotorVersion, value, StringComparison.Ordinal))
                {
                    _currentMotorVersion = value;
                    OnPropertyChanged(nameof(CurrentMotorVersion));
                }
            }
        }
        public string ToolCalibrationWarning
        {
            get => _toolCalibrationWarning;
            set
            {
                if (!string.Equals(_toolCalibrationWarning, value, StringComparison.Ordinal))
                {
                    _toolCalibrationWarning = value;
                    OnPropertyChanged(nameof(ToolCalibrationWarning));
                }
            }
        }
        public string BluetoothDeviceStatus
        {
            get => _bluetoothDeviceStatus;
            set
            {
                if (!string.Equals(_bluetoothDeviceStatus, value, StringComparison.Ordinal))
                {
                    _bluetoothDeviceStatus = value;
                    OnPropertyChanged(nameof(BluetoothDeviceStatus));
                }
            }
        }
        public int CurrentResultCount
        {
            get => _currentResultCount;
            set
            {
                if (_currentResultCount != value)
                {
                    _currentResultCount = value;
                    OnPropertyChanged(nameof(CurrentResultCount));
                }
            }
        }
        public int ResultNumber
        {
            get => _resultNumber;
            set
            {
                if (_resultNumber != value)
                {
                    _resultNumber = value;
                    OnPropertyChanged(nameof(ResultNumber));
                }
            }
        }
        public int ResultDownloadCount
        {
            get => _resultDownloadCount;
            set
            {
                if (_resultDownloadCount != value)
                {
                    _resultDownloadCount = value;
                    OnPropertyChanged(nameof(ResultDownloadCount));
                }
            }
        }
        public ObservableCollection<BluetoothDetail> DeviceList
        {
            get => _deviceList;
            set
            {
                if (!Equals(_deviceList, value))
                {
                    _deviceList = value;
                    OnPropertyChanged(nameof(DeviceList));
                }
            }
        }
        public BluetoothDetail SelectedBluetoothDevice
        {
            get => _selectedBluetoothDevice;
            set
            {
                if (!Equals(_selectedBluetoothDevice, value))
                {
                    _selectedBluetoothDevice = value;
                    OnPropertyChanged(nameof(SelectedBluetoothDevice));
                }
            }
        }
        public Visibility ConnectVisibility
        {
            get => _connectVisibility;
            set
            {
                if (_connectVisibility != value)
                {
                    _connectVisibility = value;
                    OnPropertyChanged(nameof(ConnectVisibility));
                }
            }
        }
        public Visibility DisconnectVisibility
        {
            get => _disconnectVisibility;
            set
            {
                if (_disconnectVisibility != value)
                {
                    _disconnectVisibility = value;
                    OnPropertyChanged(nameof(DisconnectVisibility));
                }
            }
        }
        public Visibility HelpButtonVisibility
        {
            get => _helpButtonVisibility;
            set
            {
                if (_helpButtonVisibility != value)
                {
                    _helpButtonVisibility = value;
                    OnPropertyChanged(nameof(HelpButtonVisibility));
                }
            }
        }
        public Visibility HelpVisibility
        {
            get => _helpVisibility;
            set
            {
                if (_helpVisibility != value)
                {
                    _helpVisibility = value;
                    OnPropertyChanged(nameof(HelpVisibility));
                }
            }
        }
        public Visibility CalibrationWarningVisibility
        {
            get => _calibrationWarningVisibility;
            set
            {
                if (_calibrationWarningVisibility != value)
                {
                    _calibrationWarningVisibility = value;
                    OnPropertyChanged(nameof(CalibrationWarningVisibility));
                }
            }
        }
        public Visibility USBVisibility
        {
            get => _usbVisibility;
            set
            {
                if (_usbVisibility != value)
                {
                    _usbVisibility = value;
                    OnPropertyChanged(nameof(USBVisibility));
                }
            }
        }
        public Visibility BLEVisibility
        {
            get => _bleVisibility;
            set
            {
                if (_bleVisibility != value)
                {
                    _bleVisibility = value;
                    OnPropertyChanged(nameof(BLEVisibility));
                }
            }
        }

        public BitmapImage LogoImageSource
        {
            get => _logoImageSource;
            set
            {
                if (_logoImageSource != value)
                {
                    _logoImageSource = value;
                    OnPropertyChanged(nameof(LogoImageSource));
                }
            }
        }
        public Thickness LogoImageMargin
        {
            get => _logoImageMargin;
            set
            {
                if (_logoImageMargin != value)
                {
                    _logoImageMargin = value;
                    OnPropertyChanged(nameof(LogoImageMargin));
                }
            }
        }
        public Thickness TitleMargin
        {
            get => _titleMargin;
            set
            {
                if (_titleMargin != value)
                {
                    _titleMargin = value;
                    OnPropertyChanged(nameof(TitleMargin));
                }
            }
        }
        public BitmapImage Background
        {
            get => _background;
            set
            {
                if (_background != value)
                {
                    _background = value;
                    OnPropertyChanged(nameof(Background));
                }
            }
        }
        public string SoftwareTitle
        {
            get => _softwareTitle;
            set
            {
                if (!string.Equals(_softwareTitle, value, StringComparison.Ordinal))
                {
                    _softwareTitle = value;
                    OnPropertyChanged(nameof(SoftwareTitle));
                }
            }
        }

        /// <summary>
        /// async void because it is the target of a RelayCommand. The awaited steps run in a fixed
        /// order: open the port at 921600 baud, unlock the tool, read its details, then read the
        /// result count. Only after all of them finish are the base-class values copied into the
        /// bound properties.
        /// </summary>
        private async void Connect()
        {
            if (SelectedPort == null)
            {
                MessageBox.Show("Please select a port to connect", "No Port Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!string.IsNullOrEmpty(SelectedPort))
            {
                _serialPortService.Connect(SelectedPort, 921600);
                await UnlockToolAsync();
                await GetToolDetailsAsync();
                await GetResultCountAsync();

                CurrentToolDetails = ToolDetails;
                SoftwareVersionNumber = SoftwareVersion;
                CurrentDisplayVersion = DisplayVersion;
                CurrentMotorVersion = MotorVersion;
                CurrentSerialNumber = SerialNumber;
                CurrentResultCount = ResultCount;
                _dbContext.Database.EnsureCreated();
            }

            // A tool that is not the Advanced variant is disconnected straight away, so neither
            // IsConnected nor the calibration check is reached for it.
            if (!IsAdvanced)
            {
                MessageBox.Show("Only Advanced versions of the Tool are compatible with this software.", "Advanced Tool Required", MessageBoxButton.OK, MessageBoxImage.Information);
                Disconnect();
                return;
            }

            IsConnected = _serialPortService.IsConnected;

            // Must run after CurrentSerialNumber is set above, because the repository looks the
            // tool up by that number.
            CheckCalibration();
            ConnectVisibility = Visibility.Hidden;
            DisconnectVisibility = Visibility.Visible;
        }
        /// <summary>
        /// Does nothing when no serial link is open. Otherwise it closes the port, blanks the tool
        /// details shown, brings back the Connect button and hides the calibration warning.
        /// </summary>
        private void Disconnect()
        {
            if (_serialPortService == null || !_serialPortService.IsConnected)
            {
                return;
            }

            _serialPortService.Disconnect();
            IsConnected = _serialPortService.IsConnected;
            CurrentToolDetails = string.Empty;
            SoftwareVersionNumber = string.Empty;
            CurrentDisplayVersion = string.Empty;
            CurrentMotorVersion = string.Empty;
            CurrentSerialNumber = string.Empty;
            ConnectVisibility = Visibility.Visible;
            DisconnectVisibility = Visibility.Hidden;
            CalibrationWarningVisibility = Visibility.Hidden;
        }
        /// <summary>
        /// Opens the maker's site in the default browser; UseShellExecute is needed because a URL
        /// is not an executable that Process.Start could run directly.
        /// </summary>
        private void OpenLink()
        {
            string url = "https://www.dorvovel.com/";
            var process = new ProcessStartInfo(url) { UseShellExecute = true };
            Process.Start(process);
        }
        /// <summary>
        /// Chooses the results screen by link state: the ToolResults screen when a serial link is
        /// open, the Results screen otherwise.
        /// </summary>
        private void NavigateToResults()
        {
            if(IsConnected)
            {
                _navigateCommand.Execute("ToolResults");
            }
            else
            {
                _navigateCommand.Execute("Results");
            }
        }
        /// <summary>
        /// Warns when the stored calibration runs out within 31 days. The expiry is CalibrationDate
        /// plus CalibrationInterval months, and tools not in the repository or with an interval of
        /// 0 are skipped.
        /// </summary>
        private void CheckCalibration()
        {
            var tool = _toolRepository.GetToolBySerialNumber(CurrentSerialNumber);
            if (tool == null || tool.CalibrationInterval == 0)
            {
                return;
            }
            var expiryDate = tool.CalibrationDate.AddMonths(tool.CalibrationInterval);
            var difference = expiryDate - DateTime.Now;

            double totalDays = difference.TotalDays;

            // Example: with an interval of 12 and a calibration 11 months and 20 days ago, about
            // 10 days remain and the text reads "due in 10 days"; with 45 days left the method
            // returns here and shows no warning.
            if (totalDays > 31)
            {
                return;
            }

            // The cast truncates toward zero, so 0.6 days left, or any overdue value, gives days
            // of 0 or less and the "due now" text.
            int days = (int)totalDays;
            ToolCalibrationWarning = days > 0 ? $"Tool Calibration due in {days} days" : "Tool Calibration due now";
            // Nothing in this method hides the warning again; only Disconnect does.
            CalibrationWarningVisibility = Visibility.Visible;
        }
        /// <summary>
        /// Opens the goods-return form page in the default browser, in the same way as OpenLink.
        /// </summary>
        private void SendEmail()
        {
            string url = "https://www.dorvovel.com/Support/Goods-Return-Form";

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        /// <summary>
        /// Raised by the serial service. Appending keeps the earlier chunks, so text split across
        /// several events ends up joined.
        /// </summary>
        private void SerialPortService_DataReceived(object? sender, string data)
        {
            ReceivedData += data;
        }
        /// <summary>
        /// Matches by substring on the service's id string, with both numbers written as four
        /// uppercase hex digits, so 0x4D8 is searched for as "04D8". The first matching port wins;
        /// if none matches, SelectedPort is left as it was.
        /// </summary>
        public void SelectDeviceWithPidAndVid(int pid, int vid)
        {
            // Enumerate serial ports
            var ports = _serialPortService.GetAvailablePorts();
            foreach (var comPort in ports)
            {
                // Call GetDevicePidAndVid on each port to get the PID and VID
                var pidAndVid = _serialPortService.GetDevicePidAndVid(comPort);
                if (pidAndVid.Contains(pid.ToString("X4")) && pidAndVid.Contains(vid.ToString("X4")))
                {
                    // If the PID and VID match, select the port
                    SelectedPort = comPort;
                    break;
                }
            }
        }
        /// <summary>
        /// Timer callback. While a serial link is open it does nothing, so the port list and the
        /// selection never change under an active connection; otherwise it rebuilds the list and
        /// then runs the PID/VID selection again.
        /// </summary>
        private void RefreshSerialPorts(object state)
        {
            // This method is called by the Timer at the specified interval.
            if (!_serialPortService.IsConnected)
            {
                //Update the UI on the main thread
                if(Application.Current == null)
                {
                    // Application.Current is null once the application is shutting down, and then
                    // there is no dispatcher to post to.
                    return;
                }
                // AvailablePorts is bound to the UI, so it is rebuilt on the dispatcher thread;
                // Invoke blocks the timer thread until the rebuild has finished.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AvailablePorts.Clear();
                    // Retrieve the list of available serial ports and add them to the ObservableCollection
                    var ports = _serialPortService.GetAvailablePorts();
                    foreach (var port in ports)
                    {
                        AvailablePorts.Add(port);
                    }
                });
                //check to see if the port we need is available
                SelectDeviceWithPidAndVid(0xF818, 0x4D8);
            }
        }

        /// <summary>
        /// Sets the status text, then starts a BLE scan that reports each device it finds through
        /// StartScanCallback.
        /// </summary>
        private void StartScan()
        {
            BluetoothDeviceStatus = "Scanning for devices...";
            _wrenchBluetoothAdapter!.StartBleScan(StartScanCallback);
        }
        /// <summary>
        /// Called for each advertisement. A device whose address is in DeviceList is skipped; a new
        /// one is added on the dispatcher and becomes the selection, so the most recently found
        /// device is preselected. On error it prefixes "Error: " to the ErrorCheck message and shows
        /// it as the status.
        /// </summary>
        private void StartScanCallback(BluetoothDetail bluetoothDetail, ErrorCheck errorCheck)
        {
            if (errorCheck.HasError)
            {
                errorCheck.Error = "Error: " + errorCheck.Error;
                BluetoothDeviceStatus = errorCheck.Error;
            }
            else
            {
                if (bluetoothDetail != null && !DeviceList.Any(d => d.Address == bluetoothDetail.Address))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DeviceList.Add(bluetoothDetail);
                        SelectedBluetoothDevice = bluetoothDetail;
                    });
                }
            }
        }
        /// <summary>
        /// Needs a selected device. Any open serial link is closed first, so USB and Bluetooth are
        /// never both active; then the connector is asked to connect. The result handler is
        /// removed before it is added, so repeated presses leave it subscribed once.
        /// </summary>
        private void ConnectToDevice()
        {
            if (SelectedBluetoothDevice == null)
            {
                MessageBox.Show("Please select a device to connect", "No Device Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            BluetoothDeviceStatus = "Connecting to device...";
            if (IsConnected)
            {
                Disconnect();
            }
            _wrenchBluetoothConnector!.ConnectToDevice(SelectedBluetoothDevice);
            _wrenchBluetoothConnector.ConnectionChangedEventHandler -= ConnectionChangedEventHandler;
            _wrenchBluetoothConnector.ConnectionChangedEventHandler += ConnectionChangedEventHandler;
        }
        /// <summary>
        /// On connect it reads the tool's serial number over Bluetooth, and only when that read
        /// succeeds does it mark the shared BluetoothConnectionService as connected and show the
        /// BLE panel in place of the USB one. A read error shows a message box and leaves the
        /// status at "Connecting to device...". A failed attempt shows its error; a tool that drops
        /// without one clears the BLE flag and brings the USB panel back.
        /// </summary>
        private void ConnectionChangedEventHandler(bool isConnected, string address, ErrorCheck errorCheck)
        {
            if (isConnected)
            {
                _wrenchIdentificationManager!.ReadWrenchSerialNumber((value, b) =>
                {
                    if (b.HasError)
                    {
                        MessageBox.Show(b.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        CurrentSerialNumber = value;
                        BluetoothConnectionService.Instance.IsBLEConnected = isConnected;
                        BluetoothDeviceStatus = "Connected";
                        USBVisibility = Visibility.Collapsed;
                        BLEVisibility = Visibility.Visible;
                    }
                });
            }
            else
            {
                if (errorCheck.HasError)
                {
                    MessageBox.Show(errorCheck.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    BluetoothConnectionService.Instance.IsBLEConnected = false;
                    USBVisibility = Visibility.Visible;
                    BLEVisibility = Visibility.Collapsed;
                }
                BluetoothDeviceStatus = IsBLEConnected ? "Connected" : "Disconnected";
            }
        }
    }
}
