/*
 * Drives the main screen: it loads the signed-in user's name, the store list and the saved
 * settings, then keeps the chosen store, print location, flatbed scanner, receipt printer and
 * label printer in step with the store service, the hardware service and stored settings. Each
 * bound property setter goes through a matching On...Changed method that stores the value and
 * raises a change notice; for selections it also hands the choice to a service and saves it.
 * Status text, device refreshes and scan start and stop travel as Prism events that this class
 * both publishes and handles itself. Switching from one store to another needs a confirmation
 * step, and a test scan pauses device and job polling and pins the shell window until it ends.
 */
using Microsoft.Extensions.Logging;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TaldaTra.Helpers;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models;
using TaldaTra.Logic.Models.Devices;
using TaldaTra.Shared.EventArgs;
using TaldaTra.ViewModels.Base;
using TaldaTra.Views.Shell;
namespace TaldaTra.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private readonly IUserService _userService;
        private readonly IStoreService _storeService;
        private readonly IHardwareService _hardwareService;
        private readonly ILogger<MainViewModel> _logger;
        private readonly IEventAggregator _eventAggregator;
        private readonly IStorageService _storage;
        private readonly IAuthService _authService;
        private readonly ILorveTraClient _lorveTraClient;
        private readonly IUpdateService _updateService;
        private readonly ShellWindow _shellWindow;
        private readonly LogGenerator _logGenerator;
        private readonly EllipsisAnimator _ellipsisAnimator;
        /// <summary>
        /// Backing fields for the bound properties below; most are written only through their
        /// On...Changed methods, except during InitializeViewSettings.
        /// </summary>
        private Visibility _contentVisibility;
        private Visibility _progressBarVisibility;
        private string _fullName;
        private ObservableCollection<PellenixStore> _stores;
        private ObservableCollection<PellenixLocation> _locations;
        private PellenixStore _selectedStore;
        private PellenixLocation _selectedLocation;
        private List<IFlatbedScanner> _flatbedScanners;
        private IFlatbedScanner _selectedFlatbedScanner;
        private List<ReceiptPrinter> _receiptPrinters;
        private ReceiptPrinter _selectedReceiptPrinter;
        private List<LabelPrinter> _labelPrinters;
        private LabelPrinter _selectedLabelPrinter;
        private bool _isPopupOpen;
        private string _statusMessage;
        private bool _storeControlEnabled;
        private bool _printLocationControlEnabled;
        private bool _flatbedScannerControlEnabled;
        private bool _receiptPrinterControlEnabled;
        private bool _labelPrinterControlEnabled;
        /// <summary>
        /// Nullable so a missing UILock setting can be told apart from false; the ComboBoxEnabled
        /// getter turns null into true.
        /// </summary>
        private bool? _comboBoxEnabled;
        private bool _storeChangeConfirmationIsOpen;
        private bool _isScanInProgress;
        /// <summary>
        /// The store picked in the combo box while a confirmation is pending;
        /// OnSelectedStoreChanged lets a value with this Id through without asking again.
        /// </summary>
        private PellenixStore _newStoreSelection;
        private string _pinIcon;
        /// <summary>
        /// Saved shell pin state, restored after a store-change confirmation or a scan; both flows
        /// share this one field, each saving it before forcing the window pinned.
        /// </summary>
        private bool _pin;
        private string _lockIcon;
        /// <summary>
        /// Scanner selected when the last scan started; kept so it survives device list refreshes
        /// during and after the scan.
        /// </summary>
        private IFlatbedScanner _tempSelectedFlatbedScanner;

        public MainViewModel(
            ILogger<MainViewModel> logger,
            IUserService userService,
            IStoreService storeService,
            IEventAggregator eventAggregator,
            IStorageService storage,
            IHardwareService hardwareService,
            IAuthService authService,
            ILorveTraClient lorveTraClient,
            IUpdateService updateService)
            : base(logger, "Main")
        {
            _logger = logger;
            _userService = userService;
            _storeService = storeService;
            _storage = storage;
            _eventAggregator = eventAggregator;
            _hardwareService = hardwareService;
            _authService = authService;
            _lorveTraClient = lorveTraClient;
            _updateService = updateService;

            // Commands are created before the Initialize calls, so they exist before any binding
            // can reach them.
            ToggleMenuCommand = new RelayCommand(ToggleMenu);
            LogoutCommand = new RelayCommand(Logout);
            ClearSelectedStoreCommand = new RelayCommand(ClearSelectedStore);
            ClearSelectedLocationCommand = new RelayCommand(ClearSelectedLocation);
            ClearSelectedFlatbedScannerCommand = new RelayCommand(ClearSelectedFlatbedScanner);
            ClearSelectedReceiptPrinterCommand = new RelayCommand(ClearSelectedReceiptPrinter);
            ClearSelectedLabelPrinterCommand = new RelayCommand(ClearSelectedLabelPrinter);
            ToggleLockAllFieldsCommand = new RelayCommand(ToggleLockAllFields);
            StoreChangeConfirmationOKCommand = new RelayCommand(StoreChangeConfirmationOK);
            StoreChangeConfirmationCancelCommand = new RelayCommand(StoreChangeConfirmationCancel);
            GenerateLogsCommand = new RelayCommand(GenerateLogs);
            TestScanCommand = new RelayCommand(TestScan);
            TestReceiptPrintCommand = new RelayCommand(TestReceiptPrint);
            TestLabelPrintCommand = new RelayCommand(TestLabelPrint);
            TogglePinCommand = new RelayCommand(TogglePin);
            RefreshLocationsCommand = new RelayCommand(RefreshLocations);

            // The main window must be a ShellWindow or this cast throws; it is read here because
            // InitializeViewSettings reads its Pin value right after.
            _shellWindow = (ShellWindow)Application.Current.MainWindow;
            _logGenerator = new LogGenerator();
            _ellipsisAnimator = new EllipsisAnimator(UpdateStatusMessage);

            // Order matters: the scanner list must exist and the event handlers must be subscribed
            // before polling starts and devices are first read.
            InitializeCollections();
            InitializeEventSubscriptions();
            InitializeViewSettings();
            InitializeHardwareServices();
            // SignIn is published with no payload once the main view exists.
            _eventAggregator.GetEvent<SignIn>().Publish();
            // Called directly so the device lists are filled now instead of waiting for the first
            // RefreshDevices event.
            OnRefreshDevices();
            // The constructor does not wait; content stays hidden and the progress bar visible
            // until this finishes.
            _ = LoadUserDataAndSettings(); // Fire and forget
        }
        private void InitializeCollections()
        {
            // Starts empty so the scanner list is not null before OnRefreshDevices replaces it.
            _flatbedScanners = [];
        }
        private void InitializeEventSubscriptions()
        {
            _eventAggregator.GetEvent<RefreshDevices>().Subscribe(OnRefreshDevices);
            _eventAggregator.GetEvent<StatusChanged>().Subscribe(OnStatusChanged);
            _eventAggregator.GetEvent<ScanStarted>().Subscribe(OnScanStarted);
            _eventAggregator.GetEvent<ScanStopped>().Subscribe(OnScanStopped);
        }

        /// <summary>
        /// Most values are written to backing fields, so no change notices are raised; only the two
        /// visibility values go through their setters.
        /// </summary>
        private void InitializeViewSettings()
        {
            _statusMessage = null;
            _storeControlEnabled = true;
            _printLocationControlEnabled = false;
            // Combo boxes start disabled and are switched on once LoadUserDataAndSettings applies
            // the saved UILock value.
            _comboBoxEnabled = false;
            _storeChangeConfirmationIsOpen = false;
            _flatbedScannerControlEnabled = true;
            _receiptPrinterControlEnabled = true;
            _labelPrinterControlEnabled = true;
            _pinIcon = "PinOffOutline";
            _lockIcon = "LockOutline";
            _isScanInProgress = false;
            // Starts from the shell window's current pin state, so a later restore without a scan
            // or confirmation returns the same value.
            _pin = _shellWindow.Pin;
            ContentVisibility = Visibility.Hidden;
            ProgressBarVisibility = Visibility.Visible;
        }

        private void InitializeHardwareServices()
        {
            // Device polling feeds the lists read by OnRefreshDevices; job polling is stopped
            // again on logout and while scanning.
            _hardwareService.StartDevicePolling();
            _hardwareService.StartJobPolling();
        }

        /// <summary>
        /// Loads the name and stores, then re-selects the saved store by Id; a missing settings
        /// object or Id leaves SelectedStore null.
        /// </summary>
        private async Task LoadUserDataAndSettings()
        {
            FullName = _userService.GetFullName();
            Stores = new ObservableCollection<PellenixStore>(_storeService.GetStores());
            var settings = await _storage.GetSettings();
            // At startup _selectedStore is null, so this assignment skips the confirmation dialog
            // and goes straight to saving the store and loading its locations.
            SelectedStore = Stores.FirstOrDefault(x => x?.Id == settings?.Store);
            ComboBoxEnabled = settings?.UILock;
            // The store setter returns at its first await, so content becomes visible while
            // locations may still be loading.
            ContentVisibility = Visibility.Visible;
            ProgressBarVisibility = Visibility.Hidden;
        }
        /// <summary>
        /// The tuple carries the text and whether it should animate; the animator was built with
        /// UpdateStatusMessage as its callback.
        /// </summary>
        private void OnStatusChanged((string message, bool spin) status)
        {
            if (status.spin)
            {
                _ellipsisAnimator.Start(status.message);
            }
            else
            {
                // The animator is stopped before the fixed text is set, so the static message is
                // written only after the animation has been stopped.
                _ellipsisAnimator.Stop();
                StatusMessage = status.message;
            }
        }
        /// <summary>
        /// Reloads all three device lists from the hardware service and re-selects each saved
        /// device by Id; with no saved settings the lists change but the selections are left as
        /// they were.
        /// </summary>
        private async void OnRefreshDevices()
        {
            FlatbedScanners = _hardwareService.FlatbedScannerList;
            ReceiptPrinters = _hardwareService.PrinterReceiptList;
            LabelPrinters = _hardwareService.PrinterLabelList;

            var settings = await _storage.GetSettings();
            if (settings is not null)
            {
                // Preserve the last known selected flatbed scanner
                if (_tempSelectedFlatbedScanner is not null)
                {
                    // After any scan has run, the remembered scanner is appended to the list, so
                    // it can still be shown and matched even if polling no longer reports it.
                    FlatbedScanners.Add(_tempSelectedFlatbedScanner);
                }
                // Uses the FirstOrDefault overload with a default value: if no scanner matches the
                // saved Id, the remembered scanner is selected (or null if no scan has run yet).
                SelectedFlatbedScanner = FlatbedScanners.FirstOrDefault(x => x.Id == settings.FlatbedScanner, _tempSelectedFlatbedScanner);
                // Setting each selection also saves it again and passes it to the hardware service
                // through its change handler.
                SelectedReceiptPrinter = ReceiptPrinters.FirstOrDefault(x => x.Id == settings.ReceiptPrinter);
                SelectedLabelPrinter = LabelPrinters.FirstOrDefault(x => x.Id == settings.LabelPrinter);
            }
        }
        /// <summary>
        /// Handles ScanStarted, which TestScan publishes: polling is paused so the device lists are
        /// not refreshed mid-scan.
        /// </summary>
        private void OnScanStarted()
        {
            _hardwareService.StopDevicePolling();
            _hardwareService.StopJobPolling();

            // The pin state is saved before the window is forced pinned, so OnScanStopped can put
            // it back.
            _pin = _shellWindow.Pin;
            _shellWindow.Pin = true;
            // The scanner is remembered and its combo box disabled, so the selection cannot change
            // while the scan runs.
            _tempSelectedFlatbedScanner = SelectedFlatbedScanner;
            FlatbedScannerControlEnabled = false;
            _eventAggregator.GetEvent<StatusChanged>().Publish(new ValueTuple<string, bool>("Scanning", true));
        }
        private async void OnScanStopped()
        {
            // Re-assigning the remembered scanner also saves it and hands it to the hardware
            // service again.
            SelectedFlatbedScanner = _tempSelectedFlatbedScanner;
            _shellWindow.Pin = _pin;
            // The scanner control follows the shared lock state, so it matches the other fields
            // whether they were locked or unlocked during the scan.
            FlatbedScannerControlEnabled = StoreControlEnabled;

            _hardwareService.StartDevicePolling();
            _hardwareService.StartJobPolling();

            // The status returns to listening whether or not a print location is selected.
            _eventAggregator.GetEvent<StatusChanged>().Publish(new ValueTuple<string, bool>("Listening for jobs", true));
        }

        public Visibility ContentVisibility
        {
            get => _contentVisibility;
            set => OnContentVisibilityChanged(value);
        }

        public Visibility ProgressBarVisibility
        {
            get => _progressBarVisibility;
            set => OnProgressBarVisibilityChanged(value);
        }

        public string FullName
        {
            // A null name reads as an empty string.
            get => _fullName ?? string.Empty;
            set => OnFullNameChanged(value);
        }

        public ObservableCollection<PellenixStore> Stores
        {
            // A null collection reads as a new empty one each time, so items added to that result
            // are not kept.
            get => _stores ?? [];
            set => OnStoresChanged(value);
        }

        public ObservableCollection<PellenixLocation> Locations
        {
            get => _locations ?? [];
            set => OnLocationsChanged(value);
        }

        public PellenixStore SelectedStore
        {
            get => _selectedStore;
            set => OnSelectedStoreChanged(value);
        }

        public bool StoreChangeConfirmationIsOpen
        {
            get => _storeChangeConfirmationIsOpen;
            set => OnStoreChangeConfirmationIsOpenChanged(value);
        }

        public PellenixLocation SelectedLocation
        {
            get => _selectedLocation;
            set => OnSelectedLocationChanged(value);
        }

        public List<IFlatbedScanner> FlatbedScanners
        {
            get => _flatbedScanners;
            set => OnFlatbedScannersChanged(value);
        }

        public IFlatbedScanner SelectedFlatbedScanner
        {
            get => _selectedFlatbedScanner;
            set => OnSelectedFlatbedScannerChanged(value);
        }

        public List<ReceiptPrinter> ReceiptPrinters
        {
            get => _receiptPrinters;
            set => OnReceiptPrintersChanged(value);
        }

        public ReceiptPrinter SelectedReceiptPrinter
        {
            get => _selectedReceiptPrinter;
            set => OnSelectedReceiptPrinterChanged(value);
        }

        public List<LabelPrinter> LabelPrinters
        {
            get => _labelPrinters;
            set => OnLabelPrintersChanged(value);
        }

        public LabelPrinter SelectedLabelPrinter
        {
            get => _selectedLabelPrinter;
            set => OnSelectedLabelPrinterChanged(value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => OnStatusMessageChanged(value);
        }

        public bool StoreControlEnabled
        {
            get => _storeControlEnabled;
            set => OnStoreControlEnabled(value);
        }
        public bool FlatbedScannerControlEnabled
        {
            get => _flatbedScannerControlEnabled;
            set => OnFlatbedScannerControlEnabledChanged(value);
        }

        public bool ReceiptPrinterControlEnabled
        {
            get => _receiptPrinterControlEnabled;
            set => OnReceiptPrinterControlEnabledChanged(value);
        }

        public bool LabelPrinterControlEnabled
        {
            get => _labelPrinterControlEnabled;
            set => OnLabelPrinterControlEnabledChanged(value);
        }

        public bool PrintLocationControlEnabled
        {
            get => _printLocationControlEnabled;
            set => OnPrintLocationControlEnabledChanged(value);
        }

        public bool IsPopupOpen
        {
            get => _isPopupOpen;
            set => OnIsPopupOpenChanged(value);
        }

        public bool? ComboBoxEnabled
        {
            // Null reads as true, so combo boxes are enabled when UILock was never set.
            get => _comboBoxEnabled ?? true;
            set => OnComboBoxEnabledChanged(value);
        }

        public string PinIcon
        {
            get => _pinIcon;
            set => OnPinIconChanged(value);
        }

        public string LockIcon
        {
            get => _lockIcon;
            set => OnLockIconChanged(value);
        }

        public bool IsScanInProgress
        {
            get => _isScanInProgress;
            set => OnIsScanInProgressChanged(value);
        }

        private void OnContentVisibilityChanged(Visibility value)
        {
            // UpdateProperty is called whatever SetProperty returns; the same pair is used by
            // every change handler below.
            _ = SetProperty(ref _contentVisibility, value);
            UpdateProperty(nameof(ContentVisibility));
        }

        private void OnProgressBarVisibilityChanged(Visibility value)
        {
            _ = SetProperty(ref _progressBarVisibility, value);
            UpdateProperty(nameof(ProgressBarVisibility));
        }

        private void OnFullNameChanged(string value)
        {
            _ = SetProperty(ref _fullName, value);
            UpdateProperty(nameof(FullName));
        }

        private void OnStoresChanged(ObservableCollection<PellenixStore> value)
        {
            _ = SetProperty(ref _stores, value);
            UpdateProperty(nameof(Stores));
        }

        private void OnLocationsChanged(ObservableCollection<PellenixLocation> value)
        {
            _ = SetProperty(ref _locations, value);
            UpdateProperty(nameof(Locations));
        }

        /// <summary>
        /// Changing from one store to a different one only opens a confirmation and returns,
        /// leaving _selectedStore as it was; any other change is committed at once.
        /// </summary>
        private async void OnSelectedStoreChanged(PellenixStore value)
        {
            // Example: store A is selected and B is picked, so the dialog opens with B pending;
            // when OK sets SelectedStore to B, B matches _newStoreSelection and falls through to
            // the commit path.
            if (_selectedStore is not null && value is not null && _selectedStore.Id != value.Id && _newStoreSelection?.Id != value.Id)
            {
                _pin = _shellWindow.Pin;
                _shellWindow.Pin = true;
                _newStoreSelection = value;
                StoreChangeConfirmationIsOpen = true;
                return;
            }

            // Commit path: the store is stored, passed to the store service and saved before its
            // locations are loaded, and the old locations are cleared first.
            _ = SetProperty(ref _selectedStore, value);
            UpdateProperty(nameof(SelectedStore));
            _storeService.SetCurrentStore(SelectedStore);
            await _storage.SaveStore(SelectedStore);
            Locations = [];
            if (SelectedStore is null)
            {
                // A null store, as set by ClearSelectedStore or the cancel step, stops here
                // without fetching locations.
                _eventAggregator.GetEvent<StatusChanged>().Publish(new ValueTuple<string, bool>("Waiting for store selection", false));
            }
            else
            {
                _eventAggregator.GetEvent<StatusChanged>().Publish(new ValueTuple<string, bool>("Loading store data", true));
                var locations = await _storeService.FetchLocations();
                // A null result from FetchLocations is shown as an offline store with an empty
                // location list, and the location control is left as it was.
                if (locations is null)
                {
                    Locations = new ObservableCollection<PellenixLocation>([]);
                    _eventAggregator.GetEvent<StatusChanged>().Publish(new ValueTuple<string, bool>("Store is offline", false));
                }
                else
                {
                    Locations = new ObservableCollection<PellenixLocation>(locations);
                    var settings = await _storage.GetSettings();
                    // Re-selects the saved location by Id; no match sets null, which reports
                    // "Waiting for print location".
                    SelectedLocation = Locations.FirstOrDefault(x => x?.Id == settings?.Location);
                    // SelectedStore is read again here, after the awaits, so a store cleared
                    // meanwhile leaves the control disabled.
                    PrintLocationControlEnabled = SelectedStore is not null;
                }
            }
        }

        private void OnStoreChangeConfirmationIsOpenChanged(bool value)
        {
            _ = SetProperty(ref _storeChangeConfirmationIsOpen, value);
            UpdateProperty(nameof(StoreChangeConfirmationIsOpen));
        }

        /// <summary>
        /// Stores the location, passes it to the store service and saves it, then reports the
        /// running version before setting the listening status.
        /// </summary>
        private async void OnSelectedLocationChanged(PellenixLocation value)
        {
            _ = SetProperty(ref _selectedLocation, value);
            UpdateProperty(nameof(SelectedLocation));
            _storeService.SetCurrentLocation(SelectedLocation);
            _storage.SaveLocation(SelectedLocation);

            if (SelectedLocation is not null)
            {
                // Update location with current version info
                await UpdateLocationWithCurrentVersion(SelectedLocation);
                _eventAggregator.GetEvent<StatusChanged>().Publish(new ValueTuple<string, bool>("Listening for jobs", true));
            }
            else
            {
                _eventAggregator.GetEvent<StatusChanged>().Publish(new ValueTuple<string, bool>("Waiting for print location", false));
            }
        }

        private void OnFlatbedScannersChanged(List<IFlatbedScanner> value)
        {
            _ = SetProperty(ref _flatbedScanners, value);
            UpdateProperty(nameof(FlatbedScanners));
        }

        /// <summary>
        /// Each device selection handler follows one pattern: store it, notify, hand it to the
        /// hardware service, then save it.
        /// </summary>
        private async void OnSelectedFlatbedScannerChanged(IFlatbedScanner value)
        {
            _ = SetProperty(ref _selectedFlatbedScanner, value);
            UpdateProperty(nameof(SelectedFlatbedScanner));
            _hardwareService.SetSelectedFlatbedScanner(SelectedFlatbedScanner);
            await _storage.SaveFlatbedScanner(SelectedFlatbedScanner);
        }

        private void OnReceiptPrintersChanged(List<ReceiptPrinter> value)
        {
            _ = SetProperty(ref _receiptPrinters, value);
            UpdateProperty(nameof(ReceiptPrinters));
        }

        private async void OnSelectedReceiptPrinterChanged(ReceiptPrinter value)
        {
            _ = SetProperty(ref _selectedReceiptPrinter, value);
            UpdateProperty(nameof(SelectedReceiptPrinter));
            _hardwareService.SetSelectedReceiptPrinter(SelectedReceiptPrinter);
            await _storage.SaveReceiptPrinter(SelectedReceiptPrinter);
        }

        private void OnLabelPrintersChanged(List<LabelPrinter> value)
        {
            _ = SetProperty(ref _labelPrinters, value);
            UpdateProperty(nameof(LabelPrinters));
        }

        private async void OnSelectedLabelPrinterChanged(LabelPrinter value)
        {
            _ = SetProperty(ref _selectedLabelPrinter, value);
            UpdateProperty(nameof(SelectedLabelPrinter));
            _hardwareService.SetSelectedLabelPrinter(SelectedLabelPrinter);
            await _storage.SaveLabelPrinter(SelectedLabelPrinter);
        }

        private void OnStatusMessageChanged(string value)
        {
            _ = SetProperty(ref _statusMessage, value);
            UpdateProperty(nameof(StatusMessage));
        }

        private void OnStoreControlEnabled(bool value)
        {
            _ = SetProperty(ref _storeControlEnabled, value);
            UpdateProperty(nameof(StoreControlEnabled));
        }

        public void OnPrintLocationControlEnabledChanged(bool value)
        {
            _ = SetProperty(ref _printLocationControlEnabled, value);
            UpdateProperty(nameof(PrintLocationControlEnabled));
        }

        private void OnFlatbedScannerControlEnabledChanged(bool value)
        {
            _ = SetProperty(ref _flatbedScannerControlEnabled, value);
            UpdateProperty(nameof(FlatbedScannerControlEnabled));
        }

        private void OnReceiptPrinterControlEnabledChanged(bool value)
        {
            _ = SetProperty(ref _receiptPrinterControlEnabled, value);
            UpdateProperty(nameof(ReceiptPrinterControlEnabled));
        }

        private void OnLabelPrinterControlEnabledChanged(bool value)
        {
            _ = SetProperty(ref _labelPrinterControlEnabled, value);
            UpdateProperty(nameof(LabelPrinterControlEnabled));
        }

        public void OnIsPopupOpenChanged(bool value)
        {
            _ = SetProperty(ref _isPopupOpen, value);
            UpdateProperty(nameof(IsPopupOpen));
        }

        public void OnComboBoxEnabledChanged(bool? value)
        {
            _ = SetProperty(ref _comboBoxEnabled, value);
            UpdateProperty(nameof(ComboBoxEnabled));
        }

        public void OnPinIconChanged(string value)
        {
            _ = SetProperty(ref _pinIcon, value);
            UpdateProperty(nameof(PinIcon));
        }

        public void OnLockIconChanged(string value)
        {
            _ = SetProperty(ref _lockIcon, value);
            UpdateProperty(nameof(LockIcon));
        }

        public void OnIsScanInProgressChanged(bool value)
        {
            _ = SetProperty(ref _isScanInProgress, value);
            UpdateProperty(nameof(IsScanInProgress));
        }

        public ICommand ToggleMenuCommand { get; }
        private void ToggleMenu()
        {
            // Toggles the popup menu bound to IsPopupOpen.
            IsPopupOpen = !IsPopupOpen;
        }

        public ICommand LogoutCommand { get; }
        /// <summary>
        /// Logs out, stops job polling, announces sign-out and returns the shell to the login page,
        /// in that order.
        /// </summary>
        private void Logout()
        {
            _authService.Logout();
            _hardwareService.StopJobPolling();
            _eventAggregator.GetEvent<SignOut>().Publish();
            _shellWindow.NavigateTo("/Views/Login.xaml");
        }

        public ICommand ClearSelectedStoreCommand { get; }
        /// <summary>
        /// The location is cleared before the store, so its null is saved and reported before the
        /// store commit clears the location list.
        /// </summary>
        public void ClearSelectedStore()
        {
            SelectedLocation = null;
            SelectedStore = null;
            PrintLocationControlEnabled = false;
        }
        public ICommand ClearSelectedLocationCommand { get; }
        private void ClearSelectedLocation()
        {
            SelectedLocation = null;
        }
        public ICommand ClearSelectedFlatbedScannerCommand { get; }
        private void ClearSelectedFlatbedScanner()
        {
            SelectedFlatbedScanner = null;
        }
        public ICommand ClearSelectedReceiptPrinterCommand { get; }
        private void ClearSelectedReceiptPrinter()
        {
            SelectedReceiptPrinter = null;
        }
        public ICommand ClearSelectedLabelPrinterCommand { get; }
        private void ClearSelectedLabelPrinter()
        {
            SelectedLabelPrinter = null;
        }
        public ICommand ToggleLockAllFieldsCommand { get; }
        /// <summary>
        /// Flips every field's enabled state and shows a lock icon that follows the store control.
        /// </summary>
        public void ToggleLockAllFields()
        {
            StoreControlEnabled = !StoreControlEnabled;
            ReceiptPrinterControlEnabled = !ReceiptPrinterControlEnabled;
            LabelPrinterControlEnabled = !LabelPrinterControlEnabled;
            PrintLocationControlEnabled = !PrintLocationControlEnabled;
            // During a test scan the scanner control is left disabled; TestScan sets it to match
            // StoreControlEnabled when the scan ends.
            if (!IsScanInProgress)
            {
                FlatbedScannerControlEnabled = !FlatbedScannerControlEnabled;
            }
            // With no store there are no locations to pick, so the location control stays off even
            // when unlocking; for example, starting unlocked with no store, one toggle leaves it
            // false and the next toggle turns it on.
            if (SelectedStore is null)
            {
                PrintLocationControlEnabled = false;
            }
            if (StoreControlEnabled)
            {
                LockIcon = "LockOutline";
            }
            else
            {
                LockIcon = "LockOpenVariantOutline";
            }
        }
        public ICommand StoreChangeConfirmationOKCommand { get; }
        /// <summary>
        /// Re-assigning the pending store passes the Id check in OnSelectedStoreChanged, so the
        /// switch is committed, then the dialog closes and the pin state is restored.
        /// </summary>
        private void StoreChangeConfirmationOK()
        {
            SelectedStore = _newStoreSelection;
            StoreChangeConfirmationIsOpen = false;
            _shellWindow.Pin = _pin;
        }
        public ICommand StoreChangeConfirmationCancelCommand { get; }
        private void StoreChangeConfirmationCancel()
        {
            // Read from the field because the property still holds the old store; the pending one
            // was never committed.
            var previousStore = _selectedStore;
            // this resets the combobox to the previous selection
            SelectedStore = null;
            // Both assignments commit, since a null current store skips the confirmation; the
            // store is saved as null and then saved again, and its locations are fetched again.
            SelectedStore = previousStore;
            // The pending store is dropped so picking it again opens the confirmation once more.
            _newStoreSelection = null;
            StoreChangeConfirmationIsOpen = false;
            _shellWindow.Pin = _pin;
        }
        public ICommand GenerateLogsCommand { get; }
        private void GenerateLogs()
        {
            // Delegates to the LogGenerator created in the constructor.
            _logGenerator.GenerateLogs();
        }
        public ICommand TestScanCommand { get; }
        /// <summary>
        /// Does nothing without a selected scanner; otherwise marks the scan in progress and
        /// publishes ScanStarted, which this class handles to pause polling and pin the window.
        /// </summary>
        private async void TestScan()
        {
            if (SelectedFlatbedScanner is null)
            {
                return;
            }
            IsScanInProgress = true;
            _eventAggregator.GetEvent<ScanStarted>().Publish();
            try
            {
                var result = await _hardwareService.FlatbedScannerTest(SelectedFlatbedScanner);
                // An error result is logged as a warning and thrown exceptions are logged as
                // errors; neither stops the cleanup below.
                if (result.IsError)
                {
                    _logger.LogWarning(result.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Test scan failed");
            }
            // Polling, pin and status come back whether the scan worked or not.
            _eventAggregator.GetEvent<ScanStopped>().Publish();
            IsScanInProgress = false;
            // Matches the scanner control to the lock state after OnScanStopped.
            FlatbedScannerControlEnabled = StoreControlEnabled;
        }
        public ICommand TestReceiptPrintCommand { get; }
        private void TestReceiptPrint()
        {
            // Passes the current selection straight to the hardware service.
            _hardwareService.TestPrintReceipt(SelectedReceiptPrinter);
        }
        public ICommand TestLabelPrintCommand { get; }
        private void TestLabelPrint()
        {
            _hardwareService.TestPrintLabel(SelectedLabelPrinter);
        }
        public ICommand TogglePinCommand { get; }
        private void TogglePin()
        {
            // Flips the shell window's pin and sets the icon from the new state.
            _shellWindow.Pin = !_shellWindow.Pin;
            if (_shellWindow.Pin)
            {
                PinIcon = "PinOutline";
            }
            else
            {
                PinIcon = "PinOffOutline";
            }
        }

        public ICommand RefreshLocationsCommand { get; }

        /// <summary>
        /// Refetches the current store's locations and re-selects the saved one, turning the
        /// location control off while the fetch runs.
        /// </summary>
        public async void RefreshLocations()
        {
            _eventAggregator.GetEvent<StatusChanged>().Publish(new ValueTuple<string, bool>("Refreshing Locations", true));
            PrintLocationControlEnabled = false;
            var locations = await _storeService.FetchLocations();
            if (locations is null)
            {
                // A failed fetch leaves an empty list and an offline status, like the store setter
                // does.
                Locations = new ObservableCollection<PellenixLocation>([]);
                _eventAggregator.GetEvent<StatusChanged>().Publish(new ValueTuple<string, bool>("Store is offline", false));
            }
            else
            {
                Locations = new ObservableCollection<PellenixLocation>(locations);
                var settings = await _storage.GetSettings();
                SelectedLocation = Locations.FirstOrDefault(x => x?.Id == settings?.Location);
            }
            // Unlocked fields and a selected store, as when the store was picked.
            PrintLocationControlEnabled = StoreControlEnabled && SelectedStore is not null;
        }

        /// <summary>
        /// Callback given to the EllipsisAnimator, so animated text goes through the StatusMessage
        /// setter and raises change notices.
        /// </summary>
        private void UpdateStatusMessage(string message)
        {
            StatusMessage = message;
        }

        /// <summary>
        /// Updates the location record with the current software version info
        /// Sets the last hardware agent version and keeps the current flag, defaulting it to 1
        /// </summary>
        private async Task UpdateLocationWithCurrentVersion(PellenixLocation location)
        {
            try
            {
                // Get the current store
                var store = _storeService.GetCurrentStore();
                // The store comes from the store service, which the store setter updates before
                // any location can be picked.
                if (store is null)
                {
                    _logger.LogWarning("Cannot update location version: no current store selected");
                    return;
                }

                // Get the current hardware agent version
                var version = _updateService.GetCurrentVersion();

                // Create simplified location object with just the fields we want to update
                var locationToUpdate = new PellenixLocation
                {
                    Id = location.Id,
                    LastHwaVersion = version,
                    CurrentFlag = location.CurrentFlag ?? 1,

                    // Retain the existing values since the API requires all fields
                    Name = location.Name,
                    RestaurantId = location.RestaurantId
                };

                _logger.LogInformation($"Updating location {location.Name} with hardware agent version {version}");

                // Make the API call
                var result = await _lorveTraClient.UpdateLocation(store, locationToUpdate);

                // The API result is only logged; the location passed in is not changed either way.
                if (result.IsError)
                {
                    _logger.LogError($"Failed to update location version: {result.Error}");
                }
                else
                {
                    _logger.LogInformation($"Successfully updated location {location.Name} with version {version}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Exception occurred while updating location version for {location.Name}");
            }
        }
    }
}
