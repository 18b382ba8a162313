/*
 * Switches the app's current screen by replacing the navigation store's view model with a new one,
 * chosen by a name passed as the command parameter. Each screen's view model is built fresh on
 * every navigation and gets the same store and serial port service, so no state of the previous
 * screen carries over through this command.
 */
using ToolSync.Stores;
using ToolSync.ViewModels;
using ToolSync.Services;

namespace ToolSync.Commands;

public class NavigateCommand : CommandBase
{
    private readonly NavigationStore _navigationStore;
    /// <summary>
    /// Handed on unchanged to every view model created, so all screens share one serial port
    /// service.
    /// </summary>
    private readonly ISerialPortService _serialPortService;

    public NavigateCommand(NavigationStore navigationStore, ISerialPortService serialPortService)
    {
        _navigationStore = navigationStore;
        _serialPortService = serialPortService;
    }

    public void NavigateToView(string viewName)
    {
        // Names are matched exactly and case-sensitively; for example "Results" builds a
        // ResultsViewModel while "results" throws.
        switch (viewName)
        {
            case "Landing":
                _navigationStore.CurrentViewModel = new LandingViewModel(_navigationStore, _serialPortService);
                break;
            case "Results":
                _navigationStore.CurrentViewModel = new ResultsViewModel(_navigationStore, _serialPortService);
                break;
            case "ToolResults":
                _navigationStore.CurrentViewModel = new ToolResultsViewModel(_navigationStore, _serialPortService);
                break;
            case "Presets":
                _navigationStore.CurrentViewModel = new PresetsViewModel(_navigationStore, _serialPortService);
                break;
            case "Users":
                _navigationStore.CurrentViewModel = new UsersViewModel(_navigationStore, _serialPortService);
                break;
            case "Reports":
                _navigationStore.CurrentViewModel = new ReportsViewModel(_navigationStore, _serialPortService);
                break;
            case "Tool":
                _navigationStore.CurrentViewModel = new ToolViewModel(_navigationStore, _serialPortService);
                break;
            case "BLETool":
                _navigationStore.CurrentViewModel = new BLEToolViewModel(_navigationStore, _serialPortService);
                break;
            case "TorqueReports":
                _navigationStore.CurrentViewModel = new TorqueReportsViewModel(_navigationStore, _serialPortService);
                break;
            default:
                throw new ArgumentException("Invalid view name");
        }
    }

    public override void Execute(object parameter)
    {
        // A parameter that is not a string becomes null through the as cast, so it ends in the
        // ArgumentException.
        NavigateToView(parameter as string);
    }
}
