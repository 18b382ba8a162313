/*
 * Starts the WPF application by aligning the thread culture and WPF formatting culture with the
 * user's current culture, building a dependency-injection container of view models and views, and
 * opening the main window. The window's MainViewModel and the first LandingViewModel are created
 * directly and share one NavigationStore and one SerialPortService, so both see the same
 * navigation changes and the same serial connection. The container is disposed when the
 * application exits.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ToolSync.Services;
using ToolSync.Stores;
using ToolSync.ViewModels;
using ToolSync.Views;
using System.Globalization;
using System.Windows.Markup;
using System.Threading;

namespace ToolSync
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private IServiceProvider _serviceProvider;

        protected override void OnStartup(StartupEventArgs e)
        {

            // Copying the current culture onto the UI thread explicitly keeps culture-sensitive
            // parsing and formatting on this thread consistent with the user's regional settings.
            var currentCulture = CultureInfo.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = currentCulture;
            Thread.CurrentThread.CurrentUICulture = currentCulture;

            // WPF bindings format numbers and dates using FrameworkElement.Language, which
            // defaults to en-US whatever the system settings are. Overriding its metadata here
            // makes every element use the user's culture, for example showing 12,5 rather than
            // 12.5 under a comma-decimal culture. OverrideMetadata may be called only once per
            // type, so this must stay in code that runs a single time.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(currentCulture.IetfLanguageTag)));



            ConfigureServices();


            // The landing view model is placed in the store before MainViewModel is constructed,
            // so the store already holds a view model when the window receives its DataContext.
            var navigationStore = new NavigationStore();
            ISerialPortService serialPortService = new SerialPortService();
            navigationStore.CurrentViewModel = new LandingViewModel(navigationStore, serialPortService);

            MainWindow = new MainWindow
            {
                DataContext = new MainViewModel(navigationStore,serialPortService)
            };
            MainWindow.Show();

            base.OnStartup(e);
        }

        private void ConfigureServices()
        {
            var services = new ServiceCollection();
            // Singleton view models keep their state for the lifetime of the provider, while views
            // are transient and a new instance is produced on each resolve.
            services.AddSingleton<NavigationStore>();
            services.AddSingleton<LandingViewModel>();
            services.AddSingleton<ResultsViewModel>();
            services.AddSingleton<PresetsViewModel>();
            services.AddSingleton<UsersViewModel>();
            services.AddSingleton<QRCodeViewModel>();
            services.AddSingleton<ResultsStatisticsViewModel>();
            services.AddSingleton<ReportsViewModel>();
            services.AddSingleton<ToolViewModel>();
            services.AddSingleton<BLEToolViewModel>();
            services.AddSingleton<TorqueReportsViewModel>();
            services.AddTransient<MainViewModel>();
            services.AddTransient<MainWindow>();
            services.AddTransient<LandingView>();
            services.AddTransient<ResultsView>();
            services.AddTransient<PresetsView>();
            services.AddTransient<UsersView>();
            services.AddTransient<QRCodeView>();
            services.AddTransient<ResultsStatisticsView>();
            services.AddTransient<ReportsView>();
            services.AddTransient<ToolView>();
            services.AddTransient<BLEToolView>();
            services.AddTransient<TorqueReportsView>();
            _serviceProvider = services.BuildServiceProvider();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            // Dispose the service provider on shutdown
            if (_serviceProvider is IDisposable disposableProvider)
            {
                disposableProvider.Dispose();
            }
        }
    }

}
