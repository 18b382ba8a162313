/*
 * Drives the tool results screen. It asks the connected tool for one stored result at a time over
 * the serial service, plots that result's curve on request, and writes one result or all of them
 * to the local database through ResultRepository. Every exchange follows the same pattern: clear
 * ReceivedData, send an RS request, poll until the text appended by the DataReceived handler
 * contains OK, then parse the accumulated reply. SelectedResultNumber is 1-based and is turned
 * into the 0-based index the tool expects. Saving one result relies on LoadResult and LoadGraph
 * having already filled ResultData and ResultGraphs, while saving all results fetches every record
 * afresh.
 */
using LiveCharts;
using LiveCharts.Wpf;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Services;
using ToolSync.Stores;
using System.Windows.Documents;
using System.Text;

namespace ToolSync.ViewModels
{
    /// <summary>
    /// ResultCount, SerialNumber, _serialPortService and the Parse methods used below come from
    /// ViewModelBase; ResultCount is the upper bound for SelectedResultNumber.
    /// </summary>
    public class ToolResultsViewModel : ViewModelBase
    {
        private readonly NavigateCommand _navigateCommand;
        private DatabaseContext _databaseContext;
        private ResultRepository _resultRepository;
        /// <summary>
        /// Reply text built up by the DataReceived handler. It is cleared before each request so
        /// that an OK left over from an earlier reply cannot end the next wait early.
        /// </summary>
        private string _receivedData;
        private string _resultsTitle;
        /// <summary>
        /// Result count taken from ResultCount in the constructor; SaveAllResults loops up to it
        /// and SavedResultsPercentage divides by it.
        /// </summary>
        private int _currentResultCount;
        private int _selectedResultNumber;
        /// <summary>
        /// Number of results SaveAllResults has written so far, which drives the progress
        /// percentage.
        /// </summary>
        private int _savedResultsCount;
        private string _resultTorqueUnits;
        private ObservableCollection<Result> _resultData;
        /// <summary>
        /// The tool's 0-based index of the result in ResultData, set by LoadResult.
        /// </summary>
        private int _loadedResultIndex = -1;
        private ObservableCollection<ResultGraph> _resultGraphData;
        /// <summary>
        /// Samples of the most recently loaded graph, with torque in newton-metres as received.
        /// LoadGraph plots a converted copy of each torque, and SaveResult writes them to the
        /// database.
        /// </summary>
        private List<ResultGraph> _resultGraphs;
        /// <summary>
        /// Replaced with a new chart on every LoadGraph call.
        /// </summary>
        private CartesianChart? _chart;
        private Visibility _graphVisibility;
        private Visibility _buttonVisibility;
        private Visibility _progessVisibility;
        private Visibility _savingVisibility;
        private bool _enableButtons;

        public ICommand NavigateToLandingCommand { get; }
        public ICommand PreviousResultCommand { get; }
        public ICommand NextResultCommand { get; }
        public ICommand LoadGraphCommand { get; }
        public ICommand LoadResultAndGraphCommand { get; }
        public ICommand NavigateToSavedResultsCommand { get; }
        public ICommand SaveResultCommand { get; }
        public ICommand SaveAllResultsCommand { get; }
        public string ReceivedData
        {
            get => _receivedData;
            set
            {
                if (_receivedData == value)
                    return;

                _receivedData = value;
                OnPropertyChanged(nameof(ReceivedData));
            }
        }
        public string ResultsTitle
        {
            get => _resultsTitle;
            set
            {
                if (_resultsTitle == value)
                    return;

                _resultsTitle = value;
                OnPropertyChanged(nameof(ResultsTitle));
            }
        }
        public int CurrentResultCount
        {
            get => _currentResultCount;
            set
            {
                if (_currentResultCount == value)
                    return;

                _currentResultCount = value;
                // Raises SavedResultsPercentage as well, because the percentage is computed from
                // this count.
                OnPropertyChanged(nameof(SavedResultsPercentage));
                OnPropertyChanged(nameof(CurrentResultCount));
            }
        }
        public int SelectedResultNumber
        {
            get => _selectedResultNumber;
            set
            {
                if (_selectedResultNumber == value)
                    return;

                _selectedResultNumber = value;
                OnPropertyChanged(nameof(SelectedResultNumber));
            }
        }
        public int SavedResultsCount
        {
            get => _savedResultsCount;
            set
            {
                if (_savedResultsCount == value)
                    return;

                _savedResultsCount = value;
                // The percentage is raised here too, so the progress text updates after each saved
                // result.
                OnPropertyChanged(nameof(SavedResultsPercentage));
                OnPropertyChanged(nameof(SavedResultsCount));
            }
        }
        /// <summary>
        /// Integer percent that truncates: with 3 of 8 saved, 300 / 8 = 37, shown as 37%.
        /// </summary>
        public string SavedResultsPercentage => $"{(_savedResultsCount * 100 / _currentResultCount)}%";
        
