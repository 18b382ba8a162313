/*
 * Window code-behind for UserEditView; its constructor only loads the layout declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for UserEditView.xaml
    /// </summary>
    public partial class UserEditView : Window
    {
        public UserEditView()
        {
            InitializeComponent();
        }
    }
}
