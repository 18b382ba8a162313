/*
 * Code-behind for TorqueReportsView; its constructor only loads the layout declared in XAML.
 */
using System.Windows.Controls;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for TorqueReportsView.xaml
    /// </summary>
    public partial class TorqueReportsView : UserControl
    {
        public TorqueReportsView()
        {
            InitializeComponent();
        }
    }
}
