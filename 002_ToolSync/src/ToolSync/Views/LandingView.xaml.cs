/*
 * Code-behind for LandingView; its constructor only loads the XAML markup and adds no event
 * handlers.
 */
using System.Windows.Controls;
using ToolSync.ViewModels;
namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for LandingView.xaml
    /// </summary>
    public partial class LandingView : UserControl
    {
        public LandingView()
        {
            InitializeComponent();
        }
    }
}
