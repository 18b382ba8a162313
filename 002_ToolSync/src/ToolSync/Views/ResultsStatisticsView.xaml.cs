/*
 * Code-behind for ResultsStatisticsView; its constructor only loads the XAML layout, so no chart
 * setup happens in this code.
 */
using System.Windows.Controls;
using LiveCharts.Wpf;
using LiveCharts;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for ResultsStatisticsView.xaml
    /// </summary>
    public partial class ResultsStatisticsView : UserControl
    {
        public ResultsStatisticsView()
        {
            InitializeComponent();
        }
    }
}
