/*
 * Backs the operator screen. It lists the accounts stored in the database and lets the user add,
 * edit or delete them. It builds a tool group of up to ten chosen operators and loads that group
 * onto the connected wrench. Database work goes through UserRepository. Wrench work uses the same
 * exchange as the tool screen: ReceivedData is emptied, a command is sent, and the code polls
 * until an "OK" reply has been appended by DataReceived. After users are sent or reset,
 * GetToolUsersString reads the wrench's user list back and summarises it in UsersOnTool.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Services;
using ToolSync.Stores;
using ToolSync.Views;

namespace ToolSync.ViewModels
{
    public class UsersViewModel : ViewModelBase
    {
        private readonly NavigateCommand _navigateCommand;
        private DatabaseContext _context;
        private UserRepository _userRepository;
        private string _receivedData;
        private ObservableCollection<User> _users;
        /// <summary>
        /// The operators picked for the wrench, kept in memory only. Its size is held to at most 10
        /// by SendToToolGroup.
        /// </summary>
        private ObservableCollection<User> _toolGroup;
        private ObservableCollection<User> _mergedGroup;
        private User _selectedUser;
        private User _selectedToolUser;
        /// <summary>
        /// Copied from the serial service once, in the constructor, and not refreshed after that.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Holds the summary text built from the wrench's user list. It stays null while no wrench
        /// is connected.
        /// </summary>
        private string _usersOnTool;
        public ICommand NavigateToLandingCommand { get; }
        public ICommand AddUserCommand { get; }
        public ICommand EditUserCommand { get; }
        public ICommand DeleteUserCommand { get; }
        public ICommand SendToToolGroupCommand { get; }
        public ICommand DeleteFromToolGroupCommand { get; }
        public ICommand SendUsersToToolCommand { get; }
        public ICommand DeleteUsersFromToolCommand { get; }
        public string ReceivedData
        {
            get => _receivedData;
            set
            {
                if (string.Equals(_receivedData, value, System.StringComparison.Ordinal))
                    return;
                _receivedData = value;
                OnPropertyChanged(nameof(ReceivedData));
            }
        }

        public ObservableCollection<User> Users
        {
            get => _users;
            set
            {
                if (object.Equals(_users, value))
                    return;
                _users = value;
                OnPropertyChanged(nameof(Users));
            }
        }

        public ObservableCollection<User> ToolGroup
        {
            get => _toolGroup;
            set
            {
                if (object.Equals(_toolGroup, value))
                    return;
                _toolGroup = value;
                OnPropertyChanged(nameof(ToolGroup));
            }
        }

        public ObservableCollection<User> MergedGroup
        {
            get => _mergedGroup;
            set
            {
                if (object.Equals(_mergedGroup, value))
                    return;
                _mergedGroup = value;
                OnPropertyChanged(nameof(MergedGroup));
            }
        }

        public User SelectedUser
        {
            get => _selectedUser;
            set
            {
                if (object.Equals(_selectedUser, value))
                    return;
                _selectedUser = value;
                OnPropertyChanged(nameof(SelectedUser));
            }
        }

        public User SelectedToolUser
        {
            get => _selectedToolUser;
            set
            {
                if (object.Equals(_selectedToolUser, value))
                    return;
                _selectedToolUser = value;
                OnPropertyChanged(nameof(SelectedToolUser));
            }
        }
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnPropertyChanged(nameof(IsConnected));
                }
            }
        }

        public string UsersOnTool
        {
            get { return _usersOnTool; }
            set
            {
                if (_usersOnTool != value)
                {
                    _usersOnTool = value;
                    OnPropertyChanged(nameof(UsersOnTool));
                }
            }
        }

        public UsersViewModel(NavigationStore navigationStore, ISerialPortService serialPortService) : base(serialPortService)
        {
            _serialPortService = serialPortService;
            _context = new DatabaseContext();
            _userRepository = new UserRepository(_context);

            _serialPortService.DataReceived += SerialPortService_DataReceived;

            _navigateCommand = new NavigateCommand(navigationStore, serialPortService);
            NavigateToLandingCommand = new RelayCommand(() => _navigateCommand.Execute("Landing"));
            AddUserCommand = new RelayCommand(AddUser);
            EditUserCommand = new RelayCommand(EditUser);
            DeleteUserCommand = new RelayCommand(DeleteUser);

            SendToToolGroupCommand = new RelayCommand(SendToToolGroup);
            DeleteFromToolGroupCommand = new RelayCommand(DeleteFromToolGroup);

            SendUsersToToolCommand = new RelayCommand(SendUsersToTool);
            DeleteUsersFromToolCommand = new RelayCommand(DeleteUsersFromTool);

            // The connection state has to be set before GetToolUsersString runs, because that
            // method returns at once when IsConnected is false.
            IsConnected = _serialPortService.IsConnected;

            Users = new ObservableCollection<User>();
            ToolGroup = new ObservableCollection<User>();

            LoadUsers();
            // Both calls are async void, so they are started here and finish after the constructor
            // has returned.
            GetToolUsersString();
        }

        public async void LoadUsers()
        {
            var users = await _userRepository.GetAllUsersAsync();
            // The collection is replaced rather than cleared, which raises a Users change and
            // rebinds the list.
            Users = new ObservableCollection<User>(users);
        }

        public async void GetToolUsersString()
        {
            if (!IsConnected)
            {
                return;
            }
            ReceivedData = string.Empty;

            _serialPortService.SendData("SC:USERS");

            // Polls every 10 ms and awaits between checks. It continues once "OK" has been
            // received, and after five seconds without it the summary says so instead.
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("OK"))
            {
                if (DateTime.Now > deadline)
                {
                    UsersOnTool = "The tool did not answer.";
                    return;
                }
                await Task.Delay(10);
            }

            // NUL characters are stripped before splitting, and empty lines are dropped, so the
            // first remaining line is the user count.
            string users = ReceivedData.Replace("\0", "");
            List<string> lines = users.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // int.Parse throws if that first line is not a whole number.
            int numUsers = int.Parse(lines[0]);

            if (numUsers == 0)
            {
                UsersOnTool = "No users on tool.";
                return;
            }

            UsersOnTool = "Users on Tool: ";
            // Ten entry lines after the count line, one per user the tool holds, are read whatever
            // the count says, so the reply must contain them.
            for (int i = 0; i < 10; i++)
            {
                // The second space-separated token of a line is taken as the quoted name. For
                // example, "0 'OP1'" gives "'OP1'", which becomes "OP1".
                string user = lines[i + 1].Split(" ")[1];
                // A pair of empty quotes marks an unused slot and is skipped.
                if (user != "''")
                {
                    user = user.Replace("'", "");
                    UsersOnTool = UsersOnTool + user + " ";
                }
            }
        }

        public void AddUser()
        {
            User user = new User();
            // The blank user is added to the list before the dialog opens. The LoadUsers call
            // after the dialog replaces the list with the database contents, so a blank user that
            // was never saved disappears again.
            Users.Add(user);
            SelectedUser = user;
            EditUser();
        }
        private void EditUser()
        {
            if (SelectedUser == null)
                return;

            var viewModel = new UserEditViewModel(SelectedUser, _userRepository);

            var editPage = new UserEditView()
            {
                DataContext = viewModel
            };

            // ShowDialog blocks until the editor window closes, which is why LoadUsers runs only
            // afterwards.
            editPage.ShowDialog();
            LoadUsers();
        }

        private void DeleteUser()
        {
            if (SelectedUser == null)
                return;

            var result = MessageBox.Show("Are you sure you want to delete this user?", "Delete User", MessageBoxButton.YesNo);

            if (result == MessageBoxResult.No)
                return;

            // The user is deleted from the database first, removed from the bound list, and the
            // list is then reloaded from the database.
            _userRepository.DeleteUser(SelectedUser);
            Users.Remove(SelectedUser);
            LoadUsers();
        }

        private void SendToToolGroup()
        {
            // This checks the live connection state of the service, not the IsConnected snapshot.
            if (_serialPortService == null || !_serialPortService.IsConnected)
            {
                MessageBox.Show("Please connect to a tool.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (SelectedUser == null)
                return;
            // Contains uses User equality, so the same user cannot enter the group twice.
            if (ToolGroup.Contains(SelectedUser))
                return;
            // At 10 members further additions are refused with a message.
            if (ToolGroup.Count >= 10)
            {
                MessageBox.Show("Tool Group is full. Remove a user before adding another.");
            } else
                ToolGroup.Add(SelectedUser);
            
        }

        private void DeleteFromToolGroup()
        {
            if (_serialPortService == null || !_serialPortService.IsConnected)
            {
                MessageBox.Show("Please connect to a tool.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (SelectedToolUser == null)
                return;
            ToolGroup.Remove(SelectedToolUser);
        }

        private void SendUsersToTool()
        {
            if (ToolGroup.Count == 0)
            {
                MessageBox.Show("Tool Group is empty. Add users before sending.");
                return;
            }

            // The wrench's user list is reset and enabled before the group is written, so only
            // this group ends up on the wrench.
            _serialPortService.SendData("SC:USERS_RESET");
            _serialPortService.SendData("SC:USERS_ENABLE:1");

            int index = 0;
            foreach (var user in ToolGroup)
            {
                // Passwords shorter than five characters are left-padded with zeros, so "42" is
                // sent as "00042".
                string Password = user.Password.ToString();
                if (Password.Length < 5)
                {
                    Password = Password.ToString().PadLeft(5, '0');
                }
                // Users are numbered from 0 in group order, and the commands are sent back to back
                // without waiting for replies.
                _serialPortService.SendData($"SC:USERS:{index},{user.Username},{Password}");
                index++;
            }
            MessageBox.Show("Users sent to Tool.");

            // The wrench's user list is read back so UsersOnTool reflects what was just sent.
            GetToolUsersString();

        }

        private void DeleteUsersFromTool()
        {
            var result = MessageBox.Show("Are you sure you want to delete all users from the Tool?", "Delete Users", MessageBoxButton.YesNo);

            if (result == MessageBoxResult.No)
                return;

            // The reset is sent only after the user answers Yes, and the summary is refreshed
            // afterwards.
            _serialPortService.SendData("SC:USERS_RESET");
            MessageBox.Show("Users deleted from Tool.");
            GetToolUsersString();
        }

        private void SerialPortService_DataReceived(object sender, string data)
        {
            // Appends each chunk so GetToolUsersString's "OK" check sees the whole reply, however
            // it was split.
            ReceivedData += data;
        }

    }
}
