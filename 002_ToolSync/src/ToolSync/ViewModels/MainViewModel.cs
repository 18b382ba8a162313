/*
 * Shell view model that exposes whichever screen the navigation store currently holds.
 */
using ToolSync.Stores;

namespace ToolSync.ViewModels;

public class MainViewModel : ViewModelBase
{
    private readonly NavigationStore _navigationStore;
    public ViewModelBase? CurrentViewModel => _navigationStore.CurrentViewModel;
    public MainViewModel(NavigationStore navigationStore, Services.ISerialPortService serialPortService) : base(serialPortService)
    {
        _navigationStore = navigationStore;
        // Relays each store change as PropertyChanged for CurrentViewModel, so the bound content
        // switches screens.
        _navigationStore.CurrentViewModelChanged += OnCurrentViewModelChanged;
    }

    private void OnCurrentViewModelChanged()
    {
        OnPropertyChanged(nameof(CurrentViewModel));
    }
}
