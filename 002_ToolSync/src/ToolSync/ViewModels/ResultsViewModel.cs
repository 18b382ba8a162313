/*
 * Backs the results screen, and has two modes: a filterable table and a graph of one result.
 * Results load once from the repository into `ResultData`. A default collection view wraps that
 * list, and every filter setter refreshes it, so the table, the CSV export and the statistics
 * handoff all see only the rows that pass `FilterResults`. Selecting a result and calling
 * `LoadGraph` swaps the table for a freshly built chart; `BackToResults` swaps back. Comment edits
 * on loaded rows are written straight back to the database. Serial data from the tool is appended
 * to `ReceivedData` for as long as this view model is subscribed.
 */
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Win32;
using ToolSync.Models;
using Result = ToolSync.Models.Result;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Services;
using ToolSync.Stores;
using ToolSync.Views;

namespace ToolSync.ViewModels
{
    public class ResultsViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by the Landing and ToolResults navigation, and built from the same store and
        /// serial service as this view model.
        /// </summary>
        private readonly NavigateCommand _navigateCommand;
        private NavigationStore _navigationStore;
        private DatabaseContext _databaseContext;
        private ResultRepository _resultRepository;
        private string receivedData;
        private int currentResultCount;
        private int resultNumber;
        /// <summary>
        /// Must remain the one instance that `ResultDataView` wraps, because the view was created
        /// over this exact collection when the object was constructed.
        /// </summary>
        private ObservableCollection<Result> resultData;
        private Result selectedResult;
        private ObservableCollection<ResultGraph> resultGraphData;
        /// <summary>
        /// Holds the chart control that `LoadGraph` rebuilds from scratch each time a result is
        /// shown; the graph view binds to it.
        /// </summary>
        private CartesianChart chart;
        /// <summary>
        /// These three flags are always set together. Table mode is graph and buttons hidden with
        /// the table visible; `LoadGraph` inverts this, and `BackToResults` restores it.
        /// </summary>
        private Visibility graphVisibility;
        private Visibility tableVisibility;
        private Visibility buttonVisibility;
        /// <summary>
        /// Filtered view over `resultData`. Its `Filter` is `FilterResults`, and `Refresh`
        /// re-evaluates that predicate for every item.
        /// </summary>
        private ICollectionView _resultDataView;
        private bool isConnected;
        /// <summary>
        /// A null or empty text filter places no constraint; any other text is matched as a
        /// case-insensitive substring.
        /// </summary>
        private string _serialNumberFilter;
        private string _presetNameFilter;
        private string _userFilter;
        private string _jobFilter;
        /// <summary>
        /// Compared to `PresetTargetTorque` with exact double equality, so a value of 10 does not
        /// match 10.0001.
        /// </summary>
        private double? _targetTorqueFilter;
        private DateTime? _startDateFilter;
        private DateTime? _endDateFilter;
        /// <summary>
        /// Only the time-of-day part of these two values is used, and only when the matching date
        /// filter is also set.
        /// </summary>
        private DateTime? _startTimeFilter;
        private DateTime? _endTimeFilter;
        private DateTime? _startDate;
        private DateTime? _endDate;
        /// <summary>
        /// Three states: null ignores pass state, while true or false keeps only results whose flag
        /// equals it.
        /// </summary>
        private bool? _torquePassFilter;
        private bool? _anglePassFilter;

