/*
 * Code-behind for ToolResultsView; its constructor only loads the layout declared in XAML.
 */
using System.Windows.Controls;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for ToolResultsView.xaml
    /// </summary>
    public partial class ToolResultsView : UserControl
    {
        public ToolResultsView()
        {
            InitializeComponent();
        }
    }
}
