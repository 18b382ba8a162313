/*
 * Code-behind for ResultsView; its constructor loads the XAML-defined layout of the results
 * screen, and the class adds nothing else to the view.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ToolSync.Models;
using ToolSync.ViewModels;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for ResultsView.xaml
    /// </summary>
    public partial class ResultsView : UserControl
    {
        public ResultsView()
        {
            InitializeComponent();
        }

        private void DataGridRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
