/*
 * Edits one Preset object in place and writes it through the work-group repository when the user
 * saves. The constructor fills in missing preset values, builds the option lists for the pickers
 * and calls CheckMode, which shows or collapses the torque, angle, tolerance and snug fields and
 * sets their labels for the current mode. SaveChanges checks the tolerances and, when a capacity
 * is known, the torques against 10–100% of it. It then upper-cases the text fields and has
 * AddPresetValues derive the min/max limits and the Nm and Deg fields. Finally it saves and closes
 * the window whose DataContext is this view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ToolSync.Commands;
using ToolSync.Data;
using ToolSync.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ToolSync.ViewModels
{
    public class PresetEditViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Used only in SaveChanges, to write the finished preset; this class never reads from it.
        /// </summary>
        private readonly WorkGroupRepository _workGroupRepository;
        /// <summary>
        /// Used once, by LoadUsersAsync, to fetch the names for the user picker.
        /// </summary>
        private readonly UserRepository _userRepository;
        private ObservableCollection<string> _savedJobs;
        private Preset _preset;
        private List<string> _users = new List<string>();
        /// <summary>
        /// Tool capacity given by the caller. Zero turns off every capacity range check in
        /// SaveChanges; with 200 the allowed torque range is 20 to 200.
        /// </summary>
        private int _capacity;
        private List<string> _modes;
        /// <summary>
        /// Kept in step by the Mode setter. CheckMode switches on Preset.Mode, not on this field,
        /// so the layout follows the preset.
        /// </summary>
        private string _selectedMode;
        /// <summary>
        /// Label texts for the two target fields, chosen by CheckMode. "Angle" mode relabels the
        /// torque field as a limit and "Audit" relabels the angle field.
        /// </summary>
        private string _targetTorqueContent;
        private string _targetAngleContent;
        private List<string> _torqueUnits;
        private List<string> _angleUnits;
        private List<string> _directions;
        private List<string> _lockModes;
        private List<string> _relaxModes;
        /// <summary>
        /// CheckMode always sets the seven visibility fields as a full set for each mode, so none
        /// keeps a value from an earlier mode.
        /// </summary>
        private Visibility _torqueUnitsVisibility;
        private Visibility _torqueToleranceVisibilty;
        private Visibility _torqueVisibility;
        private Visibility _angleUnitsVisibility;
        private Visibility _angleToleranceVisibility;
        private Visibility _angleVisibility;
        private Visibility _snugVisibility;
        /// <summary>
        /// Text for the chosen lock level, filled only by OnLockChanged; it stays null until that
        /// command first runs.
        /// </summary>
        private string _lockDescription;

        public ICommand SaveCommand { get; }
        public ICommand CloseWindowCommand { get; }
        public ICommand OnLockChangedCommand { get; }
        /// <summary>
        /// ObservableCollection compares by reference here. Assigning the same collection raises
        /// nothing, while a new collection with equal items does.
        /// </summary>
        public ObservableCollection<string> SavedJobs
        {
            get => _savedJobs;
            set
            {
                if (!Equals(_savedJobs, value))
                {
                    _savedJobs = value;
                    OnPropertyChanged(nameof(SavedJobs));
                }
            }
        }
        /// <summary>
        /// Also raises Mode, because Mode reads straight from the preset and would otherwise show
        /// the old value. It does not call CheckMode, so the visibilities stay as they were until
        /// Mode or SelectedMode changes.
        /// </summary>
        public Preset Preset
        {
            get
            {
                return _preset;
            }
            set
            {
                if(_preset != value)
                {
                    _preset = value;
                    OnPropertyChanged(nameof(Mode));
                    OnPropertyChanged(nameof(Preset));
                }
            }
        }
        /// <summary>
        /// Like the other List properties, change notice fires only when a new list is assigned.
        /// Calling Add on the current list, as the constructor does for the default user, raises
        /// nothing.
        /// </summary>
        public List<string> Users
        {
            get
            {
                return _users;
            }
            set
            {
                if (_users != value)
                {
                    _users = value;
                    OnPropertyChanged(nameof(Users));
                }
            }
        }
        public int Capacity
        {
            get
            {
                return _capacity;
            }
            set
            {
                if (_capacity != value)
                {
                    _capacity = value;
                    OnPropertyChanged(nameof(Capacity));
                }
            }
        }
        public List<string> Modes
        {
            get
            {
                return _modes;
            }
            set
            {
                if (_modes != value)
                {
                    _modes = value;
                    OnPropertyChanged(nameof(Modes));
                }
            }
        }
        /// <summary>
        /// Assigning a different string reruns CheckMode; assigning the same string does nothing.
        /// </summary>
        public string SelectedMode
        {
            get
            {
                return _selectedMode;
            }
            set
            {
                if (_selectedMode != value)
                {
                    _selectedMode = value;
                    OnPropertyChanged(nameof(SelectedMode));
                    CheckMode();
                }
            }
        }
        /// <summary>
        /// Writes the mode onto the preset itself and pushes it into SelectedMode, whose setter
        /// runs CheckMode, so a mode change here re-lays out the form. Reading or writing needs a
        /// non-null Preset.
        /// </summary>
        public string Mode
        {
            get
            {
                return Preset.Mode;
            }
            set
            {
                if(Preset.Mode != value)
                {
                    Preset.Mode = value;
                    SelectedMode = value;
                    OnPropertyChanged(nameof(Mode));
                }
            }
        }
        public string TargetTorqueContent
        {
            get
            {
                return _targetTorqueContent;
            }
            set
            {
                if (_targetTorqueContent != value)
                {
                    _targetTorqueContent = value;
                    OnPropertyChanged(nameof(TargetTorqueContent));
                }
            }
        }
        public string TargetAngleContent
        {
            get
            {
                return _targetAngleContent;
            }
            set
            {
                if (_targetAngleContent != value)
                {
                    _targetAngleContent = value;
                    OnPropertyChanged(nameof(TargetAngleContent));
                }
            }
        }
        public List<string> TorqueUnits
        {
            get
            {
                return _torqueUnits;
            }
            set
            {
                if (_torqueUnits != value)
                {
                    _torqueUnits = value;
                    OnPropertyChanged(nameof(TorqueUnits));
                }
            }
        }
        /// <summary>
        /// Replaced with a new list on every CheckMode call; only "Angle" mode offers "Turns".
        /// </summary>
        public List<string> AngleUnits
        {
            get
            {
                return _angleUnits;
            }
            set
            {
                if (_angleUnits != value)
                {
                    _angleUnits = value;
                    OnPropertyChanged(nameof(AngleUnits));
                }
            }
        }
        public List<string> Directions
        {
            get
            {
                return _directions;
            }
            set
            {
                if (_directions != value)
                {
                    _directions = value;
                    OnPropertyChanged(nameof(Directions));
                }
            }
        }
        public List<string> LockModes
        {
            get
            {
                return _lockModes;
            }
            set
            {
                if (_lockModes != value)
                {
                    _lockModes = value;
                    OnPropertyChanged(nameof(LockModes));
                }
            }
        }
        public List<string> RelaxModes
        {
            get 
            {
                return _relaxModes;
            }
            set
            {
                if (_relaxModes != value)
                {
                    _relaxModes = value;
                    OnPropertyChanged(nameof(RelaxModes));
                }
            }
        }
        public Visibility TorqueUnitsVisibility
        {
            get
            {
                return _torqueUnitsVisibility;
            }
            set
            {
                if (_torqueUnitsVisibility != value)
                {
                    _torqueUnitsVisibility = value;
                    OnPropertyChanged(nameof(TorqueUnitsVisibility));
                }
            }
        }
        public Visibility TorqueToleranceVisibility
        {
            get
            {
                return _torqueToleranceVisibilty;
            }
            set
            {
                if (_torqueToleranceVisibilty != value)
                {
                    _torqueToleranceVisibilty = value;
                    OnPropertyChanged(nameof(TorqueToleranceVisibility));
                }
            }
        }
        public Visibility TorqueVisibility
        {
            get
            {
                return _torqueVisibility;
            }
            set
            {
                if (_torqueVisibility != value)
                {
                    _torqueVisibility = value;
                    OnPropertyChanged(nameof(TorqueVisibility));
                }
            }
        }
        public Visibility AngleUnitsVisibility
        {
            get
            {
                return _angleUnitsVisibility;
            }
            set
            {
                if (_angleUnitsVisibility != value)
                {
                    _angleUnitsVisibility = value;
                    OnPropertyChanged(nameof(AngleUnitsVisibility));
                }
            }
        }
        public Visibility AngleToleranceVisibility
        {
            get
            {
                return _angleToleranceVisibility;
            }
            set
            {
                if (_angleToleranceVisibility != value)
                {
                    _angleToleranceVisibility = value;
                    OnPropertyChanged(nameof(AngleToleranceVisibility));
                }
            }
        }
        public Visibility AngleVisibility
        {
            get
            {
                return _angleVisibility;
            }
            set
            {
                if (_angleVisibility != value)
                {
                    _angleVisibility = value;
                    OnPropertyChanged(nameof(AngleVisibility));
                }
            }
        }
        public Visibility SnugVisibility
        {
            get
            {
                return _snugVisibility;
            }
            set
            {
                if (_snugVisibility != value)
                {
                    _snugVisibility = value;
                    OnPropertyChanged(nameof(SnugVisibility));
                }
            }
        }
        public string LockDescription
        {
            get
            {
                return _lockDescription;
            }
            set
            {
                if (_lockDescription != value)
                {
                    _lockDescription = value;
                    OnPropertyChanged(nameof(LockDescription));
                }
            }
        }

        /// <summary>
        /// Defaults are written into the passed preset object itself, so the caller's object is
        /// changed even if the window is closed without saving.
        /// </summary>
        public PresetEditViewModel(Preset preset, WorkGroupRepository workGroupRepository, UserRepository userRepository, int capacity)
        {
            _preset = preset;
            _workGroupRepository = workGroupRepository;
            _userRepository = userRepository;

            // A value of 0 here later disables all capacity checks in SaveChanges.
            Capacity = capacity;

            SaveCommand = new RelayCommand(SaveChanges, null);
            CloseWindowCommand = new RelayCommand(CloseWindow, null);
            OnLockChangedCommand = new RelayCommand(OnLockChanged, null);

            // Zero counts as unset and becomes 3 (percent) and 2 (degrees). These are the lowest
            // values SaveChanges accepts, so a new preset can be saved without touching the
            // tolerances.
            if (_preset.TorqueTolerance == 0)
            {
                _preset.TorqueTolerance = 3;
            }
            if (_preset.AngleTolerance == 0)
            {
                _preset.AngleTolerance = 2;
            }

            // Each null text field gets the first entry of its option list. Mode must be non-null
            // before CheckMode runs, or CheckMode would take its default case and collapse every
            // field.
            _preset.AngleUnits = _preset.AngleUnits ?? "Degrees";
            _preset.TorqueUnits = _preset.TorqueUnits ?? "N⋅m";
            _preset.Mode = _preset.Mode ?? "Torque";
            _preset.Direction = _preset.Direction ?? "CW";

            // The call is not awaited. The constructor goes straight on, and LoadUsersAsync
            // assigns Users later, when its query completes, keeping the entry added below.
            LoadUsersAsync();
            // Only the username of this object is used. It becomes an entry in the user list and
            // the preset's user when none is set.
            User defaultUser = new User
            {
                Username = "All",
                Password = "00000"
            };
            Users.Add(defaultUser.Username);
            Preset.User = Preset.User ?? defaultUser.Username;

            // The finished list has five entries: these three, then "TAM" and "Audit".
            Modes = new List<string>
            {
                "Torque",
                "Torque then Angle",
                "Angle"
            };
            List<string> monitoringModes = new List<string>
            {
                "TAM",
                "Audit"
            };
            Modes.AddRange(monitoringModes);

            TorqueUnits = new List<string>
            {
                "N⋅m",
                "ft⋅lbs",
                "lbf⋅ft",
                "kgf⋅m"
            };

            Directions = new List<string>
            {
                "CW",
                "CCW",
                "Both"
            };

            // OnLockChanged describes LockMode values 0 to 3, one for each of these four entries.
            LockModes = new List<string>
            {
                "No Lock",
                "Lock Screen",
                "Lock Preset",
                "Lock Tool"
            };

            RelaxModes = new List<string>
            {
                "Off",
                "On"
            };

            // Runs last, so the layout is worked out from the already defaulted Preset.Mode.
            CheckMode();
        }

        /// <summary>
        /// Maps each returned User to its Username, followed by the entries already in Users, such
        /// as the default user. A null result adds no names.
        /// </summary>
        private async void LoadUsersAsync()
        {
            List<User> users = await _userRepository.GetAllUsersAsync();
            Users = (users?.Select(u => u.Username) ?? Enumerable.Empty<string>()).Concat(Users).ToList();
        }

        /// <summary>
        /// Every case sets all seven visibilities, both labels and the angle unit list. For
        /// example, "Torque then Angle" collapses the torque target but keeps the torque units,
        /// both tolerances and snug visible. "Angle" hides the torque tolerance and labels torque
        /// as a limit.
        /// </summary>
        private void CheckMode()
        {
            switch (Mode)
            {
                case "Torque":
                    TorqueVisibility = Visibility.Visible;
                    TorqueUnitsVisibility = Visibility.Visible;
                    TorqueToleranceVisibility = Visibility.Visible;
                    AngleVisibility = Visibility.Collapsed;
                    AngleUnitsVisibility = Visibility.Collapsed;
                    AngleToleranceVisibility = Visibility.Collapsed;
                    SnugVisibility = Visibility.Collapsed;
                    TargetTorqueContent = "Torque Target";
                    TargetAngleContent = "Angle Target";
                    AngleUnits = new List<string> { "Degrees" };
                    break;
                // The only mode that hides the torque target field while showing the snug field
                // and both tolerances.
                case "Torque then Angle":
                    TorqueVisibility = Visibility.Collapsed;
                    TorqueUnitsVisibility = Visibility.Visible;
                    TorqueToleranceVisibility = Visibility.Visible;
                    AngleVisibility = Visibility.Visible;
                    AngleUnitsVisibility = Visibility.Visible;
                    AngleToleranceVisibility = Visibility.Visible;
                    SnugVisibility = Visibility.Visible;
                    TargetTorqueContent = "Torque Target";
                    TargetAngleContent = "Angle Target";
                    AngleUnits = new List<string> { "Degrees" };
                    break;
                // Shows the angle field without its tolerance and labels it as a limit rather than
                // a target.
                case "Audit":
                    TorqueVisibility = Visibility.Visible;
                    TorqueUnitsVisibility = Visibility.Visible;
                    TorqueToleranceVisibility = Visibility.Visible;
                    AngleVisibility = Visibility.Visible;
                    AngleUnitsVisibility = Visibility.Visible;
                    AngleToleranceVisibility = Visibility.Collapsed;
                    SnugVisibility = Visibility.Collapsed;
                    TargetTorqueContent = "Torque Target";
                    TargetAngleContent = "Angle Limit";
                    AngleUnits = new List<string> { "Degrees" };
                    break;
                case "TAM":
                    TorqueVisibility = Visibility.Visible;
                    TorqueUnitsVisibility = Visibility.Visible;
                    TorqueToleranceVisibility = Visibility.Visible;
                    AngleVisibility = Visibility.Visible;
                    AngleUnitsVisibility = Visibility.Visible;
                    AngleToleranceVisibility = Visibility.Visible;
                    SnugVisibility = Visibility.Visible;
                    TargetTorqueContent = "Torque Target";
                    TargetAngleContent = "Angle Target";
                    AngleUnits = new List<string> { "Degrees" };
                    break;
                // The only mode that offers "Turns"; torque is shown as a limit with no tolerance.
                case "Angle":
                    TorqueVisibility = Visibility.Visible;
                    TorqueUnitsVisibility = Visibility.Visible;
                    TorqueToleranceVisibility = Visibility.Collapsed;
                    AngleVisibility = Visibility.Visible;
                    AngleUnitsVisibility = Visibility.Visible;
                    AngleToleranceVisibility = Visibility.Visible;
                    SnugVisibility = Visibility.Collapsed;
                    TargetTorqueContent = "Torque Limit";
                    TargetAngleContent = "Angle Target";
                    AngleUnits = new List<string> { "Degrees", "Turns" };
                    break;
                // Reached for a null mode or any mode not in the cases above; every field is
                // hidden.
                default:
                    TorqueVisibility = Visibility.Collapsed;
                    TorqueUnitsVisibility = Visibility.Collapsed;
                    TorqueToleranceVisibility = Visibility.Collapsed;
                    AngleVisibility = Visibility.Collapsed;
                    AngleUnitsVisibility = Visibility.Collapsed;
                    AngleToleranceVisibility = Visibility.Collapsed;
                    SnugVisibility = Visibility.Collapsed;
                    TargetTorqueContent = "Torque Target";
                    TargetAngleContent = "Angle Target";
                    AngleUnits = new List<string> { "Degrees" };
                    break;
            }
        }
        /// <summary>
        /// Each failed check shows a message box and returns before anything is upper-cased,
        /// derived or saved, so the window stays open. The checks run in order, so only the first
        /// failure is reported.
        /// </summary>
        private void SaveChanges()
        {
            if(Preset.TorqueTolerance < 3)
            {
                MessageBox.Show("Torque Tolerance must be 3% or more.");
                return;
            }
            if (Preset.AngleTolerance < 2)
            {
                MessageBox.Show("Angle Tolerance must be 2 degrees or more.");
                return;
            }
            // The comparisons are strict, so both ends of the range pass. With capacity 200,
            // values of 20 and 200 are accepted, while 19 and 201 are rejected. The Angle mode check
            // needs no capacity, so it runs with capacity 0 too.
            if(Capacity != 0 || Preset.Mode == "Angle")
            {
                switch (Preset.Mode)
                {
                    case "Torque":
                    case "Audit":
                    case "Valve":
                    case "Torque then Angle Monitoring":
                    case "TAM":
                        if (Preset.TargetTorque > Capacity || Preset.TargetTorque < (Capacity * 0.1))
                        {
                            MessageBox.Show($"Target Torque must be between 10% and 100% of tool capacity ({Capacity * 0.1} - {Capacity}).");
                            return;
                        }
                        // For TAM the snug torque must also fall within the same range; plain
                        // Torque and Audit skip this check.
                        if((Preset.Mode == "Torque then Angle Monitoring" || Preset.Mode == "TAM") && (Preset.SnugTorque > Capacity || Preset.SnugTorque < (Capacity * 0.1)))
                        {
                            MessageBox.Show($"Snug Torque must be between 10% and 100% of tool capacity ({Capacity * 0.1} - {Capacity}).");
                            return;
                        }
                        break;
                    case "Torque then Angle":
                        // In this mode only the snug torque is range-checked; the target torque is
                        // not.
                        if (Preset.SnugTorque > Capacity || Preset.SnugTorque < (Capacity * 0.1))
                        {
                            MessageBox.Show($"Snug Torque must be between 10% and 100% of tool capacity ({Capacity * 0.1} - {Capacity}).");
                            return;
                        }
                        break;
                    case "Angle":
                        // Applies only when the units are "Degrees", so turn values skip it. A
                        // value of exactly 3 passes because the test is less-than.
                        if (Preset.TargetAngle < 3 && Preset.AngleUnits == "Degrees")
                        {
                            MessageBox.Show("Target Angle must be greater than 3 degrees.");
                            return;
                        }
                        break;
                    default:
                        break;
                }
            }

            // Runs after validation and before the derived values are computed; null fields stay
            // null. A user of "All" is stored as "ALL".
            if (Preset.Name != null)
                Preset.Name = Preset.Name.ToUpper();
            if (Preset.Job != null)
                Preset.Job = Preset.Job.ToUpper();
            if (Preset.User != null)
                Preset.User = Preset.User.ToUpper();
            // Computed right before the write, so the stored limits and Nm/Deg fields match the
            // edited targets.
            AddPresetValues(Preset);
            _workGroupRepository.AddOrUpdatePreset(Preset);
            // Reached only after AddOrUpdatePreset returns without throwing.
            CloseWindow();
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke and closes the one window bound to this
        /// view model. No match does nothing; more than one match makes SingleOrDefault throw.
        /// </summary>
        private void CloseWindow()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var window = Application.Current.Windows.OfType<Window>().SingleOrDefault(w => w.DataContext == this);
                window?.Close();
            });
        }

        /// <summary>
        /// Torque tolerance is a percentage and uses integer arithmetic. Target 100 at 3% gives
        /// 97–103, but target 50 gives 150/100 = 1, so 49–51. Angle tolerance is a plain number of
        /// degrees. Counted is reset to 0 on every save.
        /// </summary>
        private void AddPresetValues(Preset preset)
        {
            preset.MinTorque = preset.TargetTorque - (preset.TargetTorque * preset.TorqueTolerance / 100);
            preset.MaxTorque = preset.TargetTorque + (preset.TargetTorque * preset.TorqueTolerance / 100);
            // Snug band in the entered unit, truncated the same way: snug 40 at 3% gives 120/100 =
            // 1.
            int offsetN = preset.SnugTorque * preset.TorqueTolerance / 100;
            preset.Counted = 0;

            // A unit other than these four leaves every Nm and snug field at its previous value.
            switch (preset.TorqueUnits)
            {
                // Values are copied unchanged; snug 40 with offset 1 gives a snug band of 39–41.
                case "N⋅m":
                    preset.SnugTorqueNm = preset.SnugTorque;
                    preset.TargetTorqueNm = preset.TargetTorque;
                    preset.MinTorqueNm = preset.MinTorque;
                    preset.MaxTorqueNm = preset.MaxTorque;
                    preset.MinSnug = preset.SnugTorque - offsetN;
                    preset.MaxSnug = preset.SnugTorque + offsetN;
                    preset.MinSnugNM = preset.MinSnug;
                    preset.MaxSnugNM = preset.MaxSnug;
                    break;
                // Each value is multiplied by 1.35582 and truncated by the int cast. Target 100
                // gives 135, min 97 gives 131 and max 103 gives 139. MinSnug/MaxSnug apply offsetN
                // to SnugTorque in the entered unit, and MinSnugNM/MaxSnugNM convert them. Snug 40
                // with offset 1 gives SnugTorqueNm 54, MinSnug 39, MaxSnug 41, MinSnugNM 52 and
                // MaxSnugNM 55.
                case "ft⋅lbs":
                    preset.TargetTorqueNm = (int)(preset.TargetTorque * 1.35582f);
                    preset.SnugTorqueNm = (int)(preset.SnugTorque * 1.35582f);
                    preset.MinTorqueNm = (int)(preset.MinTorque * 1.35582f);
                    preset.MaxTorqueNm = (int)(preset.MaxTorque * 1.35582f);
                    preset.MinSnug = preset.SnugTorque - offsetN;
                    preset.MaxSnug = preset.SnugTorque + offsetN;
                    preset.MinSnugNM = (int)(preset.MinSnug * 1.35582f);
                    preset.MaxSnugNM = (int)(preset.MaxSnug * 1.35582f);
                    break;
                // Same factor and same steps as the ft⋅lbs case.
                case "lbf⋅ft":
                    preset.TargetTorqueNm = (int)(preset.TargetTorque * 1.35582f);
                    preset.SnugTorqueNm = (int)(preset.SnugTorque * 1.35582f);
                    preset.MinTorqueNm = (int)(preset.MinTorque * 1.35582f);
                    preset.MaxTorqueNm = (int)(preset.MaxTorque * 1.35582f);
                    preset.MinSnug = preset.SnugTorque - offsetN;
                    preset.MaxSnug = preset.SnugTorque + offsetN;
                    preset.MinSnugNM = (int)(preset.MinSnug * 1.35582f);
                    preset.MaxSnugNM = (int)(preset.MaxSnug * 1.35582f);
                    break;
                // Factor 9.80665. Small targets lose their tolerance first: target 10 at 3% gives
                // 30/100 = 0, so min, target and max are all 10 and each converts to 98.
                case "kgf⋅m":
                    preset.TargetTorqueNm = (int)(preset.TargetTorque * 9.80665f);
                    preset.SnugTorqueNm = (int)(preset.SnugTorque * 9.80665f);
                    preset.MinTorqueNm = (int)(preset.MinTorque * 9.80665f);
                    preset.MaxTorqueNm = (int)(preset.MaxTorque * 9.80665f);
                    preset.MinSnug = preset.SnugTorque - offsetN;
                    preset.MaxSnug = preset.SnugTorque + offsetN;
                    preset.MinSnugNM = (int)(preset.MinSnug * 9.80665f);
                    preset.MaxSnugNM = (int)(preset.MaxSnug * 9.80665f);
                    break;
            }

            // Any unit other than "Degrees" is handled as turns.
            if (preset.AngleUnits == "Degrees")
            {
                // The minimum is clamped at 0: target 1 with tolerance 2 gives min 0 and max 3.
                preset.MinAngle = Math.Max(0f, preset.TargetAngle - preset.AngleTolerance);
                preset.MaxAngle = preset.TargetAngle + preset.AngleTolerance;
                preset.MinAngleDeg = preset.MinAngle;
                preset.TargetAngleDeg = preset.TargetAngle;
                preset.MaxAngleDeg = preset.MaxAngle;
            }
            else
            {
                // For turns the tolerance is still applied in degrees. 0.5 turn becomes 180°, the
                // band is 178–182°, and MinAngle/MaxAngle come back as about 0.4944 and 0.5056
                // turns.
                preset.TargetAngleDeg = preset.TargetAngle * 360f;
                preset.MinAngleDeg = Math.Max(0f, preset.TargetAngleDeg - preset.AngleTolerance);
                preset.MinAngle = Math.Max(0f, preset.MinAngleDeg / 360f);
                preset.MaxAngleDeg = preset.TargetAngleDeg + preset.AngleTolerance;
                preset.MaxAngle = preset.MaxAngleDeg / 360f;
            }
        }

        /// <summary>
        /// Runs from OnLockChangedCommand and reads Preset.LockMode. Values outside 0 to 3 leave
        /// the previous description in place.
        /// </summary>
        private void OnLockChanged()
        {
            switch (Preset.LockMode)
            {
                case 0:
                    LockDescription = "No restrictions, full access.";
                    break;
                case 1:
                    LockDescription = "Home screen locked; user can change presets, units, and reset count.";
                    break;
                case 2:
                    LockDescription = "Home screen locked; user can use the current preset only.";
                    break;
                case 3:
                    LockDescription = "Home screen locked; trigger functionality disabled.";
                    break;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every setter above calls this only when its value actually changes, passing its own
        /// property name.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
