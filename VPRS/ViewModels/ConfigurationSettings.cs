/*
 * Holds the VPRS configuration edited in the UI: system, radio, CAN and serial sections plus a
 * list of register overrides. It loads and saves that configuration as indented JSON through
 * Newtonsoft. The constructor builds each section for the current variant and permission flags,
 * and the HasChanged getter combines the sections' change flags with this object's own. During a
 * JSON load, the deserialising hook empties the rover and beacon lists the constructor built, and
 * the deserialised hook then derives radio sensitivity from RegisterSet and rebuilds the original
 * beacons and rovers. Register changes arrive through the MVVM Light messenger, which registers
 * this object in the constructor and releases it in Dispose or the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using IndoorPositioningSystem;
using Racelogic.Core;
using Racelogic.Core.Win;
using Racelogic.Permissions;
using Newtonsoft.Json;
using System.IO;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight.Messaging;

namespace VPRS.ViewModels
{
    public class ConfigurationSettings : BaseClass, IDisposable
    { 
        #region Fields

        /// <summary>
        /// Filled once per process by the static constructor from the customer permissions file;
        /// the instance constructor tests it for function codes 55 and 53.
        /// </summary>
        private static readonly int[] SupportedFunctions;
        private CanSettings can;
        private ConnectedUnitType connectedUnit;
        private Version connectedUnitFirmwareVersion;
        private RadioSettings radioSettings;
        private SerialSettings serial;
        private string fileName;
        private byte connectedBeaconFriendlyIdentifier;
        private SystemSettings systemSettings;

        #endregion

        #region Constructor and Destructor

        static ConfigurationSettings()
        {
            // The static constructor runs before any instance is built, so the array is ready for
            // the Contains checks in the instance constructor.
            PermissionsFile.LoadCustomerFile(out SupportedFunctions);
        }

        public ConfigurationSettings()
        {
            // Every section is created before ClearHasChanged, which calls into each section and
            // would fail on a null one; Variant already holds Vprs here because property
            // initialisers run before the constructor body.
            systemSettings = new SystemSettings(Variant, SupportedFunctions.Contains(55));
            radioSettings = new RadioSettings(SupportedFunctions.Contains(53));
            can = new CanSettings(Variant);
            serial = new SerialSettings(Variant);
            // Clears the flags so that a freshly built configuration starts out unchanged.
            ClearHasChanged();

            // The delegates are bound to the systemSettings object that exists now; assigning a
            // new SystemConfiguration later does not rebind these commands.
            AddBeacon = new RacelogicCommand(
                systemSettings.ExecuteAddBeacon,
                systemSettings.CanAddBeacon);

            AddRover = new RacelogicCommand(
                systemSettings.ExecuteAddRover,
                systemSettings.CanAddRover);

            RemoveBeacon = new RacelogicCommand(
                systemSettings.ExecuteRemoveBeacon,
                systemSettings.CanRemoveBeacon);

            RemoveRover = new RacelogicCommand(
                systemSettings.ExecuteRemoveRover,
                systemSettings.CanRemoveRover);

            // The messenger keeps this object as a recipient until DisposeOfThis unregisters it.
            Messenger.Default.Register<List<RegisterSettings>>(this, OnRegisterSettingsChanged);

            Initialise();
        }

        /// <summary>
        /// Without an explicit Dispose, the finalizer still unregisters the object from the
        /// messenger.
        /// </summary>
        ~ConfigurationSettings()
        {
            Dispose();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Configuration Settings For System
        /// </summary>
        [DataMember( Order = 1 )]
        public SystemSettings SystemConfiguration
        {
            get
            {
                return systemSettings;
            }

            set
            {
                SetProperty( ref systemSettings, value, ref hasChanged );
            }
        }

        /// <summary>
        /// Tuning settings for the radio.
        /// </summary>
        [DataMember(Order = 2)]
        public RadioSettings Radio
        {
            get
            {
                return radioSettings;
            }

            set
            {
                SetProperty(ref radioSettings, value, ref hasChanged );
            }
        }

        /// <summary>
        /// Configuration for the CAN Bus.
        /// </summary>
        [DataMember(Order = 3)]
        public CanSettings Can
        {
            get
            {
                return can;
            }

            set
            {
                SetProperty(ref can, value, ref hasChanged );
            }
        }

        /// <summary>
        /// Configuration for the serial port.
        /// </summary>
        [DataMember(Order = 4)]
        public SerialSettings Serial
        {
            get
            {
                return serial;
            }

            set
            {
                SetProperty( ref serial, value, ref hasChanged );
            }
        }

        /// <summary>
        /// Stays null when there are no overrides; OnRegisterSettingsChanged keeps it that way by
        /// turning an emptied list back into null.
        /// </summary>
        [DataMember ( Order = 5 )]
        public List<RegisterSettings> RegisterSet { get; private set; }

        /// <summary>
        /// Command to add a beacon to the rover.
        /// </summary>
        public System.Windows.Input.ICommand AddBeacon
        {
            get;
            private set;
        }

        /// <summary>
        /// Command to add a rover.
        /// </summary>
        public System.Windows.Input.ICommand AddRover
        {
            get;
            private set;
        }

        /// <summary>
        /// Friendly identifier for the connected beacon.
        /// </summary>
        public byte ConnectedBeaconFriendlyIdentifier
        {
            get
            {
                return connectedBeaconFriendlyIdentifier;
            }

            set
            {
                connectedBeaconFriendlyIdentifier = value;
                RaisePropertyChanged( "ConnectedBeaconFriendlyIdentifier" );
            }
        }

        /// <summary>
        /// Unit that the hardware is connected to.
        /// </summary>
        public ConnectedUnitType ConnectedUnit
        {
            get
            {
                return connectedUnit;
            }

            set
            {
                // Assigning the same unit does nothing; a different unit resets the firmware
                // version, because that version belonged to the previous unit, without raising a
                // change for the version.
                if( connectedUnit != value )
                {
                    connectedUnit = value;
                    connectedUnitFirmwareVersion = null;
                    RaisePropertyChanged( "ConnectedUnit" );
                }
            }
        }

        /// <summary>
        /// Firmware version of the connected unit.
        /// </summary>
        public Version ConnectedUnitFirmwareVersion
        {
            get
            {
                return connectedUnitFirmwareVersion;
            }
            set
            {
                connectedUnitFirmwareVersion = value;
                RaisePropertyChanged( "ConnectedUnitFirmwareVersion" );
            }
        }

        /// <summary>
        /// File to save VPRS configuration to.
        /// </summary>
        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
                RaisePropertyChanged( "FileName" );
            }
        }

        /// <summary>
        /// Indicates if the configuration has changed.
        /// </summary>
        public override bool HasChanged
        {
            get
            {
                // True if any section or this object's own flag reports a change; the sections are
                // read through their properties or fields, so each must be non-null.
                return Radio.HasChanged ||
                    Can.HasChanged ||
                    serial.HasChanged ||
                    systemSettings.HasChanged || 
                    hasChanged;
            }

            // Writes go to the base class; ClearHasChanged relies on this setter to reset the
            // local flag.
            protected set => base.HasChanged = value;
        }

        /// <summary>
        /// Command to remove a beacon from the rover.
        /// </summary>
        public System.Windows.Input.ICommand RemoveBeacon
        {
            get;
            private set;
        }

        /// <summary>
        /// Command to remove a rover.
        /// </summary>
        public System.Windows.Input.ICommand RemoveRover
        {
            get;
            private set;
        }

        private VariantType Variant
        {
            get;
            set;
        } = VariantType.Vprs;

        #endregion

        #region Methods

        /// <summary>
        /// Loads a json file and deserialise it.
        /// </summary>
        /// <param name="filename">File to deserialise.</param>
        /// <returns>Configuration settings object or null if failed to deserialise.</returns>
        public static ConfigurationSettings LoadConfigurationFile(string filename)
        {
            ConfigurationSettings data = null;

            try
            {
                // An unreadable file, invalid JSON, or a file whose content deserialises to null
                // ends in the catch block, which shows the error, and the method returns null.
                data = JsonConvert.DeserializeObject<ConfigurationSettings>(File.ReadAllText(filename));
                // The field is set directly, so no FileName change notification is raised during a
                // load.
                data.fileName = filename;
                // These run again here, although the deserialised hook has already called
                // Initialise.
                data.SystemConfiguration.CreateOriginalBeacons();
                data.SystemConfiguration.CreateOriginalRovers();
                // Cleared last, so the assignments made while loading are not reported as user
                // changes.
                data.ClearHasChanged();
            }
            catch (Exception err)
            {
                // The error is also sent through the messenger as a warning, so a subscriber can
                // show it to the user.
                Console.WriteLine(err.Message);
                Messenger.Default.Send<ShowWarningParam>(new ShowWarningParam(err.Message));
            }

            return data;
        }

        /// <summary>
        /// Serialises the configuration into a json.
        /// </summary>
        /// <param name="filename">Filename to save file as.</param>
        /// <param name="configuration">Configuration object to serialise.</param>
        public static void SaveConfigurationFile(string filename, ConfigurationSettings configuration)
        {
            // If the write throws, the exception propagates; FileName and the change flags are
            // updated only after a successful write.
            File.WriteAllText(filename, JsonConvert.SerializeObject(configuration, Newtonsoft.Json.Formatting.Indented));
            configuration.FileName = filename;
            configuration.ClearHasChanged();
        }

        /// <summary>
        /// Clears the changed flags of the configuration and all its sections.
        /// </summary>
        public override void ClearHasChanged()
        {
            Radio.ClearHasChanged();
            Can.ClearHasChanged();
            Serial.ClearHasChanged();
            SystemConfiguration.ClearHasChanged();
            HasChanged = false;
        }

        private void Initialise()
        {
            systemSettings.CreateOriginalBeacons();
            systemSettings.CreateOriginalRovers();
        }

        [OnDeserializing]
        private void OnDataContractDeserializing(StreamingContext context)
        {
            // The constructor has already filled these lists through Initialise, so they are
            // emptied to keep its entries out of those read from the file.
            SystemConfiguration.Rovers.Clear();
            SystemConfiguration.Beacons.Clear();
        }

        [OnDeserialized]
        private void OnDataContractDeserialized(StreamingContext context)
        {
            // Radio sensitivity is derived from the loaded register overrides, and RegisterSet may
            // be null when the file held none.
            Radio.SensitivityTuning = RegisterSettings.GetSensitivity(RegisterSet);
            Initialise();
        }

        #endregion

        /// <summary>
        /// Handles a register-settings message. Stored entries whose Register matches a new entry,
        /// ignoring case, are removed. Copies of all new entries are added only when every one has
        /// a non-empty Value. For example, stored {A=1, B=2} with message {a=""} leaves {B=2};
        /// stored {B=2} with message {B=""} empties the list, which becomes null, so an empty Value
        /// works as a removal.
        /// </summary>
        void OnRegisterSettingsChanged(List<RegisterSettings> settings)
        {
            //get rid of anything in teh list that is in the new one
            if (RegisterSet != null)
            {
                int count = 0;
                // The index advances only when nothing was removed, because RemoveAt shifts the
                // next entry into the same position.
                while (count < RegisterSet.Count)
                {
                    bool remove = false;
                    foreach (RegisterSettings r in settings)
                    {
                        if (String.Equals(RegisterSet[count].Register, r.Register, StringComparison.OrdinalIgnoreCase))
                        {
                            RegisterSet.RemoveAt(count);
                            remove = true;
                            break;
                        }
                    }
                    if (!remove)
                        count++;
                }
            }

            // Counts the entries with a null or empty Value; a single one blocks the whole message
            // from being added.
            if (settings.Sum(s => String.IsNullOrEmpty(s.Value) ? 1 : 0) == 0)
            {
                if (RegisterSet == null)
                    RegisterSet = new List<RegisterSettings>();

                foreach (RegisterSettings r in settings)
                {
                    // New objects are stored so that later edits to the message's instances do not
                    // change RegisterSet.
                    RegisterSet.Add(new RegisterSettings()
                    {
                        Register = r.Register,
                        Offset = r.Offset,
                        Value = r.Value,
                        Mask = r.Mask
                    });
                }
            }

            // An empty list is normalised to null, so callers test RegisterSet for null rather
            // than for an empty list.
            if (RegisterSet != null && RegisterSet.Count == 0)
                RegisterSet = null;
        }

        #region Dispose

        /// <summary>
        /// Guards DisposeOfThis so that unregistration happens only once.
        /// </summary>
        protected internal bool IsDisposed { get; private set; }

        public void Dispose()
        {
            DisposeOfThis();
            // After an explicit Dispose, the finalizer is skipped because the cleanup has already
            // run.
            GC.SuppressFinalize(this);
        }

        protected virtual void DisposeOfThis()
        {
            if (!IsDisposed)
            {
                // After this call the object no longer receives register-settings messages or
                // stays referenced by the messenger.
                Messenger.Default.Unregister<List<RegisterSettings>>(this, OnRegisterSettingsChanged);
                IsDisposed = true;
            }
        }

        #endregion
    }
}
