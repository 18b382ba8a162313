/*
 * Stands in for the LiveCharts.Wpf (v0) package, which is not served here: a CartesianChart control
 * with bindable Series, AxisX and AxisY, and the series, axis, separator and tooltip types that
 * ToolSync sets on it. It keeps what it is given and draws nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public class CartesianChart : Control
    {
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register(nameof(Series), typeof(SeriesCollection), typeof(CartesianChart));
        public static readonly DependencyProperty AxisXProperty =
            DependencyProperty.Register(nameof(AxisX), typeof(AxesCollection), typeof(CartesianChart));
        public static readonly DependencyProperty AxisYProperty =
            DependencyProperty.Register(nameof(AxisY), typeof(AxesCollection), typeof(CartesianChart));

        public CartesianChart()
        {
            AxisX = new AxesCollection();
            AxisY = new AxesCollection();
            // Axes are not in the visual tree, so they take the chart's DataContext for their bindings.
            DataContextChanged += (sender, e) =>
            {
                foreach (var axis in AxisX.Concat(AxisY))
                {
                    axis.DataContext = e.NewValue;
                }
            };
        }

        public SeriesCollection Series
        {
            get => (SeriesCollection)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        public AxesCollection AxisX
        {
            get => (AxesCollection)GetValue(AxisXProperty);
            set => SetValue(AxisXProperty, value);
        }

        public AxesCollection AxisY
        {
            get => (AxesCollection)GetValue(AxisYProperty);
            set => SetValue(AxisYProperty, value);
        }

        /// <summary>
        /// These four are plain properties here, unlike LiveCharts, which registers them as
        /// dependency properties, so here they accept literal XAML values but not bindings.
        /// </summary>
        public LegendLocation LegendLocation { get; set; }
        public ZoomingOptions Zoom { get; set; }
        public PanningOptions Pan { get; set; }
        public UserControl DataTooltip { get; set; }
    }

    public abstract class Series : FrameworkElement
    {
        /// <summary>
        /// All six are plain properties in this stub, whereas LiveCharts registers them as
        /// dependency properties, so a XAML binding on any of them fails here.
        /// </summary>
        public string Title { get; set; }
        public IList Values { get; set; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public DoubleCollection StrokeDashArray { get; set; }
    }

    public class LineSeries : Series
    {
        public double LineSmoothness { get; set; }
        public double PointGeometrySize { get; set; }
    }

    public class AxesCollection : ObservableCollection<Axis>
    {
    }

    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty SeparatorProperty =
            DependencyProperty.Register(nameof(Separator), typeof(Separator), typeof(Axis));
        public static readonly DependencyProperty LabelFormatterProperty =
            DependencyProperty.Register(nameof(LabelFormatter), typeof(Func<double, string>), typeof(Axis));

        public Separator Separator
        {
            get => (Separator)GetValue(SeparatorProperty);
            set => SetValue(SeparatorProperty, value);
        }

        public Func<double, string> LabelFormatter
        {
            get => (Func<double, string>)GetValue(LabelFormatterProperty);
            set => SetValue(LabelFormatterProperty, value);
        }

        public string Title { get; set; }
        public IList<string> Labels { get; set; }
        public double MinValue { get; set; } = double.NaN;
        public double FontSize { get; set; }
        public Brush Foreground { get; set; }
    }

    /// <summary>Grid lines of an axis, every Step labels; IsEnabled comes from UIElement.</summary>
    public class Separator : FrameworkElement
    {
        public double Step { get; set; }
        public Brush Stroke { get; set; }
    }

    public class DefaultTooltip : UserControl
    {
    }
}
