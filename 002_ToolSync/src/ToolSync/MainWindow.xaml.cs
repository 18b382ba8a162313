/*
 * Main application window that takes its title from the assembly's title attribute, or from the
 * assembly name, and keeps its placement in the executable's appSettings. On construction it reads
 * the saved state and bounds, and on closing it writes them back. Left, top, width and height are
 * restored only when the saved state is Normal.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Configuration;

namespace ToolSync
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {


        public MainWindow()
        {
            InitializeComponent();
                SetWindowTitle();
                LoadWindowState();
        }
        private void SetWindowTitle()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var titleAttribute = assembly.GetCustomAttribute<AssemblyTitleAttribute>();

            if (titleAttribute != null)
            {
                Title = titleAttribute.Title;
            }
            else
            {
                Title = assembly.GetName().Name; // Fallback to the assembly name
            }
        }
        /// <summary>
        /// Saving runs after the base handling, whether or not a Closing handler has set e.Cancel.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            SaveWindowState();
        }

        private void SaveWindowState()
        {

            var windowState = WindowState.ToString();

            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings["WindowState"].Value = windowState;

            // Bounds are recorded only in the Normal state, so a maximized window keeps its last
            // normal-size bounds for later restores. A Minimized state is saved, but
            // LoadWindowState has no branch for it, so the window then keeps its XAML defaults.
            if (WindowState == WindowState.Normal)
            {
                // Values are written with ToString and read back with double.Parse, and both use
                // the current culture. The round trip therefore stays consistent as long as the
                // culture is the same in the next session.
                configuration.AppSettings.Settings["WindowLeft"].Value = Left.ToString();
                configuration.AppSettings.Settings["WindowTop"].Value = Top.ToString();
                configuration.AppSettings.Settings["WindowWidth"].Value = Width.ToString();
                configuration.AppSettings.Settings["WindowHeight"].Value = Height.ToString();
            }
            // Modified mode writes only the settings that changed. RefreshSection drops the cached
            // appSettings, so later ConfigurationManager.AppSettings reads in this session return
            // the new values.
            configuration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }


        /// <summary>
        /// All four bounds are parsed before the state is checked, so each key must be present and
        /// numeric even when the saved state is Maximized.
        /// </summary>
        private void LoadWindowState()
        {
            var windowState = ConfigurationManager.AppSettings["WindowState"];
            var windowLeft = double.Parse(ConfigurationManager.AppSettings["WindowLeft"]);
            var windowTop = double.Parse(ConfigurationManager.AppSettings["WindowTop"]);
            var windowWidth = double.Parse(ConfigurationManager.AppSettings["WindowWidth"]);
            var windowHeight = double.Parse(ConfigurationManager.AppSettings["WindowHeight"]);


            // Restore window state
            if (windowState == "Maximized")
            {
                WindowState = WindowState.Maximized;
            }
            else if (windowState == "Normal")
            {
                WindowState = WindowState.Normal;
                Left = windowLeft;
                Top = windowTop;
                Width = windowWidth;
                Height = windowHeight;
            }
        }
    }

}
