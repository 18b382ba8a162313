/*
 * Stands in for the LiveCharts (v0) core package, which is not served here: the value and series
 * collections and the chart option enums that ToolSync's view models use. It draws nothing.
 */
using System.Collections.ObjectModel;
using LiveCharts.Wpf;

namespace LiveCharts
{
    /// <summary>The points of one series, in order.</summary>
    public class ChartValues<T> : ObservableCollection<T>
    {
    }

    /// <summary>The series a chart shows.</summary>
    public class SeriesCollection : ObservableCollection<Series>
    {
    }

    public enum ZoomingOptions { None, X, Y, Xy }

    public enum PanningOptions { Unset, None, X, Y, Xy }

    public enum LegendLocation { None, Top, Bottom, Left, Right }
}
