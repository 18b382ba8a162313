/*
 * Keeps a list of locally stored jobs, each holding an ordered list of presets, and exchanges
 * presets with a connected tool. Selecting a job or preset changes one shared set of Add, Edit,
 * Duplicate and Delete buttons so they act on jobs or on presets, and every local change is
 * written back through the work group repository. Presets are read from the tool and written to it
 * over USB as text commands. After each command the code polls ReceivedData, which the serial
 * DataReceived handler appends to, until a reply marker arrives or 5 seconds pass. Over Bluetooth
 * the job is written through the wrench preset manager, one preset at a time, with a fixed pause
 * after each.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Models;
using ToolSync.Services;
using ToolSync.Stores;
using ToolSync.Views;
using Wrench.API.WinUI3.Bluetooth;
using Wrench.API.WinUI3.Models;

namespace ToolSync.ViewModels
{
    /// <summary>
    /// Serves as the data context for the presets screen, holding the state and commands the view
    /// binds to.
    /// </summary>
    public class PresetsViewModel : ViewModelBase
    {
        private readonly NavigateCommand _navigateCommand;
        /// <summary>
        /// One context is created per view model, and both repositories below are built on it, so
        /// they share its tracked entities.
        /// </summary>
        private DatabaseContext _context;
        private WorkGroupRepository _workGroupRepository;
        private UserRepository _userRepository;
        

        private WrenchBluetoothConnector _wrenchBluetoothConnector;

        private WrenchIdentificationManager _wrenchIdentificationManager;
        private WrenchPresetManager _wrenchPresetManager;

        /// <summary>
        /// Builds up serial reply text across DataReceived events. Each request clears it first, so
        /// it holds only the reply to the last command.
        /// </summary>
        private string _receivedData;
        private Preset _selectedPreset;
        private ObservableCollection<WorkGroup>? _workGroups;
        private WorkGroup? _selectedWorkGroup;
        /// <summary>
        /// Either the selected job's own Presets collection or a new collection built from it after
        /// an add, duplicate, delete or edit.
        /// </summary>
        private ObservableCollection<Preset>? _selectedPresets;
        private ObservableCollection<Preset>? _toolPresets;
        private Preset? _selectedToolPreset;
        private bool _isConnected;
        private ICommand _addCommand;
        private string _addContent;
        private ICommand _editCommand;
        private string _editContent;
        private ICommand _duplicateCommand;
        private string _duplicateContent;
        private ICommand _deleteCommand;
        private string _deleteContent;
        private bool qrEnabled;
        /// <summary>
        /// The number of preset slots found filled on the tool. The USB send path numbers new
        /// presets from here, and the 50-slot check uses it.
        /// </summary>
        private int _toolPresetCount;
        private Visibility _addButtonVisibility;
        private Visibility _editButtonVisibility;
        private Visibility _duplicateButtonVisibility;
        private Visibility _deleteButtonVisibility;
        private Visibility _addFirstPresetVisibility;
        private Visibility _addFirstPresetGroupVisibility;
        private Visibility _toolPresetVisibility;
        private Visibility _sendVisibility;
        private Visibility _sendingVisibility;
        private Visibility _toolPresetButtonVisibility;
        /// <summary>
        /// When true, a send first clears the tool's presets instead of appending after the ones
        /// already on it.
        /// </summary>
        private bool _replacePresets;

        public ICommand NavigateToLandingCommand { get; }
        public ICommand SendTargetCommand { get; }
        public ICommand GetToolWorkGroupCommand { get; }
        public ICommand AddPresetCommand { get; }
        public ICommand DuplicatePresetCommand { get; }
        public ICommand DeletePresetCommand { get; }
        public ICommand AddWorkGroupCommand { get; }
        public ICommand DuplicateWorkGroupCommand { get; }
        public ICommand DeleteWorkGroupCommand { get; }
        public ICommand EditWorkGroupCommand { get; }
        public ICommand EditPresetCommand { get; }
        public ICommand SendWorkGroupCommand { get; }
        public ICommand GenerateQRCommand { get; }
        public ICommand CloseToolPresetsCommand { get; }
        public ICommand DeleteToolPresetCommand { get; }
        public ICommand DeleteAllToolPresetsCommand { get; }

        public ICommand SaveToolWorkGroupCommand { get; }

        public RelayCommand MoveUpCommand { get; }
        public RelayCommand MoveDownCommand { get; }

        /// <summary>
        /// An ordinal comparison skips the change notification when the text is the same, which
        /// happens often while the polling loops reset it to empty.
        /// </summary>
        public string ReceivedData
        {
            get => _receivedData;
            set
            {
                if (string.Equals(_receivedData, value, StringComparison.Ordinal)) return;
                _receivedData = value;
                OnPropertyChanged(nameof(ReceivedData));
            }
        }

        /// <summary>
        /// Changing the selected preset turns QR generation on or off, switches the shared buttons
        /// between preset and job actions, and asks the move commands to re-check whether they can
        /// run.
        /// </summary>
        public Preset SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                if (_selectedPreset != value)
                {
                    _selectedPreset = value;
                    OnPropertyChanged(nameof(SelectedPreset));
                    QREnabled = _selectedPreset != null;
                    UpdateAddButtonState();
                    MoveUpCommand.RaiseCanExecuteChanged();
                    MoveDownCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public ObservableCollection<WorkGroup>? WorkGroups
        {
            get => _workGroups;
            set
            {
                if (Equals(_workGroups, value)) return;
                _workGroups = value;
                OnPropertyChanged(nameof(WorkGroups));
            }
        }

        /// <summary>
        /// Picking a job points SelectedPresets at that job's Presets collection, or at null when
        /// no job is picked. It also refreshes the buttons and the empty-job prompt.
        /// </summary>
        public WorkGroup? SelectedWorkGroup
        {
            get => _selectedWorkGroup;
            set
            {
                if (_selectedWorkGroup != value)
                {
                    _selectedWorkGroup = value;
                    OnPropertyChanged(nameof(SelectedWorkGroup));
                    SelectedPresets = _selectedWorkGroup?.Presets;
                    UpdateAddButtonState();
                    CheckForFirstPreset();
                    OnPropertyChanged(nameof(IsWorkGroupSelected));
                }
            }
        }

        public bool IsWorkGroupSelected => SelectedWorkGroup != null;

        public ObservableCollection<Preset>? SelectedPresets
        {
            get => _selectedPresets;
            set
            {
                if (_selectedPresets != value)
                {
                    _selectedPresets = value;
                    OnPropertyChanged(nameof(SelectedPresets));
                }
            }
        }

        public ObservableCollection<Preset>? ToolPresets
        {
            get => _toolPresets;
            set
            {
                if (Equals(_toolPresets, value)) return;
                _toolPresets = value;
                OnPropertyChanged(nameof(ToolPresets));
            }
        }

        public Preset? SelectedToolPreset
        {
            get => _selectedToolPreset;
            set
            {
                if (_selectedToolPreset != value)
                {
                    _selectedToolPreset = value;
                    OnPropertyChanged(nameof(SelectedToolPreset));
                }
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

        /// <summary>
        /// Bound command for the shared Add button. UpdateAddButtonState swaps it between the job
        /// and preset commands, or sets it to null.
        /// </summary>
        public ICommand AddCommand
        {
            get => _addCommand;
            set
            {
                if (Equals(_addCommand, value)) return;
                _addCommand = value;
                OnPropertyChanged(nameof(AddCommand));
            }
        }

        public string AddContent
        {
            get { return _addContent; }
            set
            {
                if (_addContent != value)
                {
                    _addContent = value;
                    OnPropertyChanged(nameof(AddContent));
                }
            }
        }

        public ICommand EditCommand
        {
            get => _editCommand;
            set
            {
                if (Equals(_editCommand, value)) return;
                _editCommand = value;
                OnPropertyChanged(nameof(EditCommand));
            }
        }

        public string EditContent
        {
            get { return _editContent; }
            set
            {
                if (_editContent != value)
                {
                    _editContent = value;
                    OnPropertyChanged(nameof(EditContent));
                }
            }
        }

        public ICommand DuplicateCommand
        {
            get => _duplicateCommand;
            set
            {
                if (Equals(_duplicateCommand, value)) return;
                _duplicateCommand = value;
                OnPropertyChanged(nameof(DuplicateCommand));
            }
        }

        public string DuplicateContent
        {
            get { return _duplicateContent; }
            set
            {
                if (_duplicateContent != value)
                {
                    _duplicateContent = value;
                    OnPropertyChanged(nameof(DuplicateContent));
                }
            }
        }

        public ICommand DeleteCommand
        {
            get => _deleteCommand;
            set
            {
                if (Equals(_deleteCommand, value)) return;
                _deleteCommand = value;
                OnPropertyChanged(nameof(DeleteCommand));
            }
        }

        public string DeleteContent
        {
            get { return _deleteContent; }
            set
            {
                if (_deleteContent != value)
                {
                    _deleteContent = value;
                    OnPropertyChanged(nameof(DeleteContent));
                }
            }
        }

        public bool QREnabled
        {
            get { return qrEnabled; }
            set
            {
                if (qrEnabled != value)
                {
                    qrEnabled = value;
                    OnPropertyChanged(nameof(QREnabled));
                }
            }
        }

        /// <summary>
        /// Raising a change notification lets the view show how many presets the tool holds.
        /// </summary>
        public int ToolPresetCount
        {
            get { return _toolPresetCount; }
            set
            {
                if (_toolPresetCount != value)
                {
                    _toolPresetCount = value;
                    OnPropertyChanged(nameof(ToolPresetCount));
                }
            }
        }

        public Visibility AddButtonVisibility
        {
            get => _addButtonVisibility;
            set
            {
                if (_addButtonVisibility == value) return;
                _addButtonVisibility = value;
                OnPropertyChanged(nameof(AddButtonVisibility));
            }
        }

        public Visibility EditButtonVisibility
        {
            get => _editButtonVisibility;
            set
            {
                if (_editButtonVisibility == value) return;
                _editButtonVisibility = value;
                OnPropertyChanged(nameof(EditButtonVisibility));
            }
        }

        public Visibility DuplicateButtonVisibility
        {
            get => _duplicateButtonVisibility;
            set
            {
                if (_duplicateButtonVisibility == value) return;
                _duplicateButtonVisibility = value;
                OnPropertyChanged(nameof(DuplicateButtonVisibility));
            }
        }

        public Visibility DeleteButtonVisibility
        {
            get => _deleteButtonVisibility;
            set
            {
                if (_deleteButtonVisibility == value) return;
                _deleteButtonVisibility = value;
                OnPropertyChanged(nameof(DeleteButtonVisibility));
            }
        }

        public Visibility AddFirstPresetVisibility
        {
            get => _addFirstPresetVisibility;
            set
            {
                if (_addFirstPresetVisibility == value) return;
                _addFirstPresetVisibility = value;
                OnPropertyChanged(nameof(AddFirstPresetVisibility));
            }
        }

        public Visibility AddFirstPresetGroupVisibility
        {
            get => _addFirstPresetGroupVisibility;
            set
            {
                if (_addFirstPresetGroupVisibility == value) return;
                _addFirstPresetGroupVisibility = value;
                OnPropertyChanged(nameof(AddFirstPresetGroupVisibility));
            }
        }

        public Visibility ToolPresetVisibility
        {
            get => _toolPresetVisibility;
            set
            {
                if (_toolPresetVisibility == value) return;
                _toolPresetVisibility = value;
                OnPropertyChanged(nameof(ToolPresetVisibility));
            }
        }

        public Visibility SendVisibility
        {
            get => _sendVisibility;
            set
            {
                if (_sendVisibility == value) return;
                _sendVisibility = value;
                OnPropertyChanged(nameof(SendVisibility));
            }
        }

        public Visibility SendingVisibility
        {
            get => _sendingVisibility;
            set
            {
                if (_sendingVisibility == value) return;
                _sendingVisibility = value;
                OnPropertyChanged(nameof(SendingVisibility));
            }
        }

        public Visibility ToolPresetButtonVisibility
        {
            get => _toolPresetButtonVisibility;
            set
            {
                if (_toolPresetButtonVisibility == value) return;
                _toolPresetButtonVisibility = value;
                OnPropertyChanged(nameof(ToolPresetButtonVisibility));
            }
        }

        /// <summary>
        /// Bound to the view, and read by both the USB and Bluetooth send paths.
        /// </summary>
        public bool ReplacePresets
        {
            get => _replacePresets;
            set
            {
                if (_replacePresets == value) return;
                _replacePresets = value;
                OnPropertyChanged(nameof(ReplacePresets));
            }
        }

        /// <summary>
        /// Builds the repositories, hooks the serial reply handler, wires all commands, and then
        /// sets the starting visibilities. The job list fills in later, because LoadWorkGroups is
        /// async void and the constructor does not wait for it.
        /// </summary>
        public PresetsViewModel(NavigationStore navigationStore, ISerialPortService serialPortService) : base(serialPortService)
        {
            _serialPortService = serialPortService;


            _context = new DatabaseContext();
            _workGroupRepository = new WorkGroupRepository(_context);
            _userRepository = new UserRepository(_context);

            // Every chunk the serial service receives is appended to ReceivedData, and all the
            // polling loops below depend on that.
            _serialPortService.DataReceived += SerialPortService_DataReceived;


            _wrenchBluetoothConnector = WrenchBluetoothConnector.Instance;
            _wrenchIdentificationManager = new WrenchIdentificationManager();
            _wrenchPresetManager = new WrenchPresetManager();

            _navigateCommand = new NavigateCommand(navigationStore, serialPortService);
            NavigateToLandingCommand = new RelayCommand(() => _navigateCommand.Execute("Landing"));
            GetToolWorkGroupCommand = new RelayCommand(GetToolWorkGroup);
            AddPresetCommand = new RelayCommand(AddPreset);
            EditPresetCommand = new RelayCommand(EditPreset);
            DuplicatePresetCommand = new RelayCommand(DuplicatePreset);
            DeletePresetCommand = new RelayCommand(DeletePreset);
            AddWorkGroupCommand = new RelayCommand(AddWorkGroup);
            EditWorkGroupCommand = new RelayCommand(EditWorkGroup);
            DuplicateWorkGroupCommand = new RelayCommand(DuplicateWorkGroup);
            DeleteWorkGroupCommand = new RelayCommand(DeleteWorkGroup);
            SendWorkGroupCommand = new RelayCommand(SendWorkGroup);
            MoveUpCommand = new RelayCommand(MoveUp, CanMoveUp);
            MoveDownCommand = new RelayCommand(MoveDown, CanMoveDown);
            GenerateQRCommand = new RelayCommand(GenerateQR);
            CloseToolPresetsCommand = new RelayCommand(() => ToolPresetVisibility = Visibility.Collapsed);
            // Deletes the tool slot of the highlighted tool preset, then reads the tool's presets
            // again. With no tool preset highlighted it does nothing.
            DeleteToolPresetCommand = new RelayCommand(() =>
            {
                if (SelectedToolPreset != null) DeletePreset(SelectedToolPreset.PresetNumber);
            });
            // Uses the same delete command as a single preset, but with the number 99.
            // HandlePresetReplacement sends that number too before it sets the count to zero.
            DeleteAllToolPresetsCommand = new RelayCommand(() => DeletePreset(99));
            SaveToolWorkGroupCommand = new RelayCommand(SaveToolWorkGroup);


            // Checked once here, so a connection made later does not update this flag.
            IsConnected = _serialPortService.IsConnected || BluetoothConnectionService.Instance.IsBLEConnected;
            WorkGroups = new ObservableCollection<WorkGroup>();
            ToolPresets = new ObservableCollection<Preset>();
            AddFirstPresetVisibility = Visibility.Collapsed;
            ToolPresetVisibility = Visibility.Collapsed;
            SendVisibility = Visibility.Visible;
            SendingVisibility = Visibility.Hidden;
            ToolPresetButtonVisibility = Visibility.Visible;
            ReplacePresets = false;
            // Waits synchronously for the repository to decide whether to show the
            // create-first-job prompt.
            CheckForFirstPresetGroup();
            LoadWorkGroups();
            ToolPresetCount = 0;
            UpdateAddButtonState();
        }

        /// <summary>
        /// Empties the bound list and refills it from the repository. Between the clear and the
        /// await finishing, the list is empty and any selection bound to it can drop.
        /// </summary>
        private async void LoadWorkGroups()
        {
            WorkGroups.Clear();
            var workGroups = await _workGroupRepository.GetAllWorkGroupsAsync();
            foreach (var workGroup in workGroups)
            {
                WorkGroups.Add(workGroup);
            }
        }

        /// <summary>
        /// Picks one of three button sets. A job with no preset selected gives job actions. Any
        /// selected preset gives preset actions, whether or not a job is selected. Nothing selected
        /// hides the buttons and clears their commands.
        /// </summary>
        private void UpdateAddButtonState()
        {
            if (SelectedWorkGroup != null && SelectedPreset == null)
            {
                AddButtonVisibility = Visibility.Visible;
                EditButtonVisibility = Visibility.Visible;
                DuplicateButtonVisibility = Visibility.Visible;
                DeleteButtonVisibility = Visibility.Visible;

                AddContent = "Create Job";
                EditContent = "Edit Job";
                DuplicateContent = "Duplicate Job";
                DeleteContent = "Delete Job";

                AddCommand = AddWorkGroupCommand;
                EditCommand = EditWorkGroupCommand;
                DuplicateCommand = DuplicateWorkGroupCommand;
                DeleteCommand = DeleteWorkGroupCommand;
            }
            else if (SelectedPreset != null)
            {
                AddButtonVisibility = Visibility.Visible;
                EditButtonVisibility = Visibility.Visible;
                DuplicateButtonVisibility = Visibility.Visible;
                DeleteButtonVisibility = Visibility.Visible;

                AddContent = "Create Preset";
                EditContent = "Edit Preset";
                DuplicateContent = "Duplicate Preset";
                DeleteContent = "Delete Preset";

                AddCommand = AddPresetCommand;
                EditCommand = EditPresetCommand;
                DuplicateCommand = DuplicatePresetCommand;
                DeleteCommand = DeletePresetCommand;
            }
            else
            {
                AddButtonVisibility = Visibility.Collapsed;
                EditButtonVisibility = Visibility.Collapsed;
                DuplicateButtonVisibility = Visibility.Collapsed;
                DeleteButtonVisibility = Visibility.Collapsed;

                AddCommand = null;
                EditCommand = null;
                DuplicateCommand = null;
                DeleteCommand = null;
            }
        }

        /// <summary>
        /// Shows the add-first-preset prompt only when a job is selected and has zero presets.
        /// </summary>
        private void CheckForFirstPreset()
        {
            if (SelectedWorkGroup != null && SelectedWorkGroup.Presets.Count == 0)
            {
                AddFirstPresetVisibility = Visibility.Visible;
            }
            else
            {
                AddFirstPresetVisibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Counts stored jobs by blocking on the async repository call with Result, and shows the
        /// create-first-job prompt when there are none.
        /// </summary>
        private void CheckForFirstPresetGroup()
        {
            if (_workGroupRepository.GetAllWorkGroupsAsync().Result.Count == 0)
            {
                AddFirstPresetGroupVisibility = Visibility.Visible;
            }
            else
            {
                AddFirstPresetGroupVisibility = Visibility.Collapsed;
            }
        }

        

        

        /// <summary>
        /// Reads tool slots 0 to 49 over USB, one request at a time. Each reply that looks like a
        /// full preset is parsed into ToolPresets and counted. The tool preset panel opens only if
        /// at least one preset came back. The read button is hidden while this runs.
        /// </summary>
        private async void GetToolWorkGroup()
        {

            if(_serialPortService == null || !_serialPortService.IsConnected)
            {
                MessageBox.Show("Please connect to a tool via USB.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ToolPresets.Clear();
            ToolPresetCount = 0;
            Preset tempPreset = new Preset();
            // Clears any earlier text so the wait below sees only the reply to this request.
            ReceivedData = string.Empty;
            ToolPresetButtonVisibility = Visibility.Hidden;
            for (int i = 0; i < 50; i++)
            {
                _serialPortService.SendData($"TR:RPRESET:{i}");
                
                // Polls every 10 ms until the reply holds OK, or until EMPTY marks an unused slot.
                // Without either within 5 seconds the read stops.
                DateTime deadline = DateTime.Now.AddSeconds(5);
                while (!ReceivedData.Contains("OK"))
                {
                    await Task.Delay(10); // Wait for response
                    if (ReceivedData.Contains("EMPTY"))
                    {
                        break;
                    }
                    if (DateTime.Now > deadline)
                    {
                        MessageBox.Show("The tool did not answer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        ToolPresetButtonVisibility = Visibility.Visible;
                        return;
                    }
                }
                // Replies of 30 characters or fewer are not parsed, so an EMPTY slot adds nothing
                // to the list or the count.
                if (ReceivedData.Length > 30)
                {
                    tempPreset = ParsePreset(ReceivedData);
                    ToolPresets.Add(tempPreset);
                    ToolPresetCount++;
                }
                // Cleared again so the next slot's wait does not match this slot's OK.
                ReceivedData = string.Empty;
            }
            if (ToolPresets.Count > 0)
            {
                ToolPresetVisibility = Visibility.Visible;
            }
            else
            {
                ToolPresetVisibility = Visibility.Collapsed;
            }
            ToolPresetButtonVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Saves the presets just read from the tool as a new job named "Tool Job", using a new
        /// collection of the ToolPresets as its Presets, so the next read of the tool leaves the job
        /// as it is. It then selects that job, closes the tool panel and opens the job edit dialog.
        /// </summary>
        private void SaveToolWorkGroup()
        {
            WorkGroup tempWorkGroup = new WorkGroup
            {
                Name = "Tool Job",
                Presets = new ObservableCollection<Preset>(ToolPresets)
            };

            WorkGroups.Add(tempWorkGroup);
            _workGroupRepository.AddOrUpdateWorkGroup(tempWorkGroup);
            SelectedWorkGroup = tempWorkGroup;            
            ToolPresetVisibility = Visibility.Collapsed;
            CheckForFirstPresetGroup();
            EditWorkGroup();
        }

        /// <summary>
        /// Creates an empty job named "New Job", stores it and selects it. The edit dialog then
        /// opens at once so the user can rename it.
        /// </summary>
        private void AddWorkGroup()
        {

            WorkGroup tempWorkGroup = new WorkGroup
            {
                Name = "New Job",
                Presets = new ObservableCollection<Preset>()
            };

            WorkGroups.Add(tempWorkGroup);
            _workGroupRepository.AddOrUpdateWorkGroup(tempWorkGroup);
            SelectedWorkGroup = tempWorkGroup;
            CheckForFirstPresetGroup();
            EditWorkGroup();
        }

        /// <summary>
        /// Opens the job edit dialog modally, passing it the selected job and the repository.
        /// Without a selected job it does nothing.
        /// </summary>
        private void EditWorkGroup()
        {
            if(SelectedWorkGroup == null)
            {
                return;
            }
            WorkGroupEditViewModel viewModel = new WorkGroupEditViewModel(SelectedWorkGroup, _workGroupRepository);
            WorkGroupEditView view = new WorkGroupEditView { DataContext = viewModel };
            view.ShowDialog();
        }

        /// <summary>
        /// Opens the preset editor modally with the tool capacity, which ValidatePreset also uses.
        /// After the editor closes, the preset is fetched again by Id and SelectedPresets is
        /// rebuilt as a new collection, so the list shows the edited values.
        /// </summary>
        private void EditPreset()
        {
            if(SelectedPreset == null || SelectedPresets.Count == 0)
            {
                return;
            }
            PresetEditViewModel viewModel = new PresetEditViewModel(SelectedPreset, _workGroupRepository, _userRepository, Capacity);
            PresetEditView view = new PresetEditView { DataContext = viewModel };
            view.ShowDialog();
            // Setting SelectedPreset again also refreshes the buttons and the move commands
            // through its setter.
            SelectedPreset = _workGroupRepository.GetPresetById(SelectedPreset.Id);
            SelectedPresets = new ObservableCollection<Preset>(SelectedPresets);
        }

        /// <summary>
        /// Deletes the selected job only after confirmation; only a No answer stops it. The list is
        /// then reloaded from the repository rather than edited in place.
        /// </summary>
        private void DeleteWorkGroup()
        {
            if (SelectedWorkGroup == null)
            {
                return;
            }
            MessageBoxResult result = MessageBox.Show("Are you sure you want to delete this job?", "Delete Job", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No)
            {
                return;
            }
            _workGroupRepository.DeleteWorkGroup(SelectedWorkGroup);
            LoadWorkGroups();

            CheckForFirstPresetGroup();
        }

        /// <summary>
        /// Stores a new job with the same name as the selected one and its own copy of each of its
        /// presets. It adds the job to the list, then reloads the whole list from the repository.
        /// </summary>
        private void DuplicateWorkGroup()
        {
            if (SelectedWorkGroup == null)
            {
                return;
            }
            WorkGroup tempWorkGroup = new WorkGroup
            {
                Name = SelectedWorkGroup.Name,
                Presets = new ObservableCollection<Preset>(SelectedWorkGroup.Presets.Select(CopyPreset))
            };
            WorkGroups.Add(tempWorkGroup);
            _workGroupRepository.AddOrUpdateWorkGroup(tempWorkGroup);
            OnPropertyChanged(nameof(WorkGroups));
            LoadWorkGroups();
            CheckForFirstPresetGroup();
        }

        /// <summary>
        /// Adds a blank preset to the selected job, up to a limit of 50 per job. It stores the job,
        /// rebuilds the bound list, then selects the stored copy and opens the editor. With 50
        /// presets already, a message is shown and nothing is added.
        /// </summary>
        private void AddPreset()
        {
            if (SelectedWorkGroup == null) 
            {
                return;
            }
            else if(SelectedWorkGroup.Presets.Count >= 50)
            {
                MessageBox.Show("Cannot add more than 50 presets to a job.");
                return;
            }

            AddFirstPresetVisibility = Visibility.Collapsed;

            Preset tempPreset = new Preset();
            SelectedWorkGroup.Presets.Add(tempPreset);
            _workGroupRepository.AddOrUpdateWorkGroup(SelectedWorkGroup);
            SelectedPresets = new ObservableCollection<Preset>(SelectedWorkGroup.Presets);
            // The new preset is looked up by its Id only after the job has been stored through the
            // repository.
            SelectedPreset = _workGroupRepository.GetPresetById(tempPreset.Id);
            EditPreset();
        }

        /// <summary>
        /// Copies the selected preset with CopyPreset into a new preset at the end of the job, under
        /// the same 50-preset limit. The copy is stored and then selected.
        /// </summary>
        private void DuplicatePreset()
        {
            if (SelectedWorkGroup == null || SelectedPreset == null)
            {
                return;
            }
            else if (SelectedWorkGroup.Presets.Count >= 50)
            {
                MessageBox.Show("Cannot add more than 50 presets to a job.");
                return;
            }
            Preset tempPreset = CopyPreset(SelectedPreset);
            SelectedWorkGroup.Presets.Add(tempPreset);
            _workGroupRepository.AddOrUpdateWorkGroup(SelectedWorkGroup);
            SelectedPresets = new ObservableCollection<Preset>(SelectedWorkGroup.Presets);
            SelectedPreset = _workGroupRepository.GetPresetById(tempPreset.Id);
        }

        /// <summary>
        /// A new preset holding every listed setting of the given one. Fields not listed, such as
        /// Id and PresetNumber, keep the new object's defaults.
        /// </summary>
        private static Preset CopyPreset(Preset preset)
        {
            return new Preset
            {
                Name = preset.Name,
                Job = preset.Job,
                User = preset.User,
                Mode = preset.Mode,
                TorqueUnits = preset.TorqueUnits,
                AngleUnits = preset.AngleUnits,
                TorqueTolerance = preset.TorqueTolerance,
                AngleTolerance = preset.AngleTolerance,
                SnugTorque = preset.SnugTorque,
                MinTorque = preset.MinTorque,
                TargetTorque = preset.TargetTorque,
                MaxTorque = preset.MaxTorque,
                MinAngle = preset.MinAngle,
                TargetAngle = preset.TargetAngle,
                MaxAngle = preset.MaxAngle,
                SnugTorqueNm = preset.SnugTorqueNm,
                MinTorqueNm = preset.MinTorqueNm,
                TargetTorqueNm = preset.TargetTorqueNm,
                MaxTorqueNm = preset.MaxTorqueNm,
                MinAngleDeg = preset.MinAngleDeg,
                TargetAngleDeg = preset.TargetAngleDeg,
                MaxAngleDeg = preset.MaxAngleDeg,
                Speed = preset.Speed,
                Count = preset.Count,
                MinSnug = preset.MinSnug,
                MaxSnug = preset.MaxSnug,
                MinSnugNM = preset.MinSnugNM,
                MaxSnugNM = preset.MaxSnugNM,
                Direction = preset.Direction,
                LockMode = preset.LockMode,
                RelaxMode = preset.RelaxMode,
                SafeToStart = preset.SafeToStart
            };
        }

        /// <summary>
        /// Removes the selected preset from the selected job after confirmation, stores the job,
        /// and rebuilds the bound list. If the job is now empty, the first-preset prompt appears
        /// again.
        /// </summary>
        private void DeletePreset()
        {
            if (SelectedPreset == null)
            {
                return;
            }
            MessageBoxResult result = MessageBox.Show("Are you sure you want to delete this preset?", "Delete Preset", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No)
            {
                return;
            }
            SelectedWorkGroup.Presets.Remove(SelectedPreset);
            _workGroupRepository.AddOrUpdateWorkGroup(SelectedWorkGroup);
            CheckForFirstPreset();
            SelectedPresets = new ObservableCollection<Preset>(SelectedWorkGroup.Presets);
        }

        /// <summary>
        /// Sends the selected job to the tool. A Bluetooth connection takes priority: presets go
        /// one by one through the preset manager, and the method returns without touching the USB
        /// path. Otherwise, with a USB connection, presets are checked, converted to text and sent in
        /// chunks over USB. They are numbered after the tool's existing presets unless replacement
        /// cleared the tool first.
        /// </summary>
        private async void SendWorkGroup()
        {
            if (SelectedWorkGroup == null)
            {
                MessageBox.Show("Please select a job to send to the tool.");
                return;
            }

            if(BluetoothConnectionService.Instance.IsBLEConnected)
            {
                int firstSlot = 0;
                if(ReplacePresets)
                {
                    // The loop below waits for the Bluetooth delete-all to finish, and a failure
                    // stops the send.
                    TaskCompletionSource<ErrorCheck> deleted = new TaskCompletionSource<ErrorCheck>();
                    _wrenchPresetManager.DeleteAllPresets(error =>
                    {
                        deleted.TrySetResult(error);
                    });
                    ErrorCheck deleteError = await deleted.Task;
                    if (deleteError.HasError)
                    {
                        MessageBox.Show(deleteError.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    // Without replacement the job goes after the tool's highest occupied slot, so
                    // the presets already on the tool stay.
                    TaskCompletionSource<(List<int>, ErrorCheck)> read = new TaskCompletionSource<(List<int>, ErrorCheck)>();
                    _wrenchPresetManager.ReadAllAvailablePresetIDs((ids, error) => read.TrySetResult((ids, error)));
                    (List<int> usedSlots, ErrorCheck readError) = await read.Task;
                    if (readError.HasError)
                    {
                        MessageBox.Show(readError.Error, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    firstSlot = usedSlots.Count == 0 ? 0 : usedSlots.Max() + 1;
                }
                for (int i = 0; i < SelectedWorkGroup.Presets.Count; i++)
                {
                    Preset temp = SelectedWorkGroup.Presets[i];
                    // Over Bluetooth the slot number is the first free slot plus the preset's index
                    // in the job. The number is set even for presets that are skipped, so the slots
                    // of sent presets keep their job positions, for example 0, 2, 3 when the preset
                    // at index 1 is skipped.
                    temp.PresetNumber = firstSlot + i;                    
                    if (temp.Mode == "TAM" || temp.Mode == "Audit")
                    {
                        MessageBox.Show("Audit or TAM Presents cannot be sent via Bluetooth. Skipping this preset.");
                        continue;
                    }
                    else if(temp.Name == null)
                    {
                        MessageBox.Show("Presets need a name to be send via Bluetooth. Skipping this preset.");
                        continue;
                    }
                    else
                    {
                        // A failed write stops the send and is shown instead of the sent message.
                        ErrorCheck writeError = await SendPresetToToolBLE(temp);
                        if (writeError.HasError)
                        {
                            MessageBox.Show($"{temp.Name}: {writeError.Error}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        // A fixed 3-second pause after each Bluetooth write. A job of 10 sendable
                        // presets takes at least 30 seconds.
                        await Task.Delay(3000);
                    }
                }
                MessageBox.Show("Job Sent to Tool");
                return;
            }
            if (_serialPortService == null || !_serialPortService.IsConnected)
            {
                MessageBox.Show("Please connect to a tool.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The USB path swaps the send button for a sending indicator. Every early return below
            // swaps them back.
            SendVisibility = Visibility.Hidden;
            SendingVisibility = Visibility.Visible;

            if (!await HandlePresetReplacement())
            {
                SendingVisibility = Visibility.Hidden;
                SendVisibility = Visibility.Visible;
                return;
            }

            // The tool holds at most 50 presets. With 45 already on it and a 6-preset job, 51
            // exceeds the limit and nothing is sent.
            if (ToolPresetCount + SelectedWorkGroup.Presets.Count > 50)
            {
                SendingVisibility = Visibility.Hidden;
                SendVisibility = Visibility.Visible;
                MessageBox.Show("Cannot add more than 50 presets to the tool.");
                return;
            }
            foreach (Preset preset in SelectedWorkGroup.Presets)
            {
                if (!ValidatePreset(preset))
                {
                    SendingVisibility = Visibility.Hidden;
                    SendVisibility = Visibility.Visible;
                    return;
                }

                // Presets are numbered from the current tool count. With 3 already on the tool,
                // this job's presets become 3, 4, 5, and so on. If a later preset fails
                // validation, the earlier ones have already been sent and counted.
                preset.PresetNumber = ToolPresetCount;
                preset.Job = SelectedWorkGroup.Name;

                string presetString = ConvertPreset(preset);

                if (!await SendPresetToTool(presetString))
                {
                    SendingVisibility = Visibility.Hidden;
                    SendVisibility = Visibility.Visible;
                    return;
                }

                ToolPresetCount++; // Increment count after each send
            }
            // Sent once after all chunks of all presets, without waiting for a reply.
            _serialPortService.SendData("TR:NPRESET:0");

            SendingVisibility = Visibility.Hidden;
            SendVisibility = Visibility.Visible;
            MessageBox.Show("Job Sent to Tool");
        }

        /// <summary>
        /// Either clears the tool and resets the count, waiting for the OK reply, or counts the
        /// tool's presets if none have been counted yet. It returns false, after telling the user,
        /// when the tool does not answer within 5 seconds, and true otherwise.
        /// </summary>
        private async Task<bool> HandlePresetReplacement()
        {
            if (ReplacePresets)
            {
                ReceivedData = string.Empty;
                _serialPortService.SendData("TR:DPRESET:99");
                DateTime deadline = DateTime.Now.AddSeconds(5);
                while (!ReceivedData.Contains("OK"))
                {
                    if (DateTime.Now > deadline)
                    {
                        MessageBox.Show("The tool did not answer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                    await Task.Delay(10);
                }
                ToolPresetCount = 0;                
            }
            else
            {
                // Update ToolPreset Count
                if (ToolPresetCount == 0)
                {
                    if (!await CountToolPresets())
                    {
                        return false;
                    }
                }

            }
            return true;
        }
        
        /// <summary>
        /// Checks a preset against the tool capacity before a USB send. Target torque must be
        /// within 10% to 100% of capacity, and snug torque within 5% to 100%. With a capacity of
        /// 200, target torque must be 20 to 200 and snug torque 10 to 200. Tolerances below the
        /// minimum are raised on the preset itself.
        /// </summary>
        private bool ValidatePreset(Preset preset)
        {
            double minimumPower = Capacity * 0.1;
            double maxPower = Capacity;

            // A tolerance below its minimum is raised to 2 or 3. A preset with angle tolerance 1
            // and torque tolerance 10 ends up with angle tolerance 2 and torque tolerance 10.
            if (preset.AngleTolerance < 2 || preset.TorqueTolerance < 3)
            {
                preset.AngleTolerance = Math.Max(preset.AngleTolerance, (byte)2);
                preset.TorqueTolerance = Math.Max(preset.TorqueTolerance, (byte)3);
                MessageBox.Show("Tolerances set to minimum: 3% Torque, 2° Angle.");
            }

            // Modes not listed here pass without any range check.
            switch (preset.Mode)
            {
                case "Torque":
                case "Audit":
                case "TAM":
                    // Validate TargetTorque
                    if (preset.TargetTorque > maxPower || preset.TargetTorque < minimumPower)
                    {
                        ShowError($"Target Torque must be between 10% and 100% of tool capacity ({minimumPower} - {maxPower}).");
                        return false;
                    }
                    if (preset.Mode == "Torque then Angle Monitoring" || preset.Mode == "TAM")
                        if (preset.SnugTorque > maxPower || preset.SnugTorque < Capacity * 0.05)
                        {
                            ShowError($"Snug Torque must be between 5% and 100% of tool capacity ({Capacity * 0.05} - {maxPower}).");
                            return false;
                        }
                    break;

                case "Torque then Angle":
                    // Validate SnugTorque
                    if (preset.SnugTorque > maxPower || preset.SnugTorque < Capacity * 0.05)
                    {
                        ShowError($"Snug Torque must be between 5% and 100% of tool capacity ({Capacity * 0.05} - {maxPower}).");
                        return false;
                    }
                    break;

                case "Angle":
                    // No validation needed for Angle mode
                    break;
            }

            return true;
        }

        private void ShowError(string message)
        {
            MessageBox.Show(message, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Splits the preset text into 20-character blocks and sends each one as its own command,
        /// waiting for an OK before sending the next. A 60-character string gives chunkCount 3 and
        /// sends blocks 0, 1 and 2. Without an OK within 5 seconds it tells the user and returns
        /// false.
        /// </summary>
        private async Task<bool> SendPresetToTool(string presetString)
        {
            int chunkCount = presetString.Length / 20;
            for (int i = 0; i < chunkCount; i++)
            {
                string chunk = presetString.Substring(i * 20, 20);               
                // The block index follows a literal 0. Block 2 is sent as TR:SPRESET:02 followed
                // by its 20 characters.
                string command = $"TR:SPRESET:0{i}{chunk}";


                ReceivedData = string.Empty;
                _serialPortService.SendData(command);
                DateTime deadline = DateTime.Now.AddSeconds(5);
                while (!ReceivedData.Contains("OK"))
                {
                    if (DateTime.Now > deadline)
                    {
                        MessageBox.Show("The tool did not answer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                    await Task.Delay(10); //Wait for response
                }

            }
            return true;
        }

        /// <summary>
        /// Converts the preset to the Bluetooth library's preset type and writes it. The task ends
        /// with the write's result when the write finishes.
        /// </summary>
        private Task<ErrorCheck> SendPresetToToolBLE(Preset preset)
        {
            WrenchPreset wrenchPreset = ConvertPresetToWrenchPreset(preset);
            TaskCompletionSource<ErrorCheck> written = new TaskCompletionSource<ErrorCheck>();
            _wrenchPresetManager.WritePreset(error =>
            {
                written.TrySetResult(error);
            }, wrenchPreset);
            return written.Task;
        }

        /// <summary>
        /// Counts filled tool slots 0 to 49 in the same way as GetToolWorkGroup, but it keeps no
        /// preset data. Only replies longer than 30 characters add to ToolPresetCount. Without a
        /// reply within 5 seconds it tells the user, clears the count and returns false.
        /// </summary>
        private async Task<bool> CountToolPresets()
        {
            ReceivedData = string.Empty;
            for (int i = 0; i < 50; i++)
            {
                _serialPortService.SendData($"TR:RPRESET:{i}");

                DateTime deadline = DateTime.Now.AddSeconds(5);
                while (!ReceivedData.Contains("OK"))
                {
                    if (ReceivedData.Contains("EMPTY"))
                    {
                        break;
                    }
                    if (DateTime.Now > deadline)
                    {
                        MessageBox.Show("The tool did not answer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        ToolPresetCount = 0;
                        return false;
                    }
                    await Task.Delay(10);
                }
                if (ReceivedData.Length > 30)
                {
                    ToolPresetCount++;
                }
                ReceivedData = string.Empty;
            }
            return true;
        }

        /// <summary>
        /// Swaps the selected preset with the one above it. At index 2 it moves to 1. The reordered
        /// collection becomes the job's Presets, and the job is stored so the new order is kept.
        /// </summary>
        private void MoveUp()
        {
            int index = SelectedPresets.IndexOf(SelectedPreset);
            if (index > 0)
            {
                SelectedPresets.Move(index, index - 1);
                // Assigning the bound collection back keeps the job and the list on the same
                // object before the job is stored.
                SelectedWorkGroup.Presets = SelectedPresets;
                MoveUpCommand.RaiseCanExecuteChanged();
                MoveDownCommand.RaiseCanExecuteChanged();
                _workGroupRepository.AddOrUpdateWorkGroup(SelectedWorkGroup);
            }
        }

        /// <summary>
        /// False when nothing is selected or the preset is already first, which disables the Move
        /// Up button.
        /// </summary>
        private bool CanMoveUp()
        {
            return SelectedPreset != null && SelectedPresets.IndexOf(SelectedPreset) > 0;
        }

        /// <summary>
        /// Mirrors MoveUp, moving the selected preset one place down. With 4 presets, index 3 is
        /// last and is left in place.
        /// </summary>
        private void MoveDown()
        {
            int index = SelectedPresets.IndexOf(SelectedPreset);
            if (index < SelectedPresets.Count - 1)
            {
                SelectedPresets.Move(index, index + 1);
                SelectedWorkGroup.Presets = SelectedPresets;
                MoveUpCommand.RaiseCanExecuteChanged();
                MoveDownCommand.RaiseCanExecuteChanged();
                _workGroupRepository.AddOrUpdateWorkGroup(SelectedWorkGroup);
            }
        }

        private bool CanMoveDown()
        {
            return SelectedPreset != null && SelectedPresets.IndexOf(SelectedPreset) < SelectedPresets.Count - 1;
        }

        /// <summary>
        /// Opens the QR code dialog modally for the selected preset. Without a selection it does
        /// nothing.
        /// </summary>
        private void GenerateQR()
        {
            if (SelectedPreset == null) return;

            var viewModel = new QRCodeViewModel(SelectedPreset);
            var view = new QRCodeView { DataContext = viewModel };
            view.ShowDialog();
        }

        /// <summary>
        /// Sends a delete for one tool slot and polls every 10 ms until OK appears, or tells the
        /// user after 5 seconds without it. It then starts a fresh read of the tool's presets,
        /// which it does not wait for.
        /// </summary>
        private async void DeletePreset(Int32 presetNumber)
        {
            ReceivedData = string.Empty;
            _serialPortService.SendData($"TR:DPRESET:{presetNumber}");
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (!ReceivedData.Contains("OK"))
            {
                if (DateTime.Now > deadline)
                {
                    MessageBox.Show("The tool did not answer.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                await Task.Delay(10); // Wait for response
            }
            GetToolWorkGroup();
        }

        /// <summary>
        /// Appends rather than replaces, because one reply can arrive over several events. The
        /// waits look for OK or EMPTY anywhere in the combined text.
        /// </summary>
        private void SerialPortService_DataReceived(object? sender, string data)
        {
            ReceivedData += data;
        }

    }
}
