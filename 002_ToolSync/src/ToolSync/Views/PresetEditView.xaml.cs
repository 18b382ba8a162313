/*
 * Dialog window whose code-behind caps the text typed into its editable ComboBox at 12 characters.
 */
using System.Windows;
using System.Windows.Controls;
using ToolSync.ViewModels;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for PresetEditView.xaml
    /// </summary>
    public partial class PresetEditView : Window
    {
        public PresetEditView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This runs on Loaded because the template, and with it PART_EditableTextBox, exists by
        /// then. A non-editable ComboBox, or a template without that part, leaves the limit unset.
        /// </summary>
        private void ComboBox_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                if (comboBox.Template.FindName("PART_EditableTextBox", comboBox) is TextBox editableTextBox)
                {
                    editableTextBox.MaxLength = 12;
                }
            }
        }
    }
}
