/*
 * Lets view models switch the displayed screen by assigning a new view model to the shared
 * NavigationStore, which then notifies its listeners.
 */
using ToolSync.Stores;
using ToolSync.ViewModels;

namespace ToolSync.Services
{
    public class NavigationService
    {
        private readonly NavigationStore _navigationStore;

        public NavigationService(NavigationStore navigationStore)
        {
            _navigationStore = navigationStore;
        }

        public void Navigate(ViewModelBase viewModel)
        {
            _navigationStore.CurrentViewModel = viewModel;
        }
    }
}
