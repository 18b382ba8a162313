/*
 * Holds the view model currently on screen and raises CurrentViewModelChanged on every assignment,
 * even when the same instance is assigned again, so a host view can rebind its content.
 */
using System;
using ToolSync.ViewModels;

namespace ToolSync.Stores
{
    public class NavigationStore
    {
        private ViewModelBase _currentViewModel;

        public ViewModelBase CurrentViewModel
        {
            get => _currentViewModel;
            set
            {
                _currentViewModel = value;
                OnCurrentViewModelChanged();
            }
        }

        public event Action CurrentViewModelChanged;

        private void OnCurrentViewModelChanged()
        {
            CurrentViewModelChanged?.Invoke();
        }
    }
}
