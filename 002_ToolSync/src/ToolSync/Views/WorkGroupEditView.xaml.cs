/*
 * Dialog window whose code-behind limits the text typed into its text boxes to at most 12
 * characters by rejecting input before it is applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ToolSync.Views
{
    /// <summary>
    /// Interaction logic for WorkGroupEditView.xaml
    /// </summary>
    public partial class WorkGroupEditView : Window
    {
        public WorkGroupEditView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// PreviewTextInput fires before the text changes, so setting Handled blocks the keystroke.
        /// Typed text replaces the selection, which is why the selected length is subtracted.
        /// Example: 12 characters with 2 selected plus one typed gives 11, which is accepted; 12
        /// with none selected gives 13, which is rejected.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Calculate the resulting length of the text box
                int resultingLength = textBox.Text.Length + e.Text.Length - textBox.SelectedText.Length;
                e.Handled = resultingLength > 12; // Mark the event as handled if the length exceeds 12
            }
        }
    }
}
