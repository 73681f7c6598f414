/*
 * Main-window view model for a configuration tool that talks to a unit over a serial port through
 * Comms. It keeps the current ConfigurationSettings, works out whether a Rover or a Beacon is
 * connected, reads the unit's settings into a DownloadWindow, and writes the saved configuration
 * back to the unit. Serial exchanges run in tasks started with Task.Factory.StartNew. Each one
 * sets IsBusy and Status while it runs, and hands its results back to the WPF dispatcher to
 * disconnect, show warnings or re-query commands. Live-data parsing is switched off for each
 * exchange and switched back on only when the unit is a Rover. Other parts of the program reach
 * this class through MvvmLight Messenger messages: it receives configuration, can-save and save
 * requests, and it sends warnings, file-browse, recent-file and clear-port-selection messages.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using IndoorPositioningSystem;
using IndoorPositioningSystem.Files;
using Racelogic.Core;
using Racelogic.Core.MindTouch;
using Racelogic.Core.Win;
using VPRS.Properties;
using RacelogicCommand = Racelogic.Core.Win.RacelogicCommand;
using Resources = VPRS.Properties.Resources;

namespace VPRS.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts as a fresh ConfigurationSettings, so Configuration is non-null until a caller or
        /// a ConfigurationSettings message assigns another value.
        /// </summary>
        private ConfigurationSettings configuration = new ConfigurationSettings();

        private const string VprsContentId = "VPRSConfig";
        private bool isBusy;
        private MainViewType mainView;
        private string portName;
        private bool showInfoStatus;
        /// <summary>
        /// Serves both as the info-status timer interval and as the reply timeout for every read
        /// request and for GetProtocolVersion and ExitLpcMode.
        /// </summary>
        private const int DefaultTimeoutMilliseconds = 5000;
        private string infoStatus = "";

        private string status = "";
        /// <summary>
        /// Initial value of TimeoutMilliseconds, which the upload write steps use in place of the
        /// constant.
        /// </summary>
        private int timeoutMilliseconds = DefaultTimeoutMilliseconds;
        /// <summary>
        /// One-shot timer that hides the info status a fixed time after it is shown.
        /// </summary>
        private System.Timers.Timer ShowInfoStatusTimer;

        public MainViewModel()
        {
            // With AutoReset false, the timer fires once per Start, 5000 ms later, and does not
            // repeat.
            this.ShowInfoStatusTimer = new System.Timers.Timer(DefaultTimeoutMilliseconds) { AutoReset = false };
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so ShowInfoStatus can be
            // cleared from outside the UI thread.
            this.ShowInfoStatusTimer.Elapsed += new ElapsedEventHandler(this.ShowInfoStatusTimer_Elapsed);


            // Apart from RefreshPortsList and SetView, each command is disabled while IsBusy is
            // true. The port commands also need a non-empty string parameter, which is the port
            // name.
            this.DisconnectComPort = new RacelogicCommand(ExecuteDisconnectComPort, CanDisconnectComPort);
            this.Help = new RacelogicCommand(ExecuteHelp, CanExecuteHelp);
            this.RefreshPortsList = new RacelogicCommand(ExecuteRefreshPortsList, CanRefreshPortsList);
            this.SetView = new RacelogicCommand(ExecuteSetView, CanSetView);
            this.UploadSettings = new RacelogicCommand(ExecuteUploadSettings, CanUploadSettings);
            this.DownloadSettings = new RacelogicCommand(ExecuteDownloadSettings, CanDownloadSettings);

            // An incoming ConfigurationSettings replaces the current configuration but keeps the
            // connected-unit type; the other two messages answer whether the site can be saved and
            // carry out the save.
            Messenger.Default.Register<ConfigurationSettings>(this, ConfigurationUpdated);
            Messenger.Default.Register<CanSaveSiteMessageParam>(this, CanSave);
            Messenger.Default.Register<SaveSiteMessageParam>(this, Save);

            // LiveData is created first because the Comms constructor takes its LiveDataParser.
            this.LiveData = new LiveViewModel();
            this.ComPort = new Comms(this.LiveData.LiveDataParser);
        }

        ~MainViewModel()
        {
            this.ShowInfoStatus = false;
        }

        public LiveViewModel LiveData { get; private set; }
        public Comms ComPort { get; private set; }

        /// <summary>
        /// The setter raises PropertyChanged even when the same object is assigned. Any non-null
        /// value switches the main view to Configuration, so a loaded or received configuration is
        /// brought to the front.
        /// </summary>
        public ConfigurationSettings Configuration
        {
            get { return this.configuration; }
            set
            {
                this.configuration = value;
                this.RaisePropertyChanged("Configuration");
                if (this.configuration != null)
                {
                    this.MainView = MainViewType.Configuration;
                }
            }
        }


        public ICommand Help { get; private set; }

        public ICommand DisconnectComPort { get; private set; }

        public ICommand DownloadSettings { get; private set; }

        public string InfoStatus
        {
            get { return this.infoStatus; }
            set
            {
                this.infoStatus = value;
                this.RaisePropertyChanged("InfoStatus");
            }
        }

        /// <summary>
        /// Setting IsBusy to either value hides the info status, which also stops its timer and
        /// empties InfoStatus. The background tasks set IsBusy from their own thread.
        /// </summary>
        public bool IsBusy
        {
            get { return this.isBusy; }
            set
            {
                this.isBusy = value;
                this.ShowInfoStatus = false;
                this.RaisePropertyChanged("IsBusy");
            }
        }

        public MainViewType MainView
        {
            get { return this.mainView; }
            set
            {
                this.mainView = value;
                this.RaisePropertyChanged("MainView");
            }
        }

        /// <summary>
        /// Work happens only when the value actually changes. A non-blank name starts a task that
        /// opens the port and detects the unit. A blank name only marks the unit as None; the port
        /// itself is left alone.
        /// </summary>
        public string PortName
        {
            get { return this.portName; }
            set
            {
                if (!string.Equals(this.portName, value))
                {
                    this.portName = value;
                    this.RaisePropertyChanged("PortName");
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        Task.Factory.StartNew(() =>
                        {
                            // Marks the view model busy for the detection, which disables the port
                            // and help commands.
                            this.IsBusy = true;
                            var connectedUnit = ConnectedUnitType.None;
                            bool parseLiveData = false;
                            Version fwVersion = null;
                            // If the port fails to open, detection is skipped and the unit stays
                            // None with a null firmware version.
                            if (this.OpenComPort())
                            {
                                connectedUnit = this.GetConnectedUnitType(out fwVersion);
                                // Only a Rover has live data parsed; a Beacon connection leaves
                                // parsing off.
                                parseLiveData = connectedUnit == ConnectedUnitType.Rover;
                            }
                            this.Configuration.ConnectedUnit = connectedUnit;
                            this.Configuration.ConnectedUnitFirmwareVersion = fwVersion;
                            this.ComPort.ParseLiveData = parseLiveData;
                            this.IsBusy = false;
                            // Runs on the UI dispatcher because it executes a command and asks WPF
                            // to re-query CanExecute.
                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (connectedUnit == ConnectedUnitType.None)
                                {
                                    // When no unit answered, the port is closed and PortName is
                                    // cleared. That re-enters this setter with an empty string, so
                                    // ConnectedUnit ends up None and the port selection is
                                    // cleared.
                                    this.DisconnectComPort.Execute(value);                                   
                                }
                                else   
                                {                                    
                                    // IsBusy was changed off the UI thread, so this prompts WPF to
                                    // re-run CanExecute and re-enable the commands.
                                    CommandManager.InvalidateRequerySuggested();
                                }
                            }));
                        });
                    }
                    else
                    {
                        // Clearing the name leaves the port untouched. CloseComPort closes the
                        // port before clearing the name.
                        this.Configuration.ConnectedUnit = ConnectedUnitType.None;
                    }
                }
            }
        }

        public ICommand RefreshPortsList { get; private set; }

        public ICommand SetView { get; private set; }

        /// <summary>
        /// Acts only when the value changes. True starts the one-shot timer; false stops it and
        /// empties InfoStatus. For example, SaveAs sets the text and then true, and 5000 ms later
        /// the Elapsed handler sets false, which clears the text.
        /// </summary>
        public bool ShowInfoStatus
        {
            get
            {
                return this.showInfoStatus;
            }
            private set
            {
                if (value != this.showInfoStatus)
                {
                    this.showInfoStatus = value;
                    this.RaisePropertyChanged("ShowInfoStatus");
                    if (value)
                    {
                        this.ShowInfoStatusTimer.Start();
                    }
                    else
                    {
                        this.ShowInfoStatusTimer.Stop();
                        this.InfoStatus = "";
                    }
                }
            }
        }

        public string Status
        {
            get { return this.status; }
            set
            {
                this.status = value;
                this.RaisePropertyChanged("Status");
            }
        }

        /// <summary>
        /// Applies only to the upload write steps in UploadSiteSettings and UploadToRover; reads
        /// use DefaultTimeoutMilliseconds. The value is stored without any range check.
        /// </summary>
        public int TimeoutMilliseconds
        {
            get { return this.timeoutMilliseconds; }
            set
            {
                this.timeoutMilliseconds = value;
            }
        }

        public ICommand UploadSettings { get; private set; }

        /// <summary>
        /// The parameter must be a non-empty string, namely the selected port name. A null or
        /// non-string parameter disables the command.
        /// </summary>
        private bool CanDisconnectComPort(object param)
        {
            return !this.IsBusy && !string.IsNullOrEmpty(param as string);
        }

        private bool CanDownloadSettings(object param)
        {
            return !this.IsBusy && !string.IsNullOrEmpty(param as string);
        }

        private bool CanExecuteHelp(object param)
        {
            return !this.IsBusy;
        }

        private bool CanRefreshPortsList(object param)
        {
            return true;
        }

        /// <summary>
        /// Answers through the OnCanSaveSite callback, which is skipped when it is null. Saving is
        /// allowed when a configuration exists and it has changed, has no file name yet, or Save As
        /// was requested. For example, an unchanged configuration loaded from a file with IsSaveAs
        /// false gives false.
        /// </summary>
        private void CanSave(CanSaveSiteMessageParam param)
        {
            param.OnCanSaveSite?.Invoke((this.configuration != null) && (this.configuration.HasChanged || string.IsNullOrWhiteSpace(this.configuration.FileName) || param.IsSaveAs));
        }

        /// <summary>
        /// Only the Configuration view needs a configuration to exist; every other view, and any
        /// parameter that is not a MainViewType, passes.
        /// </summary>
        private bool CanSetView(object param)
        {
            if (param is MainViewType requestedView)
            {
                return (requestedView != MainViewType.Configuration) || (this.Configuration != null);
            }
            return true;
        }

        private bool CanUploadSettings(object param)
        {
            return !this.IsBusy && !string.IsNullOrEmpty(param as string);
        }

        /// <summary>
        /// Clearing PortName here goes through its setter, which marks the connected unit as
        /// None.
        /// </summary>
        private void CloseComPort()
        {
            this.ComPort.ClosePort.Execute(null);
            // Live parsing is switched off together with the port, so a later connection starts
            // with parsing disabled until a Rover is detected.
            this.ComPort.ParseLiveData = false;
            this.PortName = "";
        }

        /// <summary>
        /// The connected-unit type describes the unit on the port rather than the file, so it is
        /// carried over from the old configuration. The old settings are disposed before the new
        /// ones take their place. Assigning through the property also switches the view to
        /// Configuration.
        /// </summary>
        private void ConfigurationUpdated(ConfigurationSettings settings)
        {
            var connectedUnit = this.Configuration.ConnectedUnit;
            this.Configuration?.Dispose();
            this.Configuration = settings;
            this.Configuration.ConnectedUnit = connectedUnit;
        }

        /// <summary>
        /// Closes the port, tells the port selector to clear its selection, and then re-queries
        /// commands so the port-dependent buttons update.
        /// </summary>
        private void ExecuteDisconnectComPort(object param)
        {
            this.CloseComPort();
            Messenger.Default.Send<ClearComPortSelectionMessageParam>(new ClearComPortSelectionMessageParam());
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Reads the connected unit's settings in a task. It switches parsing off, detects the
        /// unit, reads all settings, and restores parsing for a Rover. It then returns to the UI
        /// thread to disconnect if nothing answered, warn about any error, and open the
        /// DownloadWindow when the read succeeded.
        /// </summary>
        private void ExecuteDownloadSettings(object param)
        {
            Task.Factory.StartNew(() =>
            {
                string message = "";
                bool parseLiveData = false;
                this.IsBusy = true;
                Status = Resources.GetUnitInformation;
                this.ComPort.ParseLiveData = false;
                var unitSerialNumber = 0U;
                byte beaconId = 0;
                (byte[] measurementInformation, byte[] radio, byte[] can, byte[] serial) settings = (null, null, null, null);
                var settingsRead = false;

                var connectedUnit = GetConnectedUnitType(out var cuFirmware);
                if (connectedUnit != ConnectedUnitType.None)
                {
                    // Waits 250 ms between unit detection and the first settings request.
                    Thread.Sleep(250);
                    parseLiveData = (connectedUnit == ConnectedUnitType.Rover);
                    settingsRead = this.ReadCurrentSettings(connectedUnit, this.ComPort, out unitSerialNumber, out beaconId, out settings, out message );
                }
                else
                {
                    // A port that is closed or silent is reported with this message, and the port
                    // is then disconnected on the UI thread.
                    message = Resources.ErrorReadingUnitInformation;
                }
                // Parsing is restored only for a Rover; for a Beacon or no unit it stays off.
                this.ComPort.ParseLiveData = parseLiveData;
                this.IsBusy = false;

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (connectedUnit == ConnectedUnitType.None)
                    {
                        this.DisconnectComPort.Execute(param);
                    }
                    else
                    {
                        CommandManager.InvalidateRequerySuggested();
                    }

                    // A warning can appear alongside the window. ReadCurrentSettings returns true
                    // with an error text when only the exit from LPC mode failed.
                    if (!string.IsNullOrEmpty(message.ToString()))
                    {
                        Application.Current.Dispatcher.Invoke(() => { Messenger.Default.Send<ShowWarningParam>(new ShowWarningParam(message.ToString())); });
                    }

                    if (settingsRead)
                    {
                        this.IsBusy = false;
                        // The window receives the unit type, serial number, beacon id, firmware
                        // version and byte blocks. Its closing callback returns focus to the main
                        // window.
                        new DownloadWindow(this.DownloadWindowClosing, connectedUnit, unitSerialNumber, beaconId, cuFirmware, settings){Owner = Application.Current.MainWindow}.Show();
                    }
                }));
            });
        }

        /// <summary>
        /// Opens a DownloadWindow filled from the current configuration instead of a unit. It uses
        /// fixed values: Rover type, serial 1234, beacon id 3 and version 1.0.0. The measurement
        /// block is set only when the first rover exists and has a BeaconToRangeTo; otherwise it
        /// stays null.
        /// </summary>
        private void ExecuteDownloadSettingsDebug(object param)
        {
            byte[] sys = null;
            var index = 0;
            if ((this.Configuration.SystemConfiguration.Rovers.Count > index) && (this.Configuration.SystemConfiguration.Rovers[index].BeaconToRangeTo != null))
            {
                sys = this.Configuration.SystemConfiguration.RoverAsByteArray(this.Configuration.SystemConfiguration.Rovers[index], Site.CurrentProtocolVersion, ModeType.StaticMultipath);
            }
            new DownloadWindow(this.DownloadWindowClosing, ConnectedUnitType.Rover, 1234u, 3, new Version(1, 0, 0), (sys, this.Configuration.Radio.AsByteArray, this.Configuration.Can.AsByteArray, this.Configuration.Serial.AsByteArray))
            {
                Owner = Application.Current.MainWindow
            }.Show();
        }

        private void ExecuteHelp(object param)
        {
            // Opens the help content registered under VprsContentId.
            MindTouchHelper.MindTouchLaunchCommand.Execute(VprsContentId);
        }

        private void DownloadWindowClosing()
        {
            Application.Current.MainWindow.Focus();
        }

        private void ExecuteRefreshPortsList(object param)
        {
            ComPort.RefreshPortsList();
        }

        private void ExecuteSetView(object param)
        {
            // CanSetView is checked again here because a command may be executed directly without
            // first asking CanExecute.
            if (this.CanSetView(param))
            {
                this.MainView = (MainViewType)param;
            }
        }

        /// <summary>
        /// Checks on the calling thread first: the configuration must be saved and valid before
        /// anything is sent. Only then does a task detect the unit and upload to it as a Rover or
        /// Beacon. After that the unit is reset and any result text is shown as one warning.
        /// </summary>
        private void ExecuteUploadSettings(object param)
        {
            var message = new StringBuilder();
            var canSave = false;
            // CanSave invokes the callback synchronously, so canSave is set before the next line.
            // IsSaveAs is false, which means any unsaved change or a missing file name blocks the
            // upload.
            this.CanSave(new CanSaveSiteMessageParam(false, (x) => { canSave = x; }));
            if (canSave)
            {
                message.AppendLine(Resources.SettingsHaveChanged + Environment.NewLine + Resources.PleaseSaveBeforeUploading);
            }
            else
            {
                // Validation runs only once the configuration is saved, so at most one kind of
                // problem is reported per attempt.
                if(!this.configuration.SystemConfiguration.IsValid(out var error))
                {
                    message.AppendLine(error);
                }
            }

            if (!string.IsNullOrEmpty(message.ToString()))
            {
                Messenger.Default.Send<ShowWarningParam>(new ShowWarningParam(message.ToString()));
            }
            else
            {
                Task.Factory.StartNew(() =>
                {
                    bool parseLiveData = false;
                    this.IsBusy = true;
                    Status = Resources.GetUnitInformation;
                    ComPort.ParseLiveData = false;
                    var connectedUnit = this.GetConnectedUnitType(out var cuFirmware);
                    if (connectedUnit != ConnectedUnitType.None)
                    {
                        Thread.Sleep(250);
                        // The upload method replaces message with its own StringBuilder, so the
                        // text built here comes only from that upload.
                        var txResult = (connectedUnit == ConnectedUnitType.Rover) ? this.UploadToRover(this.Configuration.SystemConfiguration, out message) : this.UploadToBeacon(this.Configuration.SystemConfiguration, out message);
                        this.Status = Resources.ResetUnit;
                        // The unit is reset whatever the upload result was. UploadSiteSettings has
                        // already reset it once on its own.
                        this.ComPort.ResetMicrocontroller();
                        if (txResult == TxDataResult.Success)
                        {
                            message.AppendLine(Resources.MeasurementConfigurationSet + Environment.NewLine + Resources.PleasePowerCycleUnit);
                            // Parsing resumes only after a successful Rover upload; after a
                            // failure it stays off.
                            parseLiveData = (connectedUnit == ConnectedUnitType.Rover);
                        }
                    }
                    else
                    {
                        message.AppendLine(Resources.ErrorReadingUnitInformation);
                    }

                    if (!string.IsNullOrEmpty(message.ToString()))
                    {
                        // Dispatcher.Invoke blocks this task until the warning has been sent on
                        // the UI thread.
                        Application.Current.Dispatcher.Invoke(() => { Messenger.Default.Send<ShowWarningParam>(new ShowWarningParam(message.ToString())); });
                    }
                    this.Status = "";
                    this.IsBusy = false;
                    if (parseLiveData)
                    {
                        this.ComPort.ParseLiveData = true;
                    }
                });
            }
        }


        /// <summary>
        /// Returns None when the port is closed or the unit does not answer. The firmware
        /// version is null in that case.
        /// </summary>
        private ConnectedUnitType GetConnectedUnitType(out Version connectedUnitFirmwareVersion)
        {
            var connectedUnit = ConnectedUnitType.None;
            connectedUnitFirmwareVersion = null;
            // Status shows the detection message only while the query runs and is then cleared.
            Status = Resources.DetectingUnit;
            if (this.ComPort.PortIsOpen)
            {
                // The firmware version comes straight from IsConnectedToUnit and stays null when
                // the port is closed.
                if (this.ComPort.IsConnectedToUnit(out var isRover, out connectedUnitFirmwareVersion))
                {

                    // A unit that answers is either a Rover or a Beacon; no third type comes from
                    // this query.
                    connectedUnit = isRover ? ConnectedUnitType.Rover : ConnectedUnitType.Beacon;
                }
            }
            Status = "";
            return connectedUnit;
        }

        /// <summary>
        /// Like the other Get helpers below, this one sets its status text, queries only when the
        /// port is open, returns true only on TxDataResult.Success, and clears Status afterwards.
        /// With the port closed it returns false and keeps the default identifier of 1.
        /// </summary>
        private bool GetBeaconFriendlyIdentifier( out byte identifier)
        {
            var result = false;
            identifier = 1;
            Status = Resources.ReadBeaconFriendlyIdentifier;
            if (this.ComPort.PortIsOpen)
            {
                result = (this.ComPort.GetBeaconIdentifier(out identifier, DefaultTimeoutMilliseconds) == TxDataResult.Success);
            }
            Status = "";
            return result;
        }
        /// <summary>
        /// On a closed port or a failed reply the result is false. settings is null when the port
        /// is closed; otherwise it is whatever GetCanConfiguration returned.
        /// </summary>
        private bool GetCanSettings(out byte[] settings)
        {
            var result = false;
            settings = null;
            Status = Resources.ReadCanSettings;
            if (this.ComPort.PortIsOpen)
            {
                result = (this.ComPort.GetCanConfiguration(out settings, DefaultTimeoutMilliseconds) == TxDataResult.Success);
            }
            Status = "";
            return result;
        }
        
        /// <summary>
        /// Reads the measurement-information block with GetVprsConfiguration.
        /// </summary>
        private bool GetMeasurementInformationSettings(out byte[] settings)
        {
            var result = false;
            settings = null;
            Status = Resources.ReadMeasurementInformationSettings;
            if (this.ComPort.PortIsOpen)
            {
                result = (this.ComPort.GetVprsConfiguration(out settings, DefaultTimeoutMilliseconds) == TxDataResult.Success);
            }
            Status = "";
            return result;
        }

        /// <summary>
        /// Reads the radio block with GetUwbRadioConfiguration.
        /// </summary>
        private bool GetRadioSettings(out byte[] settings)
        {
            var result = false;
            settings = null;
            Status = Resources.ReadRadioSettings;
            if (this.ComPort.PortIsOpen)
            {
                result = (this.ComPort.GetUwbRadioConfiguration(out settings, DefaultTimeoutMilliseconds) == TxDataResult.Success);
            }
            Status = "";
            return result;
        }

        /// <summary>
        /// Reads the serial-output block with GetSerialConfiguration.
        /// </summary>
        private bool GetSerialSettings(out byte[] settings)
        {
            var result = false;
            settings = null;
            Status = Resources.ReadSerialSettings;
            if (this.ComPort.PortIsOpen)
            {
                result = (this.ComPort.GetSerialConfiguration(out settings, DefaultTimeoutMilliseconds) == TxDataResult.Success);
            }
            Status = "";
            return result;
        }

       

        /// <summary>
        /// The result is PortIsOpen, so it is also true when the port was already open, even if no
        /// open was attempted.
        /// </summary>
        private bool OpenComPort()
        {
            if (!string.IsNullOrWhiteSpace(this.PortName))
            {
                this.ComPort.OpenPort.Execute(portName);
            }
            return this.ComPort.PortIsOpen;
        }

        /// <summary>
        /// A Rover must be in LPC mode to read its measurement information, serial and CAN blocks;
        /// a Beacon only has its friendly identifier read. Both then read the radio block and the
        /// unit serial number. error keeps only the last failure text. A failed exit from LPC mode
        /// overwrites it but leaves the read counted as a success.
        /// </summary>
        private bool ReadCurrentSettings(ConnectedUnitType connectedUnit, Comms port, out uint unitSerialNumber, out byte beaconId, out (byte[] measurementInformation, byte[] radio, byte[] can, byte[] serial) settings, out string error)
        {
            var settingsRead = true;
            byte[] measurementInformationSettings = null;
            byte[] radioSettings = null;
            byte[] canSettings = null;
            byte[] serialSettings = null;
            unitSerialNumber = 0;
            beaconId = 0;
            error = "";

            if (connectedUnit == ConnectedUnitType.Rover)
            {
                Status = Resources.EnterLpcMode;
                if (port.EnterLpcMode())
                {
                    Status = Resources.ReadMeasurementInformationSettings;
                    if (this.GetMeasurementInformationSettings(out measurementInformationSettings))
                    {
                        Status = Resources.ReadSerialSettings;
                        if (this.GetSerialSettings(out serialSettings))
                        {
                            Status = Resources.ReadCanSettings;
                            // A failed CAN read is not treated as an error; canSettings then stays
                            // null.
                            this.GetCanSettings(out canSettings);
                        }
                        else
                        {
                            error = Resources.ErrorReadingSerialConfiguration;
                            settingsRead = false;
                        }
                    }
                    else
                    {
                        error = Resources.ErrorReadingMeasurmentInformation;
                        settingsRead = false;
                    }
                }
                else
                {
                    error = Resources.FailedToEnterLpcMode;
                    settingsRead = false;
                }
            }
            else
            {
                Status = Resources.ReadBeaconFriendlyIdentifier;
                if (!this.GetBeaconFriendlyIdentifier(out beaconId))
                {
                    error = Resources.ErrorReadingBeaconIdentifier;
                    settingsRead = false;
                }
            }

            // Radio and serial number are read only if the type-specific reads succeeded.
            if(settingsRead)
            {
                Status = Resources.ReadRadioSettings;
                if (this.GetRadioSettings(out radioSettings))
                {
                    Status = Resources.ReadUnitSerialNumber;
                    // The serial number is read with GetBeaconUniqueIdentifier for both unit
                    // types.
                    if (this.ComPort.GetBeaconUniqueIdentifier(out unitSerialNumber, DefaultTimeoutMilliseconds) != TxDataResult.Success)
                    {
                        error = Resources.ErrorReadingUnitSerialNumber;
                        settingsRead = false;
                    }
                }
                else
                {
                    error = Resources.ErrorReadingRadioSettings;
                    settingsRead = false;
                }
            }
            
            // Exiting LPC mode is tried for every Rover, even when entering it failed or a read
            // went wrong.
            if(connectedUnit == ConnectedUnitType.Rover)
            {
                Status = Resources.ExitLpcMode;
                if (!port.ExitLpcMode(DefaultTimeoutMilliseconds))
                {
                    error = IndoorPositioningSystem.Resources.ErrorOccuredResettingRoverUnit + Environment.NewLine + Resources.PleasePowerCycleUnit;
                }
            }

            Status = "";
            // A failed read returns four nulls, so partly read blocks are never passed on.
            settings = settingsRead ? (measurementInformationSettings, radioSettings, canSettings, serialSettings) : ( null, null, null, null);
            return settingsRead;
        }

      

        /// <summary>
        /// Asks the view to show a file-save dialog when there is no file name, Save As was
        /// requested, or the file's folder no longer exists. Otherwise it saves straight over the
        /// current file. The dialog starts in the user's Personal folder when the name is empty,
        /// and otherwise in the file's folder.
        /// </summary>
        private void Save(SaveSiteMessageParam param)
        {
            if (this.Configuration != null)
            {
                // Short-circuiting means the folder check runs only when a non-blank file name
                // exists.
                if (string.IsNullOrWhiteSpace(this.Configuration.FileName)
                 || param.SaveAs
                 || !Directory.Exists(Path.GetDirectoryName(this.Configuration.FileName)))
                {
                    // SaveAs is passed as the callback, so the chosen file name comes back through
                    // the same save path.
                    Messenger.Default.Send<FileBrowseMessageParam>(new FileBrowseMessageParam(string.IsNullOrEmpty(this.configuration.FileName)
                                                                                               ? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                                                                                               : Path.GetDirectoryName(this.configuration.FileName)
                                                                                              , Properties.Resources.FileFilter
                                                                                              , SaveAs
                                                                                              , true
                                                                                              , FileType.Configuration));
                }
                else
                {
                    this.SaveAs(this.Configuration.FileName);
                }
            }
        }

        /// <summary>
        /// Writes the file, adds it to the recent-file list, and shows a "saved" message with the
        /// file name that the timer hides after 5000 ms.
        /// </summary>
        private void SaveAs(String filename)
        {
            ConfigurationSettings.SaveConfigurationFile(filename, Configuration);
            Messenger.Default.Send<UpdateRecentFileListMessage>(new UpdateRecentFileListMessage(filename, false));
            InfoStatus = IndoorPositioningSystem.Resources.FileSaved + " : " + Path.GetFileName(filename);
            this.ShowInfoStatus = true;
        }

        private void ShowInfoStatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.ShowInfoStatus = false;
        }

        /// <summary>
        /// Subclass whose constructor passes a friendly identifier to the Beacon base constructor.
        /// UploadSiteSettings uses it to give the connected unit's beacon entry that identifier.
        /// </summary>
        private class BeaconWithFriendlyIdentifierOverload : IndoorPositioningSystem.Beacon
        {
            internal BeaconWithFriendlyIdentifierOverload(Collection<Beacon> beacons, byte friendlyIdentifier) : base(beacons, friendlyIdentifier)
            {
            }

        }

       

         /// <summary>
         /// Builds a minimal VPRS site with two beacons. The first carries the given unique id and
         /// friendly id at (1,1); the second sits at (2,2). The ping table is computed from that
         /// site. The blocks are then sent in order: site configuration, radio, ping table, beacon
         /// mapping, checksum. Sending stops at the first failure, and that step's error is added
         /// together with the result code.
         /// </summary>
         private TxDataResult UploadSiteSettings(uint uniqueId, byte friendlyId, int protocolVersion, out StringBuilder message)
         {
            message = new StringBuilder();

            Status = Resources.SetSiteConfiguration;

            var site = new Site(VariantType.Vprs)
            {
                Identifier = 0,
                Configuration = ConfigurationType.VPRS,
                Radio = this.configuration.Radio
            };
            
            // Putting the connected unit first, with its own ids, places it in the ping table
            // computed on the next line.
            site.SystemConfiguration.Beacons.Add(new BeaconWithFriendlyIdentifierOverload(site.SystemConfiguration.Beacons, friendlyId) { XMetres = 1, YMetres = 1, Identifier = uniqueId });
            site.SystemConfiguration.Beacons.Add(new Beacon(site.SystemConfiguration.Beacons) { XMetres = 2, YMetres = 2 });
            // The ping table has to be calculated before the site is serialised below, because
            // SetPingTable sends site.PingTable.
            Site.CalculatePingTable(site);

            var result = this.ComPort.SetSiteConfiguration(site.ConfigurationAsByteArray(0, protocolVersion), site.NumberOfBeacons, site.BeaconAsByteArray(site.SystemConfiguration.Beacons), out var configurationMessage, this.TimeoutMilliseconds);
            if (result == TxDataResult.Success)
            {
                Status = Resources.SetRadioConfiguration;
                result = this.ComPort.SetUwbRadioConfiguration(this.configuration.Radio.AsByteArray, 0, null, this.TimeoutMilliseconds);
                if (result == TxDataResult.Success)
                {
                    Status = Resources.SetPingTable;
                    result = this.ComPort.SetPingTable(site.NumberOfElementsInPingTable(site.PingTable), site.PingTable, out configurationMessage, this.TimeoutMilliseconds);
                    if (result == TxDataResult.Success)
                    {
                        Status = Resources.SetBeaconMapping;
                        result = this.ComPort.SetBeaconMapping(site.BeaconMapping, out configurationMessage, 50, this.TimeoutMilliseconds);
                        if (result == TxDataResult.Success)
                        {
                            Status = Resources.SetSiteConfigurationChecksum;
                            result = this.ComPort.SetSiteConfigurationChecksum(site.Checksum(0, protocolVersion), this.TimeoutMilliseconds);
                            if (result != TxDataResult.Success)
                            {
                                message.AppendLine($"{Resources.ErrorSettingSiteConfigurationChecksum}{Environment.NewLine}{result}");
                            }
                        }
                        else
                        {
                            message.AppendLine($"{Resources.ErrorSettingBeaconMapping}{Environment.NewLine}{result}");
                        }
                    }
                    else
                    {
                        message.AppendLine($"{Resources.ErrorSettingPingTable}{Environment.NewLine}{result}");
                    }
                }
                else
                {
                    message.AppendLine($"{Resources.ErrorSettingRadioConfiguration}{Environment.NewLine}{result}");
                }
            }
            else
            {
                message.AppendLine($"{Resources.ErrorSettingSiteConfiguration}{Environment.NewLine}{result}");
            }

            // The microcontroller is reset after every attempt, whether it succeeded or not.
            this.ComPort.ResetMicrocontroller();
            return result;
        }

        /// <summary>
        /// Reads the unit's protocol version and refuses the upload when it is above
        /// Site.CurrentProtocolVersion. It then reads the unique id, which must belong to a beacon
        /// in the configuration, and uploads the site using that beacon's friendly identifier.
        /// </summary>
        private TxDataResult UploadToBeacon(SystemSettings systemConfiguration, out StringBuilder message)
        {
            message = new StringBuilder();

            Status = Resources.GetProtocolVersion;
            var txResult = this.ComPort.GetProtocolVersion(out var protocolVersion, DefaultTimeoutMilliseconds);
            if (txResult == TxDataResult.Success)
            {
                // Units at the same or an older protocol version are accepted; a newer unit gets
                // the "out of date" message.
                if (Site.CurrentProtocolVersion >= protocolVersion)
                {
                    Status = Resources.ReadUnitSerialNumber;
                    txResult = this.ComPort.GetBeaconUniqueIdentifier(out var uniqueId, DefaultTimeoutMilliseconds);
                    if (txResult == TxDataResult.Success)
                    {
                        if (systemConfiguration.ContainsUnit(ConnectedUnitType.Beacon, uniqueId))
                        {
                            // ContainsUnit has just confirmed the id is present, and First takes
                            // the first beacon with that id for its friendly identifier.
                            txResult = this.UploadSiteSettings(uniqueId, systemConfiguration.Beacons.First(b => b.Identifier == uniqueId).FriendlyIdentifier, protocolVersion, out message);
                        }
                        else
                        {
                            // An unknown unit produces FailedOther, so the caller reports no
                            // success and leaves parsing off.
                            txResult = TxDataResult.FailedOther;
                            message.AppendLine(string.Format(Resources.BeaconNotDefined, uniqueId) + Environment.NewLine + Resources.PleaseCheckConfigurationTable);
                        }
                    }
                    else
                    {
                        message.AppendLine($"{Resources.ErrorReadingBeaconIdentifier}{Environment.NewLine}{txResult}");
                    }
                }
                else
                {
                    message.AppendLine("Software is out of date.\r\nPlease upgrade to latest version.");
                }
            }
            else
            {
                message.AppendLine($"Error reading protocol version.{Environment.NewLine}{txResult}");
            }

            return txResult;
        }

        /// <summary>
        /// Every step runs inside LPC mode. After the version and id checks, the site is uploaded
        /// with unique id 0 and friendly id 1. Then the measurement information for the rover whose
        /// Identifier matches the unit, the CAN block and the serial block are sent, stopping at
        /// the first failure. If LPC mode cannot be entered, the result is FailedOther.
        /// </summary>
        private TxDataResult UploadToRover(SystemSettings systemConfiguration, out StringBuilder message)
        {
            message = new StringBuilder();
            // Stays FailedOther when LPC mode cannot be entered, so a rover that never accepted
            // the mode counts as failed.
            var txResult = TxDataResult.FailedOther;

            Status = Resources.EnterLpcMode;
            if (ComPort.EnterLpcMode())
            {
                Status = Resources.GetProtocolVersion;
                txResult = this.ComPort.GetProtocolVersion(out var protocolVersion, DefaultTimeoutMilliseconds);
                if (txResult == TxDataResult.Success)
                {
                    if(Site.CurrentProtocolVersion >= protocolVersion)
                    {
                        Status = Resources.ReadUnitSerialNumber;
                        txResult = this.ComPort.GetBeaconUniqueIdentifier(out var uniqueId, DefaultTimeoutMilliseconds);
                        if (txResult == TxDataResult.Success)
                        {
                            if (systemConfiguration.ContainsUnit(ConnectedUnitType.Rover, uniqueId))
                            {
                                // UploadSiteSettings replaces message with its own builder, which
                                // already holds any site-upload error.
                                txResult = this.UploadSiteSettings(0, 1, protocolVersion, out message);
                                if (txResult == TxDataResult.Success)
                                {
                                    Status = IndoorPositioningSystem.Resources.SetMeasurementInformation;
                                    // The measurement block is built with ModeType.StaticMultipath
                                    // at the unit's reported protocol version.
                                    txResult = this.ComPort.SetMeasurementInformation(Configuration.SystemConfiguration.RoverAsByteArray(systemConfiguration.Rovers.First(r => r.Identifier == uniqueId), protocolVersion, ModeType.StaticMultipath), this.TimeoutMilliseconds);
                                    if (txResult == TxDataResult.Success)
                                    {
                                        Status = Resources.SetCanConfiguration;
                                        txResult = this.ComPort.SetCanConfiguration(this.configuration.Can.AsByteArray, this.TimeoutMilliseconds);
                                        if (txResult == TxDataResult.Success)
                                        {
                                            txResult = this.ComPort.SetSerialConfiguration(this.configuration.Serial.AsByteArray, this.TimeoutMilliseconds);
                                            if (txResult != TxDataResult.Success)
                                            {
                                                message.AppendLine($"{Resources.ErrorSettingSerialConfiguration}{Environment.NewLine}{txResult}");
                                            }
                                        }
                                        else
                                        {
                                            message.AppendLine($"{Resources.ErrorSettingCanConfiguration}{Environment.NewLine}{txResult}");
                                        }
                                    }
                                    else
                                    {
                                        message.AppendLine($"{IndoorPositioningSystem.Resources.ErrorSettingMeasurmentInformation}{Environment.NewLine}{txResult}");
                                    }
                                }
                            }
                            else
                            {
                                txResult = TxDataResult.FailedOther;
                                message.AppendLine(string.Format(IndoorPositioningSystem.Resources.RoverNotDefined, uniqueId) + Environment.NewLine + Resources.PleaseCheckConfigurationTable);
                            }
                        }
                        else
                        {
                            message.AppendLine($"{IndoorPositioningSystem.Resources.ErrorReadingRoverIdentifier}{Environment.NewLine}{txResult}");
                        }
                    }
                    else
                    {
                        message.AppendLine("Software is out of date.\r\nPlease upgrade to latest version.");
                    }
                }
                else
                {
                    message.AppendLine($"Error reading protocol version.{Environment.NewLine}{txResult}");
                }

                // Exit is attempted whenever entry succeeded. A failed exit adds a power-cycle
                // notice but leaves txResult unchanged.
                if (!ComPort.ExitLpcMode(DefaultTimeoutMilliseconds))
                {
                    message.AppendLine(IndoorPositioningSystem.Resources.ErrorOccuredResettingRoverUnit + Environment.NewLine + Resources.PleasePowerCycleUnit);
                }
            }
            else
            {
                message.AppendLine(Resources.FailedToEnterLpcMode);
            }

            return txResult;
        }

        private delegate void ClearPortName();

    }
}
