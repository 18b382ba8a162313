/*
 * Code-behind for ReportsView that only loads the layout declared in its XAML.
 */
using System.Windows.Controls;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for ReportsView.xaml
    /// </summary>
    public partial class ReportsView : UserControl
    {
        public ReportsView()
        {
            InitializeComponent();
        }
    }
}
