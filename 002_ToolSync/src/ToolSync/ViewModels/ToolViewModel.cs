/*
 * Backs the screen that reads and changes settings on a wrench connected over the serial link. On
 * construction it asks the wrench for its factory details and calibration interval, then for its
 * clock. It parses the reply into a Tool, stores it through ToolRepository and shows the clock
 * text. Each update command follows one exchange pattern. It empties ReceivedData, sends one text
 * command, then polls until the reply text shows up. DataReceived appends every incoming chunk to
 * ReceivedData, so that string is the state every exchange shares, and an update is refused while
 * another exchange still waits.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Services;
using ToolSync.Stores;
using ToolSync.Views;

namespace ToolSync.ViewModels
{
    public class ToolViewModel : ViewModelBase
    {
        private readonly ISerialPortService _serialPortService;
        private readonly NavigateCommand _navigateCommand;
        /// <summary>
        /// Each view model opens its own DatabaseContext and wraps it in a repository, so saves
        /// made here go through this instance's context only.
        /// </summary>
        private DatabaseContext _context;
        private ToolRepository _toolRepository;
        /// <summary>
        /// Grows by appending serial chunks as they arrive. Clearing it before a send is what lets
        /// a later Contains check see only the reply to that send.
        /// </summary>
        private string _receivedData;
        private Tool _toolInformation;
        private string _supervisorPassword;
        private string _toolDateTime;
        private Visibility _bluetoothNameVisibility;
        /// <summary>
        /// Set while an exchange waits for its reply, so an update pressed meanwhile is refused
        /// instead of clearing the buffer that exchange is reading.
        /// </summary>
        private bool _isExchanging;

        public ICommand NavigateToLandingCommand { get; }
        public ICommand UpdateToolNameCommand { get; }
        public ICommand UpdateCalibrationIntervalCommand { get; }
        public ICommand UpdatePasswordCommand { get; }
        /// <summary>
        /// Each read of this property builds a fresh RelayCommand bound to UpdateDateTime.
        /// </summary>
        public ICommand UpdateDateTimeCommand
        {
            get
            {
                return new RelayCommand(UpdateDateTime);
            }
        }


        public string ReceivedData
        {
            get => _receivedData;
            set
            {
                if (string.Equals(_receivedData, value, System.StringComparison.Ordinal))
                    return;
                _receivedData = value;
                OnPropertyChanged(nameof(ReceivedData));
            }
        }

        public Tool ToolInformation
        {
            get => _toolInformation;
            set
            {
                if (object.Equals(_toolInformation, value))
                    return;
                _toolInformation = value;
                OnPropertyChanged(nameof(ToolInformation));
            }
        }

        public string SupervisorPassword
        {
            get => _supervisorPassword;
            set
            {
                if (string.Equals(_supervisorPassword, value, System.StringComparison.Ordinal))
                    return;
                _supervisorPassword = value;
                OnPropertyChanged(nameof(SupervisorPassword));
            }
        }

        public string ToolDateTime
        {
            get => _toolDateTime;
            set
            {
                if (string.Equals(_toolDateTime, value, System.StringComparison.Ordinal))
                    return;
                _toolDateTime = value;
                OnPropertyChanged(nameof(ToolDateTime));
            }
        }

        public Visibility BluetoothNameVisibility
        {
            get => _bluetoothNameVisibility;
            set
            {
                if (_bluetoothNameVisibility == value)
                    return;
                _bluetoothNameVisibility = value;
                OnPropertyChanged(nameof(BluetoothNameVisibility));
            }
        }


        public ToolViewModel(NavigationStore navigationStore, ISerialPortService serialPortService) : base(serialPortService)
        {
            _serialPortService = serialPortService;

            _context = new DatabaseContext();
            _toolRepository = new ToolRepository(_context);

            // The subscription is made before GetToolInformation sends anything, so no reply chunk
            // can arrive unseen.
            _serialPortService.DataReceived += SerialPortService_DataReceived;

            _navigateCommand = new NavigateCommand(navigationStore, serialPortService);
            NavigateToLandingCommand = new RelayCommand(() => _navigateCommand.Execute("Landing"));
            UpdateToolNameCommand = new RelayCommand(UpdateToolName);
            UpdateCalibrationIntervalCommand = new RelayCommand(UpdateCalibrationInterval);
            UpdatePasswordCommand = new RelayCommand(UpdatePassword);

            // GetToolInformation is async void, so the constructor returns while the wrench is
            // still answering. ToolInformation stays null until the reply has been parsed.
            GetToolInformation();

        }

        private async void GetToolInformation()
        {
            _isExchanging = true;
            ReceivedData = string.Empty;

            // The loop exits once the text "Cal Points" has been received, or after five seconds
            // with a message, so a silent wrench does not keep the method waiting.
            _serialPortService.SendData("RS:FACTORY");

            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("Cal Points"))
            {
                if (DateTime.Now > deadline)
                {
                    _isExchanging = false;
                    MessageBox.Show("The tool did not answer.");
                    return;
                }
                await Task.Delay(10);
            }
            // ReceivedData is not cleared here, so the factory reply and the interval reply pile
            // up in one string, and both are handed to ParseToolInformation together.
            _serialPortService.SendData("SC:CINT");

            deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("CINT"))
            {
                if (DateTime.Now > deadline)
                {
                    _isExchanging = false;
                    MessageBox.Show("The tool did not answer.");
                    return;
                }
                await Task.Delay(10);
            }

            ToolInformation = ParseToolInformation(ReceivedData);

            // Only an exact match with "Bluetooth Low Energy" shows the Bluetooth name field. Any
            // other comms text, including a different casing, collapses it.
            if (ToolInformation.CommsType == "Bluetooth Low Energy")
            {
                BluetoothNameVisibility = Visibility.Visible;
            } else
            {
                BluetoothNameVisibility = Visibility.Collapsed;
            }
            _toolRepository.AddOrUpdateTool(ToolInformation);

            // Cleared before the clock request so the "OK" wait below cannot match text from the
            // earlier replies.
            ReceivedData = string.Empty;
            //get date and time
            _serialPortService.SendData("DAT:C");
            // The reply is one line, so the wait lasts until its line end has arrived after OK.
            deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("OK") || !ReceivedData.Contains('\n'))
            {
                if (DateTime.Now > deadline)
                {
                    _isExchanging = false;
                    MessageBox.Show("The tool did not answer.");
                    return;
                }
                await Task.Delay(10);
            }

            // Parse the DateTime string
            ToolDateTime = ReceivedData.Replace("OK:", "").Trim();
            _isExchanging = false;
        }

        private async void UpdateToolName()
        {
            if (ToolInformation == null || _isExchanging)
            {
                MessageBox.Show("Please wait for the tool to answer.");
                return;
            }
            // The name is checked for length only, so 7 characters pass and 8 are rejected before
            // anything is sent.
            if (ToolInformation.BluetoothName.Length > 7)
            {
                MessageBox.Show("Bluetooth name must be 7 characters or less.");
                return;
            }
            
            _isExchanging = true;
            ReceivedData = string.Empty;
            _serialPortService.SendData("SC:TN:" + ToolInformation.BluetoothName);

            // Both waits here poll every 5 ms and await between checks, so the UI stays
            // responsive, and give up after five seconds with a message.
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("OK"))
            {
                if (DateTime.Now > deadline)
                {
                    _isExchanging = false;
                    MessageBox.Show("The tool did not answer.");
                    return;
                }
                await Task.Delay(5);
            }

            // Cleared between the two commands so the second wait needs a fresh "OK" rather than
            // matching the first one.
            ReceivedData = string.Empty;

            _serialPortService.SendData("SC:COMMS:1");

            deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("OK"))
            {
                if (DateTime.Now > deadline)
                {
                    _isExchanging = false;
                    MessageBox.Show("The tool did not answer.");
                    return;
                }
                await Task.Delay(5);
            }

            _isExchanging = false;
            MessageBox.Show("Tool name updated successfully.");
            // The name is saved to the database only after both commands have been acknowledged.
            _toolRepository.AddOrUpdateTool(ToolInformation);
        }

        private async void UpdateCalibrationInterval()
        {
            if (ToolInformation == null || _isExchanging)
            {
                MessageBox.Show("Please wait for the tool to answer.");
                return;
            }
            _isExchanging = true;

            // The interval is counted in months from CalibrationDate. For example, 12 gives a date
            // one year later. AddMonths clamps to the month's end, so day 31 plus one month into a
            // 30-day month lands on day 30. An interval of 0 clears the next date.
            if (ToolInformation.CalibrationInterval != 0)
            {
                ToolInformation.NextCalibrationDate = ToolInformation.CalibrationDate.AddMonths(ToolInformation.CalibrationInterval);
            }
            else
            {
                ToolInformation.NextCalibrationDate = null;
            }

            ReceivedData = string.Empty;

            _serialPortService.SendData($"SC:CINT:{ToolInformation.CalibrationInterval}");


            // Awaits between checks, so the UI stays responsive, and gives up after five seconds
            // with a message.
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("OK"))
            {
                if (DateTime.Now > deadline)
                {
                    _isExchanging = false;
                    MessageBox.Show("The tool did not answer.");
                    return;
                }
                await Task.Delay(5);
            }
            _isExchanging = false;
            // As with the name update, the database is written only after the wrench confirms
            // the change.
            _toolRepository.AddOrUpdateTool(ToolInformation);
            MessageBox.Show("Calibration interval updated successfully.");
        }

        private async void UpdatePassword()
        {
            if (_isExchanging)
            {
                MessageBox.Show("Please wait for the tool to answer.");
                return;
            }
            // Exactly five digits are required, so "00042" passes, "1234" fails on length and
            // "+1234" or " 1234" fail on the sign or space. An empty box fails as well.
            if (SupervisorPassword?.Length != 5 || !int.TryParse(SupervisorPassword, System.Globalization.NumberStyles.None, null, out int _))
            {
                MessageBox.Show("Supervisor password must be a 5 digit number between 00000-99999.");
                return;
            }

            _isExchanging = true;
            ReceivedData = string.Empty;

            _serialPortService.SendData($"SC:PASS0:{SupervisorPassword}");

            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("OK"))
            {
                if (DateTime.Now > deadline)
                {
                    _isExchanging = false;
                    MessageBox.Show("The tool did not answer.");
                    return;
                }
                await Task.Delay(5);
            }
            _isExchanging = false;
            MessageBox.Show("Supervisor password updated successfully.");
        }

        private void UpdateDateTime()
        {
            if (_isExchanging)
            {
                MessageBox.Show("Please wait for the tool to answer.");
                return;
            }
            DateTime currentDateTime = DateTime.Now;

            // Every field is two digits, separated by commas, with a two-digit year and a 24-hour
            // clock. A time of 9:07:05 pm therefore ends in "21,07,05".
            string formattedDateTime = currentDateTime.ToString("dd,MM,yy,HH,mm,ss");
            
            ReceivedData = string.Empty;
            _serialPortService.SendData($"DAT:S:{formattedDateTime}");

            // No reply is awaited for this command; the message appears straight after the send.
            MessageBox.Show("Date and time on tool updated successfully.");
        }

        private void SerialPortService_DataReceived(object sender, string data)
        {
            // Chunks can split a reply anywhere, so they are concatenated rather than replaced,
            // and the Contains checks run against the whole buffer.
            ReceivedData += data;
        }


    }
}
