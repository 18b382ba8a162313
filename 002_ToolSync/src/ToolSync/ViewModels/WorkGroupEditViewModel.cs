/*
 * Backs a window that edits one work group. The window binds to WorkGroup, SaveCommand hands it to
 * the repository to add or update and then closes the window, and CloseWindowCommand closes it
 * without saving. The window is found by matching its DataContext against this instance, so this
 * view model must be set as that window's DataContext.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ToolSync.Commands;
using ToolSync.Models;
using ToolSync.Data;
using System.Windows;
using System.Linq;



namespace ToolSync.ViewModels
{
    public class WorkGroupEditViewModel : INotifyPropertyChanged
    {
        private readonly WorkGroupRepository _workGroupRepository;
        private WorkGroup _workGroup;

        public ICommand SaveCommand { get; }
        public ICommand CloseWindowCommand { get; }

        public WorkGroup WorkGroup
        {
            get => _workGroup;
            set
            {
                if (_workGroup != value)
                {
                    _workGroup = value;
                    OnPropertyChanged(nameof(WorkGroup));
                }
            }
        }

        public WorkGroupEditViewModel(WorkGroup workGroup, WorkGroupRepository workGroupRepository)
        {
            _workGroup = workGroup;
            _workGroupRepository = workGroupRepository;

            SaveCommand = new RelayCommand(SaveChanges);
            CloseWindowCommand = new RelayCommand(CloseWindow);
        }

        private void SaveChanges()
        {
            // Edits bound to WorkGroup are only stored here; closing through CloseWindowCommand
            // skips the repository call.
            _workGroupRepository.AddOrUpdateWorkGroup(WorkGroup);
            CloseWindow(); 
        }

        private void CloseWindow()
        {
            // Get the UI thread's dispatcher
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Runs on the UI dispatcher because windows may only be touched from their own
                // thread. SingleOrDefault throws if two open windows share this instance as
                // DataContext, and closes nothing if none does.
                var window = Application.Current.Windows
                    .OfType<Window>()
                    .SingleOrDefault(w => w.DataContext == this);

                window?.Close();
            });

        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
