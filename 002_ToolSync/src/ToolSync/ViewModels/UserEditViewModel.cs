/*
 * Drives the dialog that edits one operator account. It is constructed with the User to edit and
 * the repository to save through. It notifies bound views itself through INotifyPropertyChanged.
 * Four commands toggle two hint labels between visible and collapsed. Save checks that the
 * required fields are set, uppercases the username, writes the user through the repository and
 * closes the dialog. Close finds the window whose DataContext is this instance and closes it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Models;

namespace ToolSync.ViewModels
{
    /// <summary>
    /// Unlike the other view models it does not derive from ViewModelBase, so it declares
    /// PropertyChanged and OnPropertyChanged itself.
    /// </summary>
    public class UserEditViewModel : INotifyPropertyChanged
    {
        private readonly UserRepository _userRepository;
        private User _user;
        private Visibility _userLabelVisibility;
        private Visibility _passwordLabelVisibility;

        public ICommand SaveCommand { get; }
        public ICommand CloseWindowCommand { get; }
        public User User
        {
            get { return _user; }
            set
            {
                // Compares with !=, and only raises the change when the new value differs.
                if (_user != value)
                {
                    _user = value;
                    OnPropertyChanged(nameof(User));
                }
            }
        }

        public Visibility UserLabelVisibility
        {
            get { return _userLabelVisibility; }
            set
            {
                if (_userLabelVisibility != value)
                {
                    _userLabelVisibility = value;
                    OnPropertyChanged(nameof(UserLabelVisibility));
                }
            }
        }

        public Visibility PasswordLabelVisibility
        {
            get { return _passwordLabelVisibility; }
            set
            {
                if (_passwordLabelVisibility != value)
                {
                    _passwordLabelVisibility = value;
                    OnPropertyChanged(nameof(PasswordLabelVisibility));
                }
            }
        }
        /// <summary>
        /// These four properties build a new RelayCommand on every read. Each one only sets a
        /// label's visibility.
        /// </summary>
        public ICommand ShowUserLabelCommand
        {
            get
            {
                return new RelayCommand(() => UserLabelVisibility = Visibility.Visible);
            }
        }
        public ICommand HideUserLabelCommand
        {
            get
            {
                return new RelayCommand(() => UserLabelVisibility = Visibility.Collapsed);
            }
        }

        public ICommand ShowPasswordLabelCommand
        {
            get
            {
                return new RelayCommand(() => PasswordLabelVisibility = Visibility.Visible);
            }
        }
        public ICommand HidePasswordLabelCommand
        {
            get
            {
                return new RelayCommand(() => PasswordLabelVisibility = Visibility.Collapsed);
            }
        }

        public UserEditViewModel(User user, UserRepository userRepository)
        {
            _user = user;
            _userRepository = userRepository;

            SaveCommand = new RelayCommand(SaveChanges);
            CloseWindowCommand = new RelayCommand(CloseWindow);

            // Both hint labels start hidden, and the show and hide commands switch them.
            UserLabelVisibility = Visibility.Collapsed;
            PasswordLabelVisibility = Visibility.Collapsed;
        }
        private void SaveChanges()
        {
            // The fields are checked in the order username, password, full name, and only the
            // first null or empty one is reported, such as a field typed into and then cleared.
            if (string.IsNullOrEmpty(User.Username))
            {
                MessageBox.Show("Name cannot be empty");
                return;
            } else if (string.IsNullOrEmpty(User.Password))
            {
                MessageBox.Show("Password cannot be empty");
                return;
            } else if (string.IsNullOrEmpty(User.Fullname))
            {
                MessageBox.Show("Fullname cannot be empty");
                return;
            }
            // Usernames are stored in upper case, so "op1" is saved as "OP1".
            User.Username = User.Username.ToUpper();
            // Closing happens only after the repository call returns. A null or empty field
            // leaves the dialog open for correction.
            _userRepository.AddOrUpdateUser(User);
            CloseWindow();
        }

        private void CloseWindow()
        {
            // The lookup runs on the UI dispatcher because it reads Application.Current.Windows.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // SingleOrDefault gives null when no window uses this instance, which Close then
                // skips. It throws if two windows share it.
                var window = Application.Current.Windows.OfType<Window>().SingleOrDefault(w => w.DataContext == this);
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
