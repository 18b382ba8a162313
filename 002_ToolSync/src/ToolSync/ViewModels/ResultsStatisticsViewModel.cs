/*
 * Summarises a list of tightening results for a statistics screen. The constructor derives header
 * values from the list (job, display name of the user, and the first and last timestamps), asks
 * ResultStatistics.CalculateStatistics for the figures, and builds a single final-torque line
 * series for the chart. Everything is computed once, so later changes to Results do not update the
 * header, the statistics or the chart.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using LiveCharts;
using LiveCharts.Wpf;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Services;
using ToolSync.Stores;

namespace ToolSync.ViewModels
{
    public class ResultsStatisticsViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only to turn the first result's username into a full name.
        /// </summary>
        private readonly UserRepository _userRepository;
        private readonly NavigateCommand _navigateCommand;

        public ICommand NavigateToResultsCommand { get; }

        private ResultStatistics _resultStatistics;

        public ResultStatistics ResultStatistics
        {
            get => _resultStatistics;
            set
            {
                if (Equals(_resultStatistics, value)) return;
                _resultStatistics = value;
                OnPropertyChanged(nameof(ResultStatistics));
            }
        }

        private ObservableCollection<Result> _results;

        public ObservableCollection<Result> Results
        {
            get => _results;
            set
            {
                if (Equals(_results, value)) return;
                _results = value;
                OnPropertyChanged(nameof(Results));
            }
        }
        
        private string _job;

        public string Job
        {
            get => _job;
            set
            {
                if (string.Equals(_job, value, StringComparison.Ordinal)) return;
                _job = value;
                OnPropertyChanged(nameof(Job));
            }
        }

        private string _user;

        public string User
        {
            get => _user;
            set
            {
                if (string.Equals(_user, value, StringComparison.Ordinal)) return;
                _user = value;
                OnPropertyChanged(nameof(User));
            }
        }

        private DateTime _startTimeStamp;

        public DateTime StartTimeStamp
        {
            get => _startTimeStamp;
            set
            {
                if (DateTime.Equals(_startTimeStamp, value)) return;
                _startTimeStamp = value;
                OnPropertyChanged(nameof(StartTimeStamp));
            }
        }

        private DateTime _endTimeStamp;

        public DateTime EndTimeStamp
        {
            get => _endTimeStamp;
            set
            {
                if (DateTime.Equals(_endTimeStamp, value)) return;
                _endTimeStamp = value;
                OnPropertyChanged(nameof(EndTimeStamp));
            }
        }

        private SeriesCollection _statsSeriesCollection;
        public SeriesCollection StatsSeriesCollection
        {
            get => _statsSeriesCollection;
            set
            {
                if (Equals(_statsSeriesCollection, value)) return;
                _statsSeriesCollection = value;
                OnPropertyChanged(nameof(StatsSeriesCollection));
            }
        }

        private Func<double, string> _yAxisLabelFormatter;
        public Func<double, string> YAxisLabelFormatter
        {
            get => _yAxisLabelFormatter;
            set
            {
                if (Equals(_yAxisLabelFormatter, value)) return;
                _yAxisLabelFormatter = value;
                OnPropertyChanged(nameof(YAxisLabelFormatter));
            }
        }

        private Separator _xAxisSeparator;

        public Separator XAxisSeparator
        {
            get => _xAxisSeparator;
            set
            {
                if (Equals(_xAxisSeparator, value)) return;
                _xAxisSeparator = value;
                OnPropertyChanged(nameof(XAxisSeparator));
            }
        }
        
        public ResultsStatisticsViewModel(NavigationStore navigationStore, ISerialPortService serialPortService, ObservableCollection<Result> results) : base(serialPortService)
        {
            _userRepository = new UserRepository(new DatabaseContext());
            // Labels the value axis with two decimals, so 7.5 shows as 7.50.
            YAxisLabelFormatter = value => value.ToString("F2");
            // Step 1 places a separator at every run position on the x axis.
            XAxisSeparator = new Separator { Step = 1, IsEnabled = true };
            Results = results;
            _navigateCommand = new NavigateCommand(navigationStore, serialPortService);
            NavigateToResultsCommand = new RelayCommand(() => _navigateCommand.Execute("Results"));

            // Indexing results[0] requires at least one result; an empty collection throws here.
            Job = results[0].PresetJob;
            // When no full name is found, the raw username from the first result is shown.
            string user = _userRepository.GetFullNameByUsername(results[0].PresetUser);
            if (user == null)
            {
                User = results[0].PresetUser;
            }
            else
            {
                User = user;
            }
            // Compares raw usernames, not the resolved full name, and replaces the name with
            // Multiple Users as soon as any result differs from the first.
            foreach (var result in results)
            {
                if (result.PresetUser != results[0].PresetUser)
                {
                    User = "Multiple Users";
                    break;
                }
            }
            // Job still holds the first result's job at this point, so this check must run before
            // anything else changes Job.
            foreach (var result in results)
            {
                if (result.PresetJob != Job)
                {
                    Job = "Multiple Jobs";
                    break;
                }
            }
            // Takes the first and last items in collection order rather than searching for the
            // earliest and latest times, so the range is right only when results are sorted by
            // time.
            StartTimeStamp = results[0].TimeStamp;
            EndTimeStamp = results[^1].TimeStamp;

            ResultStatistics = ResultStatistics.CalculateStatistics(Results);

            LoadGraph(results);
        }

        /// <summary>
        /// Adds one point per result in collection order, so each point's x position is its index.
        /// LineSmoothness 0 draws straight segments, and the transparent fill leaves the area under
        /// the line empty. Assigning a new SeriesCollection raises the notification that tells the
        /// bound chart to redraw.
        /// </summary>
        void LoadGraph(ObservableCollection<Result> results)
        {
            ChartValues<double> finalTorque = new ChartValues<double>();
            List<int> runNumbers = new List<int>();
            for (int i = 0; i < results.Count; i++)
            {
                finalTorque.Add(results[i].FinalTorque);
                runNumbers.Add(i+1);
            }
            
            var lineSeries = new LineSeries
            {
                Title = "Final Torque",
                Values = finalTorque,
                LineSmoothness = 0,
                PointGeometrySize = 5,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent), 
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red)
            };

            StatsSeriesCollection = new SeriesCollection
            {
                lineSeries
            };
        }
        void GoToResults() => _navigateCommand.Execute("Results");
    }
}
