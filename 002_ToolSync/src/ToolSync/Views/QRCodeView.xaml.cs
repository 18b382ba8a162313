/*
 * Window code-behind for QRCodeView that only loads its XAML layout.
 */
using System.Windows;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for QRCodeView.xaml
    /// </summary>
    public partial class QRCodeView : Window
    {
        public QRCodeView()
        {
            InitializeComponent();
        }
    }
}
