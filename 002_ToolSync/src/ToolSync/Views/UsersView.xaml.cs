/*
 * Code-behind for UsersView; its constructor loads the XAML layout, and the class declares a
 * DataGrid selection handler alongside it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for UsersView.xaml
    /// </summary>
    public partial class UsersView : UserControl
    {
        public UsersView()
        {
            InitializeComponent();
        }

        private void DataGrid_Selected(object sender, RoutedEventArgs e)
        {

        }
    }
}
