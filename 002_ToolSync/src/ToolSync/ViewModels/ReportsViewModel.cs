/*
 * Backs a screen listing stored torque reports. The constructor creates its own database context,
 * builds a report repository on it, loads every report into ReportData, and wires the navigation
 * and delete commands. Deletion changes storage first and then the observable list, so if the
 * repository call throws, the list is left unchanged. The remaining properties hold result, chart,
 * visibility and filter state, and every filter setter refreshes ResultDataView.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Services;
using ToolSync.Stores;

namespace ToolSync.ViewModels
{
    public class ReportsViewModel : ViewModelBase
    {

        /// <summary>
        /// Kept as a field so the landing command reuses one navigation command instance on every
        /// execution.
        /// </summary>
        private readonly NavigateCommand _navigateCommand;
        private NavigationStore _navigationStore;
        /// <summary>
        /// Created in the constructor and passed to _reportRepository, so every repository call
        /// made here goes through this one context.
        /// </summary>
        private DatabaseContext _databaseContext;
        private ReportRepository _reportRepository;

        public ICommand NavigateToLandingCommand { get; }
        public ICommand GenerateStatsCommand { get; }
        public ICommand DeleteReportCommand { get; }
        public ICommand ImportReportsCommand { get; }

        private string _receivedData;
        public string ReceivedData
        {
            get => _receivedData;
            set
            {
                // Ordinal comparison: only an exact character-for-character change notifies, and
                // null versus empty string counts as a change.
                if (string.Equals(_receivedData, value, StringComparison.Ordinal)) return;
                _receivedData = value;
                OnPropertyChanged(nameof(ReceivedData));
            }
        }

        private int _currentResultCount;
        public int CurrentResultCount
        {
            get => _currentResultCount;
            set
            {
                if (_currentResultCount == value) return;
                _currentResultCount = value;
                OnPropertyChanged(nameof(CurrentResultCount));
            }
        }

        private int _resultNumber;
        public int ResultNumber
        {
            get => _resultNumber;
            set
            {
                if (_resultNumber == value) return;
                _resultNumber = value;
                OnPropertyChanged(nameof(ResultNumber));
            }
        }

        /// <summary>
        /// ResultData, SelectedResult and ResultGraphData start as null; the constructor does not
        /// fill them.
        /// </summary>
        private ObservableCollection<Result> _resultData;
        public ObservableCollection<Result> ResultData
        {
            get => _resultData;
            set
            {
                if (Equals(_resultData, value)) return;
                _resultData = value;
                OnPropertyChanged(nameof(ResultData));
            }
        }

        private Result _selectedResult;
        public Result SelectedResult
        {
            get => _selectedResult;
            set
            {
                if (Equals(_selectedResult, value)) return;
                _selectedResult = value;
                OnPropertyChanged(nameof(SelectedResult));
            }
        }
        
        private ObservableCollection<ResultGraph> _resultGraphData;
        public ObservableCollection<ResultGraph> ResultGraphData
        {
            get => _resultGraphData;
            set
            {
                if (Equals(_resultGraphData, value)) return;
                _resultGraphData = value;
                OnPropertyChanged(nameof(ResultGraphData));
            }
        }

        /// <summary>
        /// Holds a chart control object rather than chart data; assigning a different instance
        /// notifies, and reassigning the same one does not.
        /// </summary>
        private LiveCharts.Wpf.CartesianChart _chart;
        public LiveCharts.Wpf.CartesianChart Chart
        {
            get => _chart;
            set
            {
                if (Equals(_chart, value)) return;
                _chart = value;
                OnPropertyChanged(nameof(Chart));
            }
        }

        /// <summary>
        /// The three Visibility fields start at the enum default, Visible, until something assigns
        /// them.
        /// </summary>
        private Visibility _graphVisibility;
        public Visibility GraphVisibility
        {
            get => _graphVisibility;
            set
            {
                if (_graphVisibility == value) return;
                _graphVisibility = value;
                OnPropertyChanged(nameof(GraphVisibility));
            }
        }

        private Visibility _tableVisibility;
        public Visibility TableVisibility
        {
            get => _tableVisibility;
            set
            {
                if (_tableVisibility == value) return;
                _tableVisibility = value;
                OnPropertyChanged(nameof(TableVisibility));
            }
        }

        private Visibility _buttonVisibility;
        public Visibility ButtonVisibility
        {
            get => _buttonVisibility;
            set
            {
                if (_buttonVisibility == value) return;
                _buttonVisibility = value;
                OnPropertyChanged(nameof(ButtonVisibility));
            }
        }

        /// <summary>
        /// Not assigned in the constructor. Every filter setter below calls Refresh on it, so it
        /// must be set before any filter value changes.
        /// </summary>
        private ICollectionView _resultDataView;

        public ICollectionView ResultDataView
        {
            get => _resultDataView;
            set
            {
                if (Equals(_resultDataView, value)) return;
                _resultDataView = value;
                OnPropertyChanged(nameof(ResultDataView));
            }
        }


        /// <summary>
        /// Every setter for these fields follows the same order: compare, store, notify, then
        /// refresh the view so its filter and sort run again against the new value.
        /// </summary>
        private string _serialNumberFilter;
        private DateTime? _startDateFilter;
        private DateTime? _endDateFilter;
        private DateTime? _startTimeFilter;
        private DateTime? _endTimeFilter;
        private DateTime? _startDate;
        private DateTime? _endDate;
        private bool? _torquePassFilter;
        private bool? _anglePassFilter;

        public string SerialNumberFilter
        {
            get => _serialNumberFilter;
            set
            {
                if (_serialNumberFilter == value) return;
                _serialNumberFilter = value;
                OnPropertyChanged(nameof(SerialNumberFilter));
                // Refresh runs after the notification, so by the time the view re-evaluates, bound
                // controls already show the new filter text.
                ResultDataView.Refresh();
            }
        }

        public DateTime? StartDateFilter
        {
            get => _startDateFilter;
            set
            {
                // Nullable.Equals treats two nulls as equal and a null against a value as
                // different, so clearing a date that was set both notifies and refreshes.
                if (Nullable.Equals(_startDateFilter, value)) return;
                _startDateFilter = value;
                OnPropertyChanged(nameof(StartDateFilter));
                ResultDataView.Refresh();
            }
        }

        public DateTime? EndDateFilter
        {
            get => _endDateFilter;
            set
            {
                if (Nullable.Equals(_endDateFilter, value)) return;
                _endDateFilter = value;
                OnPropertyChanged(nameof(EndDateFilter));
                ResultDataView.Refresh();
            }
        }

        public DateTime? StartTimeFilter
        {
            get => _startTimeFilter;
            set
            {
                if (Nullable.Equals(_startTimeFilter, value)) return;
                _startTimeFilter = value;
                OnPropertyChanged(nameof(StartTimeFilter));
                ResultDataView.Refresh();
            }
        }

        public DateTime? EndTimeFilter
        {
            get => _endTimeFilter;
            set
            {
                if (Nullable.Equals(_endTimeFilter, value)) return;
                _endTimeFilter = value;
                OnPropertyChanged(nameof(EndTimeFilter));
                ResultDataView.Refresh();
            }
        }

        public DateTime? StartDate
        {
            get => _startDate;
            set
            {
                if (Nullable.Equals(_startDate, value)) return;
                _startDate = value;
                OnPropertyChanged(nameof(StartDate));
                ResultDataView.Refresh();
            }
        }

        public DateTime? EndDate
        {
            get => _endDate;
            set
            {
                if (Nullable.Equals(_endDate, value)) return;
                _endDate = value;
                OnPropertyChanged(nameof(EndDate));
                ResultDataView.Refresh();
            }
        }

        public bool? TorquePassFilter
        {
            get => _torquePassFilter;
            set
            {
                if (Nullable.Equals(_torquePassFilter, value)) return;
                _torquePassFilter = value;
                OnPropertyChanged(nameof(TorquePassFilter));
                ResultDataView.Refresh();
            }
        }

        public bool? AnglePassFilter
        {
            get => _anglePassFilter;
            set
            {
                if (Nullable.Equals(_anglePassFilter, value)) return;
                _anglePassFilter = value;
                OnPropertyChanged(nameof(AnglePassFilter));
                ResultDataView.Refresh();
            }
        }

        private ObservableCollection<TorqueReport> _reportData;
        public ObservableCollection<TorqueReport> ReportData
        {
            get => _reportData;
            set
            {
                if (Equals(_reportData, value)) return;
                _reportData = value;
                OnPropertyChanged(nameof(ReportData));
            }
        }

        private TorqueReport _selectedReport;
        public TorqueReport SelectedReport
        {
            get => _selectedReport;
            set
            {
                // Reference comparison, unlike the Equals checks elsewhere: a different object
                // that compares equal still notifies, and this exact instance is the one
                // DeleteReport removes from ReportData.
                if (ReferenceEquals(_selectedReport, value)) return;
                _selectedReport = value;
                OnPropertyChanged(nameof(SelectedReport));
            }
        }

        /// <summary>
        /// Reads every stored report synchronously, so the database query completes on the calling
        /// thread before the constructor returns.
        /// </summary>
        public ReportsViewModel(NavigationStore navigationStore, ISerialPortService serialPortService) :
            base(serialPortService)
        {
            _serialPortService = serialPortService;
            _databaseContext = new DatabaseContext();
            _reportRepository = new ReportRepository(_databaseContext);
            _navigateCommand = new NavigateCommand(navigationStore, serialPortService);
            _navigationStore = navigationStore;
            // The target is passed as the string Landing; NavigateCommand decides what that name
            // maps to.
            NavigateToLandingCommand = new RelayCommand(() => _navigateCommand.Execute("Landing"));
            DeleteReportCommand = new RelayCommand(DeleteReport);
            GenerateStatsCommand = new RelayCommand(GenerateStatsForReports);


            // Copies the repository result into a new observable list. Later storage changes reach
            // the screen only through DeleteReport, which updates both storage and the list.
            ReportData = new ObservableCollection<TorqueReport>(_reportRepository.GetAllReports());
        }

        void GenerateStatsForReports()
        {
            MessageBox.Show("Not yet implemented");
        }

        /// <summary>
        /// Does nothing when no report is selected or when the user answers No in the confirmation
        /// box.
        /// </summary>
        void DeleteReport()
        {
            if (SelectedReport != null)
            {
                bool result = MessageBox.Show("Are you sure you want to delete this report?", "Delete Report", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
                if (!result)
                {
                    return;
                }

                // Storage is updated before the list. Remove is given the same SelectedReport
                // instance, so it finds that exact object in ReportData.
                _reportRepository.DeleteReport(SelectedReport);
                ReportData.Remove(SelectedReport);
            }
        }
    }
}
