/*
 * Shows live tightening results from the wrench as one growing block of text. While the screen is
 * shown it is subscribed to the live torque report event of the shared WrenchBluetoothConnector
 * instance. Each result that arrives without an error is formatted into labelled lines and
 * appended to TorqueReport, which the view binds to, and stored through ReportRepository for the
 * reports screen. Results flagged with an error leave the text unchanged.
 * The only command returns to the landing screen.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Windows;
using System.Windows.Input;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Services;
using ToolSync.Stores;
using Wrench.API.WinUI3;
using Wrench.API.WinUI3.Bluetooth;
using Wrench.API.WinUI3.Models;

namespace ToolSync.ViewModels
{
    public class TorqueReportsViewModel : ViewModelBase
    {
        private readonly NavigationStore _navigationStore;
        private readonly ISerialPortService _serialPortService;
        private readonly NavigateCommand _navigateCommand;
        private readonly ReportRepository _reportRepository = new(new DatabaseContext());
        private string _torqueReport;

        public string TorqueReport
        {
            get => _torqueReport;
            set
            {
                if (string.Equals(_torqueReport, value, System.StringComparison.Ordinal))
                    return;
                _torqueReport = value;
                OnPropertyChanged(nameof(TorqueReport));
            }
        }
        
        public ICommand NavigateToLandingCommand { get; }

        public TorqueReportsViewModel(NavigationStore navigationStore, ISerialPortService serialPortService) : base(serialPortService)
        {
            _navigationStore = navigationStore;
            _serialPortService = serialPortService;
            _navigateCommand = new NavigateCommand(navigationStore, serialPortService);


            // The connector is a single shared instance, so the handler is removed again once
            // another screen is shown; each result is then stored once, however often the screen
            // was opened.
            WrenchBluetoothConnector.Instance.LiveTorqueReportEventHandler += Instance_LiveTorqueReportEventHandler;
            _navigationStore.CurrentViewModelChanged += NavigationStore_CurrentViewModelChanged;

            // Starts as an empty string so the first report is appended to "" rather than to null.
            TorqueReport = "";

            NavigateToLandingCommand = new RelayCommand(() => _navigateCommand.Execute("Landing"));
        }

        private void NavigationStore_CurrentViewModelChanged()
        {
            if (_navigationStore.CurrentViewModel != this)
            {
                WrenchBluetoothConnector.Instance.LiveTorqueReportEventHandler -= Instance_LiveTorqueReportEventHandler;
                _navigationStore.CurrentViewModelChanged -= NavigationStore_CurrentViewModelChanged;
            }
        }

        private void Instance_LiveTorqueReportEventHandler(TorqueFasteningDetail torqueFasteningDetail, ErrorCheck errorCheck)
        {
            // A report whose ErrorCheck has HasError set adds nothing to the display.
            if (errorCheck.HasError)
            {
            } else
            {

                // Each append builds a new string and raises a TorqueReport change, so the bound
                // view refreshes once per result.
                TorqueReport += TorqueReportToString(torqueFasteningDetail);
            }
        }

        private string TorqueReportToString(TorqueFasteningDetail torqueFasteningDetail)
        {
            // One line is written per field, in a fixed order, with values formatted by string
            // interpolation.
            string output = $"Created Date: {torqueFasteningDetail.CreatedDateTime}\n";
            output += $"Preset ID: {torqueFasteningDetail.PresetID}\n";
            output += $"Mode: {torqueFasteningDetail.PresetType}\n";
            output += $"Target Torque: {torqueFasteningDetail.TargetTorque}\n";
            output += $"Peak Torque: {torqueFasteningDetail.PeakTorque}\n";
            output += $"Torque Unit: {torqueFasteningDetail.TorqueUnit}\n";
            output += $"Torque Result Status: {torqueFasteningDetail.TorqueResultStatus}\n";
            output += $"Target Angle: {torqueFasteningDetail.TargetAngle}\n";
            output += $"Peak Angle: {torqueFasteningDetail.PeakAngle}\n";
            output += $"Angle Result Status: {torqueFasteningDetail.AngleResultStatus}\n";
            output += $"Final Result Status: {torqueFasteningDetail.FinalResultStatus}\n";
            output += $"Cycle Count: {torqueFasteningDetail.CycleCount}\n";
            output += $"Preset Direction: {torqueFasteningDetail.PresetDirection}\n";
            // The extra trailing line breaks leave blank lines between reports in the accumulated
            // text.
            output += $"Batch Count: {torqueFasteningDetail.BatchCount}\n \n \n";


            TorqueReport parsedReport = ParseTorqueReport(torqueFasteningDetail);
            _reportRepository.AddReport(parsedReport);
            return output;
        }

    }
}
