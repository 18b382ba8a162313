/*
 * Code-behind for BLEToolView that only loads the layout defined in its XAML file.
 */
using System.Windows.Controls;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for BLEToolView.xaml
    /// </summary>
    public partial class BLEToolView : UserControl
    {
        public BLEToolView()
        {
            InitializeComponent();
        }
    }
}
