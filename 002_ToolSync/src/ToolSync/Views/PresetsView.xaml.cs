/*
 * User control whose code-behind turns a grid double-click into the view model's EditPresetCommand
 * and sets its own mouse-wheel scroll step for a ScrollViewer.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ToolSync.Models;
using ToolSync.ViewModels;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for PresetsView.xaml
    /// </summary>
    public partial class PresetsView : UserControl
    {
        public PresetsView()
        {
            InitializeComponent();
        }

        private void PresetsDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var viewModel = this.DataContext as PresetsViewModel;
            if (viewModel != null)
            {
                // CanExecute is checked first, so a double-click does nothing while editing is
                // unavailable. The command is invoked with a null parameter.
                if (viewModel.EditPresetCommand.CanExecute(null))
                {
                    viewModel.EditPresetCommand.Execute(null);
                }
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // With the usual wheel delta of 120 per notch, 120 / 3 gives 40 units, and
                // subtracting it scrolls up for a positive delta. Marking the event handled stops
                // nested controls from applying their own scroll as well.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 3);
                e.Handled = true;
            }
        }
    }
}