        public string ResultTorqueUnits
        {
            get => _resultTorqueUnits;
            set
            {
                if (_resultTorqueUnits == value)
                    return;

                _resultTorqueUnits = value;
                OnPropertyChanged(nameof(ResultTorqueUnits));
            }
        }
        public ObservableCollection<Result> ResultData
        {
            get => _resultData;
            set
            {
                if (_resultData == value)
                    return;

                _resultData = value;
                OnPropertyChanged(nameof(ResultData));
            }
        }
        public ObservableCollection<ResultGraph> ResultGraphData
        {
            get => _resultGraphData;
            set
            {
                if (_resultGraphData == value)
                    return;

                _resultGraphData = value;
                OnPropertyChanged(nameof(ResultGraphData));
            }
        }
        public List<ResultGraph> ResultGraphs
        {
            get => _resultGraphs;
            set
            {
                if (_resultGraphs == value)
                    return;

                _resultGraphs = value;
                OnPropertyChanged(nameof(ResultGraphs));
            }
        }
        public CartesianChart Chart
        {
            get => _chart;
            set
            {
                if (_chart == value)
                    return;

                _chart = value;
                OnPropertyChanged(nameof(Chart));
            }
        }
        public Visibility GraphVisibility
        {
            get => _graphVisibility;
            set
            {
                if (_graphVisibility == value)
                    return;

                _graphVisibility = value;
                OnPropertyChanged(nameof(GraphVisibility));
            }
        }
        public Visibility ButtonVisibility
        {
            get => _buttonVisibility;
            set
            {
                if (_buttonVisibility == value)
                    return;

                _buttonVisibility = value;
                OnPropertyChanged(nameof(ButtonVisibility));
            }
        }
        public Visibility ProgessVisibility
        {
            get => _progessVisibility;
            set
            {
                if (_progessVisibility == value)
                    return;

                _progessVisibility = value;
                OnPropertyChanged(nameof(ProgessVisibility));
            }
        }
        public Visibility SavingVisibility
        {
            get => _savingVisibility;
            set
            {
                if (_savingVisibility == value)
                    return;

                _savingVisibility = value;
                OnPropertyChanged(nameof(SavingVisibility));
            }
        }
        public bool EnableButtons
        {
            get => _enableButtons;
            set
            {
                if (_enableButtons == value)
                    return;

                _enableButtons = value;
                OnPropertyChanged(nameof(EnableButtons));
            }
        }
        public ToolResultsViewModel(NavigationStore navigationStore, ISerialPortService serialPortService)
            : base(serialPortService)
        {
            _serialPortService = serialPortService;
            // Subscribed before any request is sent, so no reply text from the tool is missed.
            _serialPortService.DataReceived += SerialPortService_DataReceived!;

            // Each instance creates its own DatabaseContext, and the repository works over that
            // context.
            _databaseContext = new DatabaseContext();
            _navigateCommand = new NavigateCommand(navigationStore, serialPortService);
            _resultRepository = new ResultRepository(_databaseContext);

            // Navigation targets are chosen by string key through the shared NavigateCommand.
            NavigateToLandingCommand = new RelayCommand(() => _navigateCommand.Execute("Landing"));
            PreviousResultCommand = new RelayCommand(async () => await PreviousResultAsync());
            NextResultCommand = new RelayCommand(async () => await NextResultAsync());
            LoadGraphCommand = new RelayCommand(async () => await LoadGraph());
            LoadResultAndGraphCommand = new RelayCommand(async () => await LoadResultAndGraph());
            NavigateToSavedResultsCommand = new RelayCommand(() => _navigateCommand.Execute("Results"));

            // Selection starts at the first result. CurrentResultCount keeps the tool's count for
            // the save-all loop and the percentage.
            SelectedResultNumber = 1;
            CurrentResultCount = ResultCount;
            ResultsTitle = $"Tool Results: {ResultCount}";
            ResultData = new ObservableCollection<Result>();

            SaveResultCommand = new RelayCommand(() => SaveResult());
            SaveAllResultsCommand = new RelayCommand(async () => await SaveAllResults());

            // The chart stays collapsed until LoadGraph runs. ButtonVisibility becomes Visible
            // only at the end of LoadGraph, and progress shows only during SaveAllResults.
            GraphVisibility = Visibility.Collapsed;
            ButtonVisibility = Visibility.Hidden;
            ProgessVisibility = Visibility.Collapsed;
            SavingVisibility = Visibility.Visible;
            EnableButtons = true;

            // Not awaited, so the constructor returns while the first result request is still
            // waiting for its OK.
            LoadResultAndGraph();
        }
        private async Task PreviousResultAsync()
        {
            // Buttons are disabled before the selection changes and re-enabled by
            // LoadResultAndGraph once the new result has loaded.
            EnableButtons = false;

            // Wraps around: with ResultCount 5, Previous from result 1 selects result 5.
            if (SelectedResultNumber > 1)
                SelectedResultNumber--;
            else
                SelectedResultNumber = ResultCount;

            await LoadResultAndGraph();
        }
        private async Task NextResultAsync()
        {
            EnableButtons = false;

            // Wraps around: with ResultCount 5, Next from result 5 selects result 1.
            if (SelectedResultNumber < ResultCount)
                SelectedResultNumber++;
            else
                SelectedResultNumber = 1;

            await LoadResultAndGraph();
        }
        private async Task LoadResultAndGraph()
        {
            // Check if the selected result number is valid
            if (SelectedResultNumber < 1 || SelectedResultNumber > ResultCount)
            {
                MessageBox.Show("Invalid result number", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only the result is fetched here. The previous chart and the Save Result button are
            // hidden until LoadGraph runs for the new selection, so the result is never saved
            // with another result's curve.
            GraphVisibility = Visibility.Hidden;
            ButtonVisibility = Visibility.Hidden;
            EnableButtons = false;
            await LoadResult();
            EnableButtons = true;
        }

        private void SaveResult()
        {
            // Saving needs a live connection and a selection within 1..ResultCount; otherwise only
            // an error box is shown.
            if (_serialPortService == null || !_serialPortService.IsConnected)
            {
                MessageBox.Show("Please connect to a tool.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (SelectedResultNumber < 1 || SelectedResultNumber > ResultCount)
            {
                MessageBox.Show("Invalid result number", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // Disable buttons while saving
                EnableButtons = false;
                SavingVisibility = Visibility.Collapsed;
                // ResultData always holds exactly one item, the result fetched by the last
                // LoadResult, which is the current selection.
                var resultModel = ResultData[0];
                // The preset reference is cleared before the result reaches the repository, the
                // same as in SaveAllResults.
                resultModel.Preset = null;
                _resultRepository.AddOrUpdateResult(resultModel);

                // ResultGraphs is assigned only in LoadGraph, so this saves the curve plotted
                // since the result was loaded. Each sample is linked to the result through serial
                // number, title, ResultId and the Result reference.
                foreach (var resultGraph in ResultGraphs!)
                {
                    resultGraph!.SerialNumber = SerialNumber;
                    resultGraph.Title = resultModel.Title;
                    // ID is read after AddOrUpdateResult, so each sample carries whatever ID the
                    // result holds after that call.
                    resultGraph.ResultId = resultModel.ID;
                    resultGraph.Result = resultModel;
                }

                _resultRepository.AddOrUpdateResultGraph(ResultGraphs!);
                MessageBox.Show("Result has been saved successfully.", "Save Result", MessageBoxButton.OK, MessageBoxImage.Information);
                SavingVisibility = Visibility.Visible;
                EnableButtons = true;
            }
        }

        private async Task LoadResult()
        {
            List<Result> Results = new List<Result>();

            // Cleared before sending so the wait below sees only this reply.
            ReceivedData = string.Empty;
            // The tool counts results from 0, so selecting result 3 sends RS:RESULT:2.
            var resultNumber = SelectedResultNumber - 1;

            _serialPortService.SendData($"RS:RESULT:{resultNumber}");

            // Polls every 5 ms. The loop ends once the accumulated reply contains OK, which is
            // taken as the end of the response, or after five seconds with an error.
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("OK"))
            {
                if (DateTime.Now > deadline)
                {
                    MessageBox.Show("The tool did not answer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                await Task.Delay(5);
            }

            var resultModel = ParseResults(ReceivedData);
            var preset = ParsePreset(ReceivedData);

            // Kept so LoadGraph can convert the curve's torque into the same unit as the result.
            ResultTorqueUnits = resultModel.TorqueUnits;

            Results.Add(resultModel);

            // A new single-item collection replaces the old one; SaveResult reads it back as
            // ResultData[0].
            ResultData = new ObservableCollection<Result>(Results);
            _loadedResultIndex = resultNumber;
        }

        private async Task LoadGraph()
        {
            ReceivedData = string.Empty;
            // Same 0-based index as LoadResult, so the curve belongs to the currently selected
            // result.
            var resultNumber = SelectedResultNumber - 1;

            _serialPortService.SendData($"RS:GRAPH:{resultNumber}");

            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("OK"))
            {
                if (DateTime.Now > deadline)
                {
                    MessageBox.Show("The tool did not answer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                await Task.Delay(5);
            }

            // ResultGraphs is replaced, not appended to, so each call plots only the selected
            // result's samples.
            ResultGraphs = new List<ResultGraph>(ParseGraphs(ReceivedData));
                
            GraphVisibility = Visibility.Visible;

            // Create the data for the graph
            ChartValues<double> torqueValues = new ChartValues<double>();
            ChartValues<double> angleValues = new ChartValues<double>();
            ChartValues<double> motorTempValues = new ChartValues<double>();
            ChartValues<double> mosfetTempValues = new ChartValues<double>();
            ChartValues<double> mcuTempValues = new ChartValues<double>();
            ChartValues<double> torqueTargetValue = new ChartValues<double>();
            ChartValues<double> angleTargetValue = new ChartValues<double>();
            List<string> labels = new List<string>();
            double torqueTargetVal = 0;
            double angleTargetVal = 0;

            bool isFirst = true;

            // The first sample acts as a header: its torque and angle become the target values.
            // Every later sample becomes a plotted point under its own elapsed time. With three
            // samples, labels and torqueValues get 2 entries, and a nonzero torque target gets 3
            // identical points.
            foreach (var graph in ResultGraphs)
            {
                if (isFirst == true)
                {
                    isFirst = false;

                    torqueTargetVal = graph.TorqueNm;
                    // A zero torque in the first sample means there is no target, so the target
                    // series stays empty for the whole curve.
                    if (torqueTargetVal != 0) {
                        // Converts the newton-metre target to the result's unit and rounds to a
                        // whole number. For example, 50 N⋅m in ft⋅lb gives 36.88, rounded to 37.
                        // N⋅m, or any unit not listed, leaves the value unchanged.
                        switch (ResultTorqueUnits)
                        {
                            case "ft⋅lb":
                                torqueTargetVal = Math.Round(torqueTargetVal * 0.737562);
                                break;
                            case "lbf⋅ft":
                                torqueTargetVal = Math.Round(torqueTargetVal * 0.737562);
                                break;
                            case "Kgf-m":
                                torqueTargetVal = Math.Round(torqueTargetVal * 0.101971);
                                break;
                            case "N⋅m":
                                break;
                        }

                        torqueTargetValue.Add(torqueTargetVal);
                    }
                    
                    angleTargetVal = graph.AngleDeg;
                    // A zero angle in the first sample likewise leaves the angle target series
                    // empty.
                    if (angleTargetVal != 0){
                        angleTargetValue.Add(angleTargetVal);
                    }

                }
                else
                {
                    // The target is repeated once per sample, so the target series is drawn as a
                    // flat line across the chart.
                    if (torqueTargetVal != 0){
                        torqueTargetValue.Add(torqueTargetVal);
                    }
                    
                    if (angleTargetVal != 0){
                        angleTargetValue.Add(angleTargetVal);
                    }

                    // Only the plotted point is converted, so the ResultGraphs that SaveResult
                    // writes keep TorqueNm as received, as SaveAllResults stores it.
                    // ResultTorqueUnits comes from LoadResult, so the result must be loaded first
                    // for the unit to match.
                    double torque = graph.TorqueNm;
                    switch (ResultTorqueUnits)
                    {
                        case "ft⋅lb":
                            torque = Math.Round(graph.TorqueNm * 0.737562);
                            break;
                        case "lbf⋅ft":
                            torque = Math.Round(graph.TorqueNm * 0.737562);
                            break;
                        case "Kgf-m":
                            torque = Math.Round(graph.TorqueNm * 0.101971);
                            break;
                        case "N⋅m":
                            break;
                    }

                    torqueValues.Add(torque);
                    angleValues.Add(graph.AngleDeg);
                    motorTempValues.Add(graph.MotorTemp);
                    mosfetTempValues.Add(graph.MosfetTemp);
                    mcuTempValues.Add(graph.MCUTemp);
                    labels.Add(graph.ElapsedTime.ToString());
                }
            }

            // Labels come from the elapsed times collected above, one per plotted sample. A
            // separator step of 20 draws a grid line every 20 label positions.
            Axis xAxis = new Axis 
            { 
                Title = "Elapsed Time (ms)", 
                Labels = labels, 
                MinValue = 0,
                Separator = new Separator { Step = 20, IsEnabled = true, Stroke = new SolidColorBrush(Colors.Gray) },
                FontSize = 16,
                Foreground = new SolidColorBrush(Colors.White)
            };

            // Dashed at a constant height, because every point in torqueTargetValue holds the same
            // value from the first sample.
            LineSeries torqueTargetSeries = new LineSeries 
            { 
                Title = "Torque Target",
                Values = torqueTargetValue,
                LineSmoothness = 1,
                PointGeometrySize = 1,
                StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 3 },
                Fill = new SolidColorBrush(Colors.Transparent),
                Stroke = new SolidColorBrush(Colors.Yellow)
            };

            LineSeries torqueSeries = new LineSeries 
            { 
                Title = "Torque", 
                Values = torqueValues,
                LineSmoothness = 1,
                PointGeometrySize = 5,
                StrokeThickness = 4,
                Fill = new SolidColorBrush(Colors.Transparent),
                Stroke = new SolidColorBrush(Colors.SteelBlue)
            };
            LineSeries angleSeries = new LineSeries
            {
                Title = "Angle",
                Values = angleValues,
                LineSmoothness = 1,
                PointGeometrySize = 5,
                StrokeThickness = 4,
                Fill = new SolidColorBrush(Colors.Transparent),
                Stroke = new SolidColorBrush(Colors.Red)
            };

            // Same dashed style as the torque target, built from the repeated angle from the first
            // sample.
            LineSeries angleTargetSeries = new LineSeries 
            {
                Title = "Angle Target",
                Values = angleTargetValue,
                LineSmoothness = 1,
                PointGeometrySize = 1,
                StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 3 },
                Fill = new SolidColorBrush(Colors.Transparent),
                Stroke = new SolidColorBrush(Colors.Orange)
            };

            LineSeries motorTempSeries = new LineSeries
            {
                Title = "Motor Temperature",
                Values = motorTempValues,
                LineSmoothness = 1,
                PointGeometrySize = 5,
                StrokeThickness = 4,
                Stroke = new SolidColorBrush(Colors.DarkBlue),
                Fill = new SolidColorBrush(Colors.Transparent)
            };

            LineSeries mosfetTempSeries = new LineSeries
            {
                Title = "Mosfet Temperature",
                Values = mosfetTempValues,
                LineSmoothness = 1,
                PointGeometrySize = 5,
                StrokeThickness = 4,
                Stroke = new SolidColorBrush(Colors.Green),
                Fill = new SolidColorBrush(Colors.Transparent)
            };

            LineSeries mcuTempSeries = new LineSeries
            {
                Title = "MCU Temperature",
                Values = mcuTempValues,
                LineSmoothness = 1,
                PointGeometrySize = 5,
                StrokeThickness = 4,
                Stroke = new SolidColorBrush(Colors.Orange),
                Fill = new SolidColorBrush(Colors.Transparent)
            };
            
                // A new chart object is assigned through Chart on every load, so the view gets a
                // fresh instance. Only the torque, angle and two target series are placed in it.
                // The Y axis zooms, and panning works on both axes.
                Chart = new CartesianChart
                {
                    Series = new SeriesCollection
                    {
                        torqueSeries,
                        angleSeries,
                        torqueTargetSeries,
                        angleTargetSeries
                    },

                    AxisX = new AxesCollection
                    {
                        xAxis
                    },

                    AxisY = new AxesCollection
                    {
                        new Axis 
                        { 
                            // Both the X and Y axes start at zero.
                            MinValue = 0,
                        }
                    },

                    LegendLocation = LegendLocation.Top,
                    FontSize = 16,
                    Foreground = new SolidColorBrush(Colors.White),
                    Background = new SolidColorBrush(Colors.Black),
                    Zoom = LiveCharts.ZoomingOptions.Y,
                    Pan = LiveCharts.PanningOptions.Xy,
                    DataTooltip = new DefaultTooltip
                    {
                        Foreground = new SolidColorBrush(Colors.Black)
                    }
                };

                // The buttons become visible only once the loaded result's own curve has been
                // plotted, until another result is loaded.
                ButtonVisibility = resultNumber == _loadedResultIndex ? Visibility.Visible : Visibility.Hidden;
        }
        private async Task SaveAllResults()
        {
            // Check if the tool is connected
            if (_serialPortService == null || !_serialPortService.IsConnected)
            {
                MessageBox.Show("Please connect to a tool.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Ask user if they want to save the graphs
            var result = MessageBox.Show("Would you like to save the graphs as well?", "Save Results", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // The answer applies to every result in the run: answering No skips the graph request
            // for all of them.
            bool savingGraphs = result == MessageBoxResult.Yes;

            // Disable buttons while saving
            EnableButtons = false;
            SavingVisibility = Visibility.Collapsed;
            ProgessVisibility = Visibility.Visible; 

            // The RS: prefix is written once and its length stored. Each request cuts the builder
            // back to that length and appends the command, so i = 4 gives RS:result:4 and then
            // RS:graph:4.
            StringBuilder requestBuilder = new StringBuilder(25);  
          
            requestBuilder.Clear();
            requestBuilder.Append("RS:");
            var requestLength = requestBuilder.Length;

            // Runs over CurrentResultCount, the count fixed in the constructor. It sends one
            // result request, and optionally one graph request, per index strictly in turn, since
            // each waits for its OK before the next is sent.
            for (int i = 0; i < CurrentResultCount; i++)
            {
                // Save the result
                ReceivedData = string.Empty;
                requestBuilder.Length = requestLength;
                requestBuilder.Append($"result:{i}");

                _serialPortService.SendData(requestBuilder.ToString());

                // Polls every 2 ms until OK appears in the accumulated reply. After five seconds
                // without it the run stops with an error and the save controls return.
                DateTime deadline = DateTime.Now.AddSeconds(5);
                while (!ReceivedData.Contains("OK"))
                {
                    if (DateTime.Now > deadline)
                    {
                        MessageBox.Show("The tool did not answer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        ProgessVisibility = Visibility.Collapsed;
                        SavingVisibility = Visibility.Visible;
                        EnableButtons = true;
                        return;
                    }
                    await Task.Delay(2);
                }

                var resultModel = ParseResults(ReceivedData);
                // The preset reference is cleared before saving, the same as in SaveResult.
                resultModel.Preset = null;

                _resultRepository.AddOrUpdateResult(resultModel);

                // Save the graph
                ReceivedData = string.Empty;
                // ReceivedData was cleared just before, so the result's OK cannot end the graph
                // wait at once. The builder is cut back even when graphs are skipped.
                requestBuilder.Length = requestLength;
                if (savingGraphs)
                {
                    requestBuilder.Append($"graph:{i}");

                    _serialPortService.SendData(requestBuilder.ToString());

                    deadline = DateTime.Now.AddSeconds(5);
                    while (!ReceivedData.Contains("OK"))
                    {
                        if (DateTime.Now > deadline)
                        {
                            MessageBox.Show("The tool did not answer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            ProgessVisibility = Visibility.Collapsed;
                            SavingVisibility = Visibility.Visible;
                            EnableButtons = true;
                            return;
                        }
                        await Task.Delay(2);
                    }

                    // Parsed straight from the tool reply, so these samples keep the torque values
                    // as received, as SaveResult stores them.
                    var resultGraphList = ParseGraphs(ReceivedData);

                    foreach (var resultGraph in resultGraphList)
                    {
                        resultGraph!.SerialNumber = SerialNumber;
                        resultGraph.Title = resultModel.Title;
                        // ID is taken after AddOrUpdateResult, which links the samples to the
                        // result just saved.
                        resultGraph.ResultId = resultModel.ID;
                        resultGraph.Result = resultModel;
                    }

                    _resultRepository.AddOrUpdateResultGraph(resultGraphList);
                }

                // Updated after every index so the progress advances: after i = 1 with 4 results,
                // 2 are saved and the text shows 50%.
                SavedResultsCount = i + 1;
            }

            MessageBox.Show("Results have been saved successfully.", "Save Results", MessageBoxButton.OK, MessageBoxImage.Information);
            // Progress is hidden and the save controls return here after every index has been
            // processed, or earlier when the tool stops answering.
            ProgessVisibility = Visibility.Collapsed;
            SavingVisibility = Visibility.Visible;

            EnableButtons = true;
        }


        // Handle received data from the SerialPortService
        private void SerialPortService_DataReceived(object sender, string data)
        {
            ReceivedData += data;
        }
    }
}