        public ICommand NavigateToLandingCommand { get; }
        public ICommand SaveAllResultsCommand { get; }
        public ICommand SaveAllGraphsCommand { get; }
        public ICommand ReturnToResultsCommand { get; }
        public ICommand GetResultDataCommand { get; }
        public ICommand PreviousResultCommand { get; }
        public ICommand NextResultCommand { get; }
        public ICommand LoadGraphCommand { get; }
        public ICommand ResetFiltersCommand { get; }
        public ICommand ExportToCsvCommand { get; }
        public ICommand GenerateStatsCommand { get; }
        public ICommand DeleteResultCommand { get; }
        public ICommand DeleteAllResultsCommand { get; }
        public ICommand NavigateToToolResultsCommand { get; }
        /// <summary>
        /// Grows with every chunk the serial service delivers. The ordinal comparison means an
        /// empty chunk leaves the string unchanged and raises no notification.
        /// </summary>
        public string ReceivedData
        {
            get => receivedData;
            set
            {
                if (!string.Equals(receivedData, value, StringComparison.Ordinal))
                {
                    receivedData = value;
                    OnPropertyChanged(nameof(ReceivedData));
                }
            }
        }
        public int CurrentResultCount
        {
            get => currentResultCount;
            set
            {
                if (currentResultCount != value)
                {
                    currentResultCount = value;
                    OnPropertyChanged(nameof(CurrentResultCount));
                }
            }
        }
        public int ResultNumber
        {
            get => resultNumber;
            set
            {
                if (resultNumber != value)
                {
                    resultNumber = value;
                    OnPropertyChanged(nameof(ResultNumber));
                }
            }
        }
        /// <summary>
        /// Assigning a different collection here would not retarget `ResultDataView`, which stays
        /// on the original instance; `LoadResultsAsync` clears and refills it instead.
        /// </summary>
        public ObservableCollection<Result> ResultData
        {
            get => resultData;
            set
            {
                if (!Equals(resultData, value))
                {
                    resultData = value;
                    OnPropertyChanged(nameof(ResultData));
                }
            }
        }
        public Result SelectedResult
        {
            get => selectedResult;
            set
            {
                if (!Equals(selectedResult, value))
                {
                    selectedResult = value;
                    OnPropertyChanged(nameof(SelectedResult));
                }
            }
        }
        public ObservableCollection<ResultGraph> ResultGraphData
        {
            get => resultGraphData;
            set
            {
                if (!Equals(resultGraphData, value))
                {
                    resultGraphData = value;
                    OnPropertyChanged(nameof(ResultGraphData));
                }
            }
        }
        /// <summary>
        /// Set to a new `CartesianChart` object on every `LoadGraph` call; the previous chart and
        /// its series are simply dropped.
        /// </summary>
        public CartesianChart Chart
        {
            get => chart;
            set
            {
                if (!Equals(chart, value))
                {
                    chart = value;
                    OnPropertyChanged(nameof(Chart));
                }
            }
        }
        public Visibility GraphVisibility
        {
            get => graphVisibility;
            set
            {
                if (graphVisibility != value)
                {
                    graphVisibility = value;
                    OnPropertyChanged(nameof(GraphVisibility));
                }
            }
        }
        public Visibility TableVisibility
        {
            get => tableVisibility;
            set
            {
                if (tableVisibility != value)
                {
                    tableVisibility = value;
                    OnPropertyChanged(nameof(TableVisibility));
                }
            }
        }
        public Visibility ButtonVisibility
        {
            get => buttonVisibility;
            set
            {
                if (buttonVisibility != value)
                {
                    buttonVisibility = value;
                    OnPropertyChanged(nameof(ButtonVisibility));
                }
            }
        }
        public ICollectionView ResultDataView
        {
            get => _resultDataView;
            set
            {
                if (!Equals(_resultDataView, value))
                {
                    _resultDataView = value;
                    OnPropertyChanged(nameof(ResultDataView));
                }
            }
        }
        public bool IsConnected
        {
            get => isConnected;
            set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    OnPropertyChanged(nameof(IsConnected));
                }
            }
        }
        /// <summary>
        /// Every filter setter follows this pattern. It raises the change, then calls `Refresh` so
        /// `FilterResults` runs again over all rows. It dereferences `ResultDataView`, so a new
        /// value must not be assigned before the constructor has created the view.
        /// </summary>
        public string SerialNumberFilter
        {
            get => _serialNumberFilter;
            set
            {
                if (_serialNumberFilter != value)
                {
                    _serialNumberFilter = value;
                    OnPropertyChanged(nameof(SerialNumberFilter));
                    ResultDataView.Refresh();
                }
            }
        }
        public string PresetNameFilter
        {
            get => _presetNameFilter;
            set
            {
                if (_presetNameFilter != value)
                {
                    _presetNameFilter = value;
                    OnPropertyChanged(nameof(PresetNameFilter));
                    ResultDataView.Refresh();
                }
            }
        }
        public string UserFilter
        {
            get => _userFilter;
            set
            {
                if (_userFilter != value)
                {
                    _userFilter = value;
                    OnPropertyChanged(nameof(UserFilter));
                    ResultDataView.Refresh();
                }
            }
        }
        public string JobFilter
        {
            get => _jobFilter;
            set
            {
                if (_jobFilter != value)
                {
                    _jobFilter = value;
                    OnPropertyChanged(nameof(JobFilter));
                    ResultDataView.Refresh();
                }
            }
        }
        public double? TargetTorqueFilter
        {
            get => _targetTorqueFilter;
            set
            {
                if (_targetTorqueFilter != value)
                {
                    _targetTorqueFilter = value;
                    OnPropertyChanged(nameof(TargetTorqueFilter));
                    ResultDataView.Refresh();
                }
            }
        }
        public DateTime? StartDateFilter
        {
            get => _startDateFilter;
            set
            {
                if (_startDateFilter != value)
                {
                    _startDateFilter = value;
                    OnPropertyChanged(nameof(StartDateFilter));
                    ResultDataView.Refresh();
                }
            }
        }
        public DateTime? EndDateFilter
        {
            get => _endDateFilter;
            set
            {
                if (_endDateFilter != value)
                {
                    _endDateFilter = value;
                    OnPropertyChanged(nameof(EndDateFilter));
                    ResultDataView.Refresh();
                }
            }
        }
        /// <summary>
        /// Applied by `FilterResults` only when `StartDateFilter` is set; on its own it changes
        /// nothing except triggering a refresh.
        /// </summary>
        public DateTime? StartTimeFilter
        {
            get => _startTimeFilter;
            set
            {
                if (_startTimeFilter != value)
                {
                    _startTimeFilter = value;
                    OnPropertyChanged(nameof(StartTimeFilter));
                    ResultDataView.Refresh();
                }
            }
        }
        public DateTime? EndTimeFilter
        {
            get => _endTimeFilter;
            set
            {
                if (_endTimeFilter != value)
                {
                    _endTimeFilter = value;
                    OnPropertyChanged(nameof(EndTimeFilter));
                    ResultDataView.Refresh();
                }
            }

        }
        public DateTime? StartDate
        {
            get => _startDate;
            set
            {
                if (_startDate != value)
                {
                    _startDate = value;
                    OnPropertyChanged(nameof(StartDate));
                    ResultDataView.Refresh();
                }
            }
        }
        public DateTime? EndDate
        {
            get => _endDate;
            set
            {
                if (_endDate != value)
                {
                    _endDate = value;
                    OnPropertyChanged(nameof(EndDate));
                    ResultDataView.Refresh();
                }
            }
        }
        public bool? TorquePassFilter
        {
            get => _torquePassFilter;
            set
            {
                if (_torquePassFilter != value)
                {
                    _torquePassFilter = value;
                    OnPropertyChanged(nameof(TorquePassFilter));
                    ResultDataView.Refresh();
                }
            }
        }
        public bool? AnglePassFilter
        {
            get => _anglePassFilter;
            set
            {
                if (_anglePassFilter != value)
                {
                    _anglePassFilter = value;
                    OnPropertyChanged(nameof(AnglePassFilter));
                    ResultDataView.Refresh();
                }
            }
        }

        /// <summary>
        /// Wires the serial service, database context, repository and commands. It then builds the
        /// filtered view before any filter can refresh it, starts in table mode and begins loading
        /// results.
        /// </summary>
        public ResultsViewModel(NavigationStore navigationStore, ISerialPortService serialPortService) : base(serialPortService)
        {
            _serialPortService = serialPortService;
            // The handler appends incoming text to `ReceivedData`, and no unsubscribe appears in
            // this class.
            _serialPortService.DataReceived += SerialPortService_DataReceived;

            // Each view model gets its own context, and the repository created below uses it for
            // every read, update and delete here.
            _databaseContext = new DatabaseContext();

            _navigateCommand = new NavigateCommand(navigationStore, serialPortService);
            _navigationStore = navigationStore;

            _resultRepository = new ResultRepository(_databaseContext);

            // Navigation targets are passed as plain string keys that `NavigateCommand`
            // interprets.
            NavigateToLandingCommand = new RelayCommand(() => _navigateCommand.Execute("Landing"));

            PreviousResultCommand = new RelayCommand(() => PreviousResult());
            NextResultCommand = new RelayCommand(() => NextResult());
            LoadGraphCommand = new RelayCommand(() => LoadGraph());
            ReturnToResultsCommand = new RelayCommand(() => BackToResults());
            ResetFiltersCommand = new RelayCommand(() => ResetFilters());
            ExportToCsvCommand = new RelayCommand(ExportToCsv);
            GenerateStatsCommand = new RelayCommand(GenerateStatsForResults);
            DeleteResultCommand = new RelayCommand(DeleteResult);
            NavigateToToolResultsCommand = new RelayCommand(NavigateToToolResults);
            DeleteAllResultsCommand = new RelayCommand(DeleteAllResults);

            // The collection is created empty before the view is taken over it, so the view tracks
            // later `Clear` and `Add` calls.
            ResultData = new ObservableCollection<Result>();

            ResultDataView = CollectionViewSource.GetDefaultView(ResultData);
            // From here on, every item added to `ResultData` appears in the view only if
            // `FilterResults` returns true for it.
            ResultDataView.Filter = FilterResults;

            StartDate = null;
            EndDate = null;

            // Copied once from the service at construction; nothing in this class updates it
            // afterwards.
            IsConnected = _serialPortService.IsConnected;

            // Starts in table mode: graph and navigation buttons hidden, table shown.
            GraphVisibility = Visibility.Hidden;
            TableVisibility = Visibility.Visible;
            ButtonVisibility = Visibility.Hidden;

            // The task is not awaited, so the constructor returns with an empty list that fills
            // once the repository query completes.
            LoadResultsAsync();
        }
        /// <summary>
        /// Steps the graph to the result with the next lower ID, searching all of `ResultData`
        /// rather than the filtered view, so a filtered-out row can be reached. Does nothing when
        /// no result is selected.
        /// </summary>
        private void PreviousResult()
        {
            if (SelectedResult != null)
            {
                int resultId = SelectedResult.ID;
                if (ResultData.Any(r => r.ID < resultId))
                {
                    // Picks the nearest lower ID. With IDs 3, 4 and 7 and 7 selected, it picks ID
                    // 4.
                    SelectedResult = ResultData.Where(r => r.ID < resultId).MaxBy(r => r.ID);
                }
                else if (ResultData.Any(r => r.ID == resultId))
                {
                    // Reached only when nothing has a smaller ID. It wraps to the highest ID: with
                    // IDs 2, 5 and 9 and 2 selected, it picks ID 9.
                    SelectedResult = ResultData.MaxBy(r => r.ID);
                }
                // Redraws for the new selection.
                LoadGraph();
            }
        }
        /// <summary>
        /// Mirror of `PreviousResult`: it moves to the nearest higher ID over the unfiltered
        /// list and wraps around at the highest ID.
        /// </summary>
        private void NextResult()
        {
            if (SelectedResult != null)
            {
                int resultId = SelectedResult.ID;
                if (ResultData.Any(r => r.ID > resultId))
                {
                    // With IDs 1 to 5 and 3 selected, this selects ID 4; with IDs 3, 4 and 7 and 4
                    // selected, it selects ID 7.
                    SelectedResult = ResultData.Where(r => r.ID > resultId).MinBy(r => r.ID);
                }
                else if (ResultData.Any(r => r.ID == resultId))
                {
                    // Wraps to the lowest ID present, whatever it is.
                    SelectedResult = ResultData.MinBy(r => r.ID);
                }
                LoadGraph();
            }
        }
        /// <summary>
        /// Replaces the list contents with every stored result. It fills the existing collection
        /// rather than assigning a new one, so the filtered view keeps tracking it.
        /// </summary>
        public async Task LoadResultsAsync()
        {
            List<Result> results;
            try
            {
                results = await _resultRepository.GetAllResultsAsync();
            }
            catch (Exception ex)
            {
                // Nothing awaits the load, so a failed query is shown here rather than lost.
                MessageBox.Show("Could not load the results: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Clearing the same instance keeps `ResultDataView` bound. Rows removed here keep any
            // handler attached on an earlier load.
            ResultData.Clear();
            foreach (Result result in results)
            {
                // Hooked before the row enters the list, so any later edit to `Comments` is
                // persisted through `UpdateResult`.
                result.PropertyChanged += Result_PropertyChanged;
                ResultData.Add(result);
            }
            // Re-applies the current filters to the freshly added rows in one pass.
            ResultDataView.Refresh();
        }
        /// <summary>
        /// Builds a torque and angle chart for the selected result and switches to graph mode. The
        /// first graph row supplies the target values, not a data point, and every later row
        /// supplies one point on each measured series.
        /// </summary>
        private void LoadGraph()
        {
            if (SelectedResult != null)
            {
                string title = SelectedResult.Title;
                int resultId = SelectedResult.ID;

                // Blocks the calling thread until the repository returns the graph rows for this
                // result ID.
                List<ResultGraph> resultGraphs = _resultRepository.GetAllResultGraphsAsync(resultId).Result;
                TableVisibility = Visibility.Hidden;
                GraphVisibility = Visibility.Visible;
                var torqueValues = new ChartValues<double>();
                var angleValues = new ChartValues<double>();
                var motorTempValues = new ChartValues<double>();
                var mosfetTempValues = new ChartValues<double>();
                var mcuTempValues = new ChartValues<double>();
                var timeLabels = new List<string>();
                var torqueTargetValues = new ChartValues<double>();
                var angleTargetValues = new ChartValues<double>();
                double torqueTarget = 0;
                double angleTarget = 0;
                // Marks the first row, which is read only for its targets.
                bool isFirstGraph = true;

                foreach (var resultGraph in resultGraphs)
                {
                    // The first row adds no time label and no measured points, so labels, torque
                    // and angle get one entry per later row, each point under its own row's time.
                    // Target series get one entry per row.
                    if (isFirstGraph)
                    {
                        isFirstGraph = false;
                        torqueTarget = resultGraph.TorqueNm;
                        // A zero torque target adds nothing to the torque target series, so no
                        // yellow line is drawn. The same rule applies to the angle target below.
                        if (torqueTarget != 0)
                        {
                            // Convert the stored Nm value to the result's torque units
                            switch (SelectedResult.TorqueUnits)
                            {
                                case "N⋅m":
                                    // No conversion needed
                                    break;
                                case "ft⋅lb":
                                    // `Math.Round` rounds to a whole number. A 50 Nm target gives
                                    // 50 × 0.737562 = 36.8781, shown as 37 in ft⋅lb; in Kgf-m, 50
                                    // × 0.101971 = 5.09855 becomes 5. Unit strings other than the
                                    // four listed pass through unconverted.
                                    torqueTarget = Math.Round(torqueTarget * 0.737562);
                                    break;
                                case "lbf⋅ft":
                                    torqueTarget = Math.Round(torqueTarget * 0.737562);
                                    break;
                                case "Kgf-m":
                                    torqueTarget = Math.Round(torqueTarget * 0.101971);
                                    break;
                            }
                            torqueTargetValues.Add(torqueTarget);
                        }
                        // The angle target is taken as stored, with no unit conversion.
                        angleTarget = resultGraph.AngleDeg;
                        if (angleTarget != 0)
                        {
                            angleTargetValues.Add(angleTarget);
                        }
                    }
                    else
                    {
                        // Repeats the target once per data row so the dashed target lines span the
                        // whole curve instead of drawing as a single point.
                        if (torqueTarget != 0)
                        {
                            torqueTargetValues.Add(torqueTarget);
                        }
                        if (angleTarget != 0)
                        {
                            angleTargetValues.Add(angleTarget);
                        }
                        // Convert the stored Nm value to the result's torque units
                        switch (SelectedResult.TorqueUnits)
                        {
                            case "N⋅m":
                                // No conversion needed
                                break;
                            case "ft⋅lb":
                                // Overwrites `TorqueNm` on the loaded row object with the rounded
                                // converted value, so after conversion the field no longer holds
                                // newton-metres.
                                resultGraph.TorqueNm = Math.Round(resultGraph.TorqueNm * 0.737562);
                                break;
                            case "lbf⋅ft":
                                resultGraph.TorqueNm = Math.Round(resultGraph.TorqueNm * 0.737562);
                                break;
                            case "Kgf-m":
                                resultGraph.TorqueNm = Math.Round(resultGraph.TorqueNm * 0.101971);
                                break;
                        }
                        // Angle values are added unchanged, whatever the result's angle units are.
                        torqueValues.Add(resultGraph.TorqueNm);
                        angleValues.Add(resultGraph.AngleDeg);
                        motorTempValues.Add(resultGraph.MotorTemp);
                        mosfetTempValues.Add(resultGraph.MosfetTemp);
                        mcuTempValues.Add(resultGraph.MCUTemp);
                        // `ElapsedTime` is turned into a label with its default `ToString`, one
                        // per row.
                        timeLabels.Add(resultGraph.ElapsedTime.ToString());
                    }
                }

                // The X axis is categorical: points are placed by index against `timeLabels`, and
                // a gridline is drawn every 20 labels.
                var xAxis = new Axis
                {
                    Title = "Elapsed Time (ms)",
                    Labels = timeLabels,
                    Separator = new LiveCharts.Wpf.Separator
                    {
                        Step = 20,
                        Stroke = new SolidColorBrush(Colors.Gray),
                        IsEnabled = true,
                    },
                    FontSize = 16,
                    Foreground = new SolidColorBrush(Colors.White),
                    MinValue = 0
                };
                // The target series are dashed, with tiny point markers, so they read as reference
                // lines next to the measured curves.
                var torqueTargetLine = new LiveCharts.Wpf.LineSeries
                {
                    Title = "Torque Target",
                    Values = torqueTargetValues,
                    LineSmoothness = 1,
                    PointGeometrySize = 1,
                    StrokeThickness = 3,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection { 3 },
                    Fill = new SolidColorBrush(System.Windows.Media.Colors.Transparent),
                    Stroke = new SolidColorBrush(System.Windows.Media.Colors.Yellow),
                };
                var torqueLine = new LiveCharts.Wpf.LineSeries
                {
                    Title = "Torque",
                    Values = torqueValues,
                    LineSmoothness = 1,
                    PointGeometrySize = 5,
                    StrokeThickness = 4,
                    Fill = new SolidColorBrush(Colors.Transparent),
                    Stroke = new SolidColorBrush(Colors.SteelBlue)
                };
                var angleLine = new LiveCharts.Wpf.LineSeries
                {
                    Title = "Angle",
                    Values = angleValues,
                    LineSmoothness = 1,
                    PointGeometrySize = 5,
                    StrokeThickness = 4,
                    Fill = new SolidColorBrush(Colors.Transparent),
                    Stroke = new SolidColorBrush(Colors.Red)
                };
                var angleTargetLine = new LiveCharts.Wpf.LineSeries
                {
                    Title = "Angle Target",
                    Values = angleTargetValues,
                    LineSmoothness = 1,
                    PointGeometrySize = 1,
                    StrokeThickness = 3,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection { 3 },
                    Fill = new SolidColorBrush(System.Windows.Media.Colors.Transparent),
                    Stroke = new SolidColorBrush(System.Windows.Media.Colors.Orange),
                };

                // The two measured series and the two target series share a single Y axis, so
                // torque and angle are plotted on the same scale.
                var cartesianChart = new CartesianChart
                {
                    Series = new SeriesCollection
            {
                torqueLine,angleLine,torqueTargetLine,angleTargetLine
            },
                    AxisX = new AxesCollection
            {
                xAxis
            },
                    AxisY = new AxesCollection
            {
                new Axis
                {
                    // The Y axis starts at zero, so negative torque or angle values fall below the
                    // visible range.
                    MinValue = 0,
                }
            },
                    LegendLocation = LegendLocation.Top,
                    FontSize = 16,
                    Foreground = new SolidColorBrush(Colors.White),
                    Background = new SolidColorBrush(Colors.Black),
                    Zoom = ZoomingOptions.Y,
                    Pan = PanningOptions.Xy,
                    DataTooltip = new LiveCharts.Wpf.DefaultTooltip()
                    {
                        Foreground = new SolidColorBrush(Colors.Black)
                    },
                };

                // Publishing the new chart object is what makes the graph view redraw; the
                // navigation buttons are shown only after the chart exists.
                Chart = cartesianChart;
                ButtonVisibility = Visibility.Visible;
            }
            else
            {
                // Reached when nothing is selected.
                MessageBox.Show("Result is Empty", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Reacts only to `Comments`; changes to any other property of a loaded result are not
        /// persisted here.
        /// </summary>
        private void Result_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Result.Comments))
            {
                UpdateResult((Result)sender);
            }
        }
        /// <summary>
        /// Loads a fresh copy of the row by ID, copies only `Comments` onto it and saves that copy,
        /// so no other edited field travels with it.
        /// </summary>
        private void UpdateResult(Result result)
        {
            // Blocks until the lookup completes; if the row is gone, the comment is silently not
            // saved. The copy comes from its own context, since this one tracks the loaded rows.
            var repository = new ResultRepository(new DatabaseContext());
            Result storedResult = repository.GetResultAsync(result.ID).Result;
            if (storedResult != null)
            {
                storedResult.Comments = result.Comments;
                repository.Save();
            }
        }
        /// <summary>
        /// Deletes the selected result and its graph rows after confirmation, then removes it from
        /// the list, which also drops it from the filtered view.
        /// </summary>
        private async void DeleteResult()
        {
            if (SelectedResult == null)
            {
                return;
            }

            // The dialog offers only Yes and No, so any answer other than No proceeds with the
            // delete.
            MessageBoxResult confirmation = MessageBox.Show("Are you sure you want to delete this result and graph?", "Delete Result", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirmation == MessageBoxResult.No)
            {
                return;
            }

            // Graph rows for the ID are removed first, then the result row itself.
            await _resultRepository.DeleteResultGraphsByResultId(SelectedResult.ID);
            await _resultRepository.DeleteResult(SelectedResult.ID);

            // The same object is removed from the list, and the selection is cleared so the
            // previous/next commands and `DeleteResult` stop acting on it.
            ResultData.Remove(SelectedResult);
            SelectedResult = null;
        }

        /// <summary>
        /// Wipes every stored result and graph after a single confirmation, regardless of the
        /// active filters.
        /// </summary>
        private void DeleteAllResults()
        {
            MessageBoxResult confirmation = MessageBox.Show("Are you sure you want to delete all results and graphs?", "Delete All Results", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirmation == MessageBoxResult.No)
            {
                return;
            }

            // Acts on the whole store, not just the rows currently visible through the filters.
            _resultRepository.DeleteAllResultsAndGraphs();

            // Clearing the shared collection also empties the view, and the selection is cleared
            // with it.
            ResultData.Clear();
            SelectedResult = null;
        }
        /// <summary>
        /// View predicate: a row stays only if every active filter matches, and non-`Result` items
        /// are always rejected.
        /// </summary>
        private bool FilterResults(object item)
        {
            if (item is Result r)
            {
                // Builds inclusive start and end bounds from the date pickers plus optional
                // time-of-day pickers.
                DateTime? combinedStartDate = null;
                DateTime? combinedEndDate = null;

                if (StartDateFilter.HasValue)
                {
                    combinedStartDate = StartDateFilter.Value;
                    if (StartTimeFilter.HasValue)
                    {
                        // Adds only the time-of-day of the time filter to the picked date. A date
                        // at midnight plus a time of 08:30 gives 08:30 on that date.
                        combinedStartDate = combinedStartDate.Value.Add(StartTimeFilter.Value.TimeOfDay);
                    }
                }

                if (EndDateFilter.HasValue)
                {
                    combinedEndDate = EndDateFilter.Value;
                    if (EndTimeFilter.HasValue)
                    {
                        combinedEndDate = combinedEndDate.Value.Add(EndTimeFilter.Value.TimeOfDay);
                    }
                    else
                    {
                        // If EndTimeFilter is not chosen, set combinedEndDate to the end of that day
                        combinedEndDate = combinedEndDate.Value.AddDays(1).AddTicks(-1);
                    }
                }

                // For a row whose field is null, the `?.` yields a null int, and `null >= 0` is
                // false. Such a row is excluded as soon as that text filter is non-empty.
                bool serialNumberMatch = string.IsNullOrEmpty(SerialNumberFilter) || r.SerialNumber?.IndexOf(SerialNumberFilter, StringComparison.OrdinalIgnoreCase) >= 0;
                bool presetNameMatch = string.IsNullOrEmpty(PresetNameFilter) || r.PresetName?.IndexOf(PresetNameFilter, StringComparison.OrdinalIgnoreCase) >= 0;
                bool userMatch = string.IsNullOrEmpty(UserFilter) || r.PresetUser?.IndexOf(UserFilter, StringComparison.OrdinalIgnoreCase) >= 0;
                bool jobMatch = string.IsNullOrEmpty(JobFilter) || r.PresetJob?.IndexOf(JobFilter, StringComparison.OrdinalIgnoreCase) >= 0;
                // Both bounds are inclusive. With no end time chosen, a row stamped anywhere in
                // the last second of the end date, such as 23:59:59.500, is still kept.
                bool startDateMatch = !combinedStartDate.HasValue || r.TimeStamp >= combinedStartDate.Value;
                bool endDateMatch = !combinedEndDate.HasValue || r.TimeStamp <= combinedEndDate.Value;
                bool torquePassMatch = !TorquePassFilter.HasValue || r.TorquePass == TorquePassFilter.Value;
                bool anglePassMatch = !AnglePassFilter.HasValue || r.AnglePass == AnglePassFilter.Value;
                // Exact equality on doubles. This is the same value that `GenerateStatsForResults`
                // requires to be identical across all visible rows.
                bool targetTorqueMatch = !TargetTorqueFilter.HasValue || r.PresetTargetTorque == TargetTorqueFilter.Value;
                return serialNumberMatch && presetNameMatch && userMatch && jobMatch && startDateMatch && endDateMatch && torquePassMatch && anglePassMatch && targetTorqueMatch;
            }
            // Anything that is not a `Result` is hidden.
            return false;
        }
        /// <summary>
        /// Clears every filter. Each setter that actually changes a value refreshes the view, so a
        /// reset can refresh it several times.
        /// </summary>
        public void ResetFilters()
        {
            SerialNumberFilter = null;
            PresetNameFilter = null;
            UserFilter = null;
            JobFilter = null;
            StartDateFilter = null;
            StartTimeFilter = null;
            StartDate = null;
            EndDateFilter = null;
            EndTimeFilter = null;
            EndDate = null;
            TorquePassFilter = null;
            AnglePassFilter = null;
            TargetTorqueFilter = null;

            // Raises notifications for every filter, including those that were already null, whose
            // setters raised nothing, so every bound control re-reads its value.
            OnPropertyChanged(nameof(SerialNumberFilter));
            OnPropertyChanged(nameof(PresetNameFilter));
            OnPropertyChanged(nameof(UserFilter));
            OnPropertyChanged(nameof(JobFilter));
            OnPropertyChanged(nameof(StartDateFilter));
            OnPropertyChanged(nameof(StartTimeFilter));
            OnPropertyChanged(nameof(StartDate));
            OnPropertyChanged(nameof(EndDateFilter));
            OnPropertyChanged(nameof(EndTimeFilter));
            OnPropertyChanged(nameof(EndDate));
            OnPropertyChanged(nameof(TorquePassFilter));
            OnPropertyChanged(nameof(AnglePassFilter));
            OnPropertyChanged(nameof(TargetTorqueFilter));
        }
        /// <summary>
        /// Writes the rows currently passing the filters, in view order, to a user-chosen CSV file.
        /// </summary>
        private void ExportToCsv()
        {
            var filteredResults = new ObservableCollection<Result>();
            // Enumerating the view yields only the rows that pass `FilterResults`, not the whole
            // of `ResultData`.
            foreach (var item in ResultDataView)
            {
                if (item is Result result)
                {
                    filteredResults.Add(result);
                }
            }

            // The default file name carries today's date in year-month-day form; cancelling the
            // dialog writes nothing.
            var currentDate = DateTime.Now.ToString("yyyy-MM-dd");
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog()
            {
                Filter = "CSV files (*.csv)|*.csv",
                Title = "Export Results to CSV",
                FileName = "Results-" + currentDate + ".csv"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                var csv = new StringBuilder();
                // The header order must match the field order in the row line below; both list 15
                // columns.
                csv.AppendLine("Serial Number,Preset Name,User,Job,Torque Pass,Angle Pass,Timestamp,Direction,Target Torque,Final Torque,Torque Units,Final Angle,Angle Units,Error Code,Comments");
                // Every field is quoted, with inner quotes doubled, so a comma, quote or line break
                // in a name or comment stays inside its column.
                string Field(object value) => "\"" + value?.ToString().Replace("\"", "\"\"") + "\"";
                foreach (var result in filteredResults)
                {
                    // Booleans appear as True or False, and the timestamp uses the current
                    // culture's default format.
                    csv.AppendLine($"{Field(result.SerialNumber)},{Field(result.PresetName)},{Field(result.PresetUser)},{Field(result.PresetJob)},{Field(result.TorquePass)},{Field(result.AnglePass)},{Field(result.TimeStamp)},{Field(result.Direction)},{Field(result.PresetTargetTorque)},{Field(result.FinalTorque)},{Field(result.TorqueUnits)},{Field(result.FinalAngle)},{Field(result.AngleUnits)},{Field(result.ErrorCode)},{Field(result.Comments)}");
                }
                // Replaces any existing file at the chosen path with the full text in one write; a
                // file that cannot be written, such as one open in another program, is reported.
                try
                {
                    File.WriteAllText(saveFileDialog.FileName, csv.ToString());
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    MessageBox.Show("Could not write the CSV file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        /// <summary>
        /// Hands the currently visible rows to the statistics screen, but only if they all share
        /// one target torque.
        /// </summary>
        private void GenerateStatsForResults()
        {
            var filteredResults = new ObservableCollection<Result>();
            foreach (var item in ResultDataView)
            {
                if (item is Result result)
                {
                    filteredResults.Add(result);
                }
            }

            // The distinct count must be exactly 1. Targets of 10, 10 and 12 give 2 and are
            // refused, and an empty filtered list gives 0, which also shows the error.
            bool allTargetTorquesAreEqual = filteredResults.Select(r => r.PresetTargetTorque).Distinct().Count() == 1;
            if (!allTargetTorquesAreEqual)
            {
                MessageBox.Show("All results must have the same target torque to generate statistics.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The statistics view model receives this filtered snapshot rather than the live list,
            // so later filter changes here do not affect it.
            var viewModel = new ResultsStatisticsViewModel(_navigationStore, _serialPortService, filteredResults);

            // Replacing the store's current view model is what switches the screen.
            _navigationStore.CurrentViewModel = viewModel;
        }
        /// <summary>
        /// Returns to table mode without clearing the chart or the selection, so `LoadGraph` can
        /// later rebuild the chart.
        /// </summary>
        private void BackToResults()
        {
            GraphVisibility = Visibility.Hidden;
            TableVisibility = Visibility.Visible;
            ButtonVisibility = Visibility.Hidden;
        }
        private void NavigateToToolResults()
        {
            // Navigation is refused when no service exists or the tool is not connected.
            if (_serialPortService == null || !_serialPortService.IsConnected)
            {
                MessageBox.Show("Please connect to a tool.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            _navigateCommand.Execute("ToolResults");
        }
        /// <summary>
        /// Runs whenever the serial service reports data while this view model is subscribed.
        /// </summary>
        private void SerialPortService_DataReceived(object sender, string data)
        {
            // Appends rather than replaces, so `ReceivedData` accumulates everything received, and
            // each append that changes it raises a notification.
            ReceivedData += data;
        }
    }
}
