/*
 * Reads a wireless wrench's serial number, asset ID, category, torque range, last calibration date
 * and calibration interval through three manager objects, and writes the asset ID and interval
 * back. RetrieveToolDetails starts six independent reads; each callback either shows the device
 * error in a message box or sets one bindable property. The property setters raise change
 * notifications only when the value really differs. The two update commands send whatever the
 * bound properties hold when they run, so edits must already be pushed into BLEToolName or
 * BLEToolCalibrationInterval. Navigation goes through a NavigateCommand built from the same store
 * and serial port service.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ToolSync.Commands;
using ToolSync.Stores;
using ToolSync.Services;
using Wrench.API.WinUI3.Bluetooth;
using ProtocolValues = Wrench.API.WinUI3.Protocal.ProtocolValues;
using System.Runtime.CompilerServices;

namespace ToolSync.ViewModels
{
    public class BLEToolViewModel : ViewModelBase
    {
        private readonly NavigationStore _navigationStore;

        private readonly ISerialPortService _serialPortService;

        private readonly NavigateCommand _navigateCommand;

        /// <summary>
        /// The three managers are created once in the constructor and reused by every read and
        /// write command, so all device calls from this view model share these instances.
        /// </summary>
        private WrenchIdentificationManager _wrenchIdentificationManager;

        private WrenchCalibrationManager _wrenchCalibrationManager;

        private WrenchSettingsReadManager _wrenchSettingsReadManager;

        string _bleToolSerial;

        string _bleToolName;

        string _bleToolCategory;

        string _bleToolCapacity;

        DateTime _bleToolCalibrationDate;

        /// <summary>
        /// Kept as a plain int for binding; it is cast from ProtocolValues.CalibrationInterval when
        /// read and cast back to it when written.
        /// </summary>
        int _bleToolCalibrationInterval;
        public string BLEToolSerial
        {
            get => _bleToolSerial;
            set
            {
                // Ordinal comparison skips the notification when the text is unchanged, including
                // null to null, so re-reading the same serial does not refresh bindings.
                if (string.Equals(_bleToolSerial, value, StringComparison.Ordinal))
                {
                    return;
                }
                _bleToolSerial = value;
                OnPropertyChanged("BLEToolSerial");
            }
        }

        public string BLEToolName
        {
            get => _bleToolName;
            set
            {
                if (string.Equals(_bleToolName, value, StringComparison.Ordinal))
                {
                    return;
                }
                _bleToolName = value;
                OnPropertyChanged("BLEToolName");
            }
        }
        public string BLEToolCategory
        {
            get => _bleToolCategory;
            set
            {
                if (string.Equals(_bleToolCategory, value, StringComparison.Ordinal))
                {
                    return;
                }
                _bleToolCategory = value;
                OnPropertyChanged("BLEToolCategory");
            }
        }
        public string BLEToolCapacity
        {
            get => _bleToolCapacity;
            set
            {
                if (string.Equals(_bleToolCapacity, value, StringComparison.Ordinal))
                {
                    return;
                }
                _bleToolCapacity = value;
                OnPropertyChanged("BLEToolCapacity");
            }
        }
        public DateTime BLEToolCalibrationDate
        {
            get => _bleToolCalibrationDate;
            set
            {
                // DateTime.Equals compares ticks only, so two dates that differ only in Kind count
                // as equal and raise no notification.
                if (DateTime.Equals(_bleToolCalibrationDate, value))
                {
                    return;
                }
                _bleToolCalibrationDate = value;
                OnPropertyChanged("BLEToolCalibrationDate");
            }
        }
        public int BLEToolCalibrationInterval
        {
            get => _bleToolCalibrationInterval;
            set
            {
                if (_bleToolCalibrationInterval == value)
                {
                    return;
                }
                _bleToolCalibrationInterval = value;
                OnPropertyChanged("BLEToolCalibrationInterval");
            }
        }

        public ICommand NavigateToLandingCommand { get; }

        public ICommand RetrieveToolDetailsCommand { get; }

        public ICommand UpdateBLEToolNameCommand { get; }

        public ICommand UpdateBLEToolCalibrationIntervalCommand { get; }

        public BLEToolViewModel(NavigationStore navigationStore, ISerialPortService serialPortService)
                    : base(serialPortService)
        {
            _navigationStore = navigationStore;
            _serialPortService = serialPortService;
            _navigateCommand = new NavigateCommand(navigationStore, serialPortService);
            _wrenchIdentificationManager = new WrenchIdentificationManager();
            _wrenchCalibrationManager = new WrenchCalibrationManager();
            _wrenchSettingsReadManager = new WrenchSettingsReadManager();
            // The landing target is passed as the command parameter, and NavigateCommand decides
            // what it means.
            NavigateToLandingCommand = new RelayCommand(delegate
            {
                _navigateCommand.Execute("Landing");
            });
            // No can-execute predicate is given, so these commands are always enabled from the
            // view's side.
            RetrieveToolDetailsCommand = new RelayCommand(RetrieveToolDetails);
            UpdateBLEToolNameCommand = new RelayCommand(UpdateBLEToolName);
            UpdateBLEToolCalibrationIntervalCommand = new RelayCommand(UpdateBLEToolCalibrationInterval);
        }

        private void RetrieveToolDetails()
        {
            // The six reads are issued one after another without waiting for each other, so a
            // failure in one does not stop the rest, and several failures can each open their own
            // message box.
            _wrenchIdentificationManager.ReadWrenchSerialNumber(delegate (string value, Wrench.API.WinUI3.Models.ErrorCheck errorCheck)
            {
                if (errorCheck.HasError)
                {
                    MessageBox.Show(errorCheck.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    BLEToolSerial = value;
                }
            });
            _wrenchIdentificationManager.ReadWrenchAssetID(delegate (string value, Wrench.API.WinUI3.Models.ErrorCheck errorCheck)
            {
                if (errorCheck.HasError)
                {
                    MessageBox.Show(errorCheck.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    BLEToolName = value;
                }
            });
            _wrenchIdentificationManager.ReadWrenchCategory(delegate (ProtocolValues.WrenchCategory? value, Wrench.API.WinUI3.Models.ErrorCheck errorCheck)
            {
                if (errorCheck.HasError)
                {
                    MessageBox.Show(errorCheck.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    // A null category reported without an error gives empty text here, because
                    // ToString on an empty nullable does not throw.
                    BLEToolCategory = value.ToString();
                }
            });
            _wrenchSettingsReadManager.ReadWrenchRange(delegate (Wrench.API.WinUI3.Models.WrenchRange value, Wrench.API.WinUI3.Models.ErrorCheck errorCheck)
            {
                if (errorCheck.HasError)
                {
                    MessageBox.Show(errorCheck.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    // Builds one display string from the range, for example a minimum of 20 and a
                    // maximum of 100 give "20 - 100 " followed by the unit's text.
                    BLEToolCapacity = $"{value.MinTorque} - {value.MaxTorque} {value.NativeUnit}";
                }
            });
            _wrenchCalibrationManager.ReadLastCalibrationDate(delegate (DateTime? value, Wrench.API.WinUI3.Models.ErrorCheck errorCheck)
            {
                if (errorCheck.HasError)
                {
                    MessageBox.Show(errorCheck.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    // Value assumes the device returns a date whenever no error is reported.
                    BLEToolCalibrationDate = value.Value;
                }
            });
            _wrenchCalibrationManager.ReadCalibrationInterval(delegate (ProtocolValues.CalibrationInterval? value, Wrench.API.WinUI3.Models.ErrorCheck errorCheck)
            {
                if (errorCheck.HasError)
                {
                    MessageBox.Show(errorCheck.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    // Stores the enum's underlying number, which UpdateBLEToolCalibrationInterval
                    // later casts back to the same enum.
                    BLEToolCalibrationInterval = (int)value.Value;
                }
            });
        }

        private void UpdateBLEToolName()
        {
            // The callback comes first and the new name is the last argument; the name sent is the
            // current BLEToolName, so an unchanged name is written again as is.
            _wrenchIdentificationManager.WriteWrenchAssetID(delegate (Wrench.API.WinUI3.Models.ErrorCheck errorCheck)
            {
                if (errorCheck.HasError)
                {
                    MessageBox.Show(errorCheck.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    MessageBox.Show("Tool name updated successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }, BLEToolName);
        }

        private void UpdateBLEToolCalibrationInterval()
        {
            // The cast accepts any int, whether or not it is a defined member, so the interval
            // written is exactly the number held in the bound property.
            ProtocolValues.CalibrationInterval value = (ProtocolValues.CalibrationInterval)BLEToolCalibrationInterval;
            // Success is reported only in the callback, and the property is not re-read afterward,
            // so the displayed interval stays as entered even if the device stores something else.
            _wrenchCalibrationManager.WriteCalibrationInterval(delegate (Wrench.API.WinUI3.Models.ErrorCheck errorCheck)
            {
                if (errorCheck.HasError)
                {
                    MessageBox.Show(errorCheck.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    MessageBox.Show("Calibration interval updated successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }, value);
        }
    }
}
