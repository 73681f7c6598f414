using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections.Specialized;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using Racelogic.Core;
using GalaSoft.MvvmLight.Messaging;
using IndoorPositioningSystem.Helper;

namespace IndoorPositioningSystem
{
    /// <summary>
    /// The configuration of a site for the indoor positioning system (how many beacons it contains and where they are etc)
    /// </summary>
    [DataContract]
    public class Site : BaseClass, IDataErrorInfo, IDisposable
    {
        /// <summary>
        /// Gets or sets the totol number of beacons that the site can contain
        /// </summary>
        public static int MaximumNumberOfBeaconsAllowed = 240;

        /// <summary>
        /// Get or sets the maximum number of beacons to be used when ranging
        /// </summary>
        public static int MaximumNumberOfPingTableElementsAllowedHighDynamics = 8;

        /// <summary>
        /// Get or sets the maximum number of beacons to be used when ranging
        /// </summary>
        public static int MaximumNumberOfPingTableElementsAllowedHighAccuracy = 12;

        /// <summary>
        /// The current protocol format for communicating with the units (via firmware)
        /// </summary>
        public static readonly int CurrentProtocolVersion = 4;

        /// <summary>
        /// The protocol version supported when the units were last updated
        /// </summary>
        public static readonly int KeepQuietProtocolVersion = 2;

        /// <summary>
        /// The distance between two beacons at or above which one is not ranged to from the other
        /// </summary>
        public static int MaximumDistanceBetweenBeacons = int.MaxValue;

        /// <summary>
        /// The number of beacons above which auto-mode operation checks the distances between the beacons
        /// </summary>
        public const int MaximumNumberOfBeaconsForAutoModeBeforeDistanceCheckRequired = 9;

        /// <summary>
        /// The maximum distance two beacons should be apart (in meters) for auto-mode operation without requiring a distance check
        /// </summary>
        public const int MaximumDistanceForAutoModeToReturnHighDynamics = 80;

        /// <summary>
        /// The default output methods to be used in the beacon/rover
        /// </summary>
        private const BinaryOutputType DefaultBinaryOutput = BinaryOutputType.Status | BinaryOutputType.Orientation | BinaryOutputType.Velocity | BinaryOutputType.Uncertainty;

        /// <summary>
        /// Holds the site altitude in metres
        /// </summary>
        private double altitudeMetres;

        /// <summary>
        /// Contains the file name to save the configuration to, or the name of the file that was opened to obtain this configuration
        /// </summary>
        private string fileName;

        /// <summary>
        /// Stores the latitude of the origin of the site in radians
        /// </summary>
        private double latitudeRadians;

        /// <summary>
        /// Stores the longitude of the origin of the site in radians
        /// </summary>
        private double longitudeRadians;

        /// <summary>
        /// The CAN configuration settings associated with the site
        /// </summary>
        private CanSettings canSettings;

        /// <summary>
        /// Serial settings within the here
        /// </summary>
        private SerialSettings serialSettings;

        /// <summary>
        /// The site's rotation angle relative to true north, where East is +ve
        /// </summary>
        private double rotationAngle;

        /// <summary>
        /// The list of functions (int IDs) supported in the customer file
        /// </summary>
        private static readonly int[] SupportedFunctions;

        /// <summary>
        /// Sets the beacons of the system configuration when reading a site file
        /// </summary>
        [JsonProperty]
        private ObservableCollection<Beacon> Beacons
        {
            // Has no getter, so it is filled from a site file but never written to one. It
            // replaces the collection inside SystemConfiguration, which already exists because
            // field initialisers run before the internal constructor.
            set => this.SystemConfiguration.Beacons = value;
        }

        /// <summary>
        /// Sets the configuration type from a stand alone flag when reading a site file
        /// </summary>
        [JsonProperty]
        private bool IsStandAlone
        {
            // Goes through the Configuration setter, so reading this also resets the serial output
            // mode and, for Vb3iConnected, turns off the Kalman filter and block beacon detection.
            set => this.Configuration = value ? ConfigurationType.StandAlone : ConfigurationType.Vb3iConnected;
        }

        /// <summary>
        /// Sets the mode of the system configuration when reading a site file
        /// </summary>
        [JsonProperty]
        private ModeType Mode
        {
            set => this.SystemConfiguration.Mode = value;
        }

        /// <summary>
        /// Sets the Kalman filter and serial output mode from an output mode when reading a site file
        /// </summary>
        [JsonProperty]
        private OutputModeType OutputMode
        {
            set
            {
                // Maps one stored output mode onto two properties: the Kalman filter is on only
                // for the Kalman-enabled standalone mode.
                this.IsKalmanFilterEnabled = value == OutputModeType.VipsStandaloneKalmanFilterEnabled;
                // Only Vb3iLegacy maps to Vb3iIntegration. Every other stored mode maps to
                // RacelogicBinary.
                this.SerialOutputMode = value == OutputModeType.Vb3iLegacy ? SerialOutputModeType.Vb3iIntegration : SerialOutputModeType.RacelogicBinary;
            }
        }

        /// <summary>
        /// Sets the binary output from a bit field when reading a site file
        /// </summary>
        [JsonProperty]
        private uint OutputFormat
        {
            set
            {
                // A field equal to this exact value selects DefaultBinaryOutput. Any other value
                // is decoded bit by bit.
                if (value == 2947526575u)
                {
                    this.BinaryOutput = DefaultBinaryOutput;
                }
                else
                {
                    var output = BinaryOutputType.None;
                    // Only as many low bits are read as BinaryOutputType has defined values, and
                    // bit n becomes (BinaryOutputType)(1 << n). Example: 5 (binary 101) gives the
                    // flags 1 and 4. Higher bits are dropped.
                    for (var bit = 0; bit < Enum.GetValues(typeof(BinaryOutputType)).Length; bit++)
                    {
                        if ((value & 1u) == 1u)
                        {
                            output |= (BinaryOutputType)(1 << bit);
                        }

                        // Shifts the next bit down to position 0.
                        value >>= 1;
                    }

                    this.BinaryOutput = output;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Site"/> class for the given variant.
        /// </summary>
        public Site(VariantType variant)
        {
            // Hooked before anything else, so any mode change recalculates the ping table.
            this.systemSettings.OnModeChanged = OnModeChanged;

            this.CreationDateTime = DateTime.Now;
            this.Variant = variant;
            this.canSettings = new CanSettings(variant);
            this.serialSettings = new SerialSettings(variant);

            // Clears the change flags after the initial values are set, so a new site starts out
            // unchanged.
            this.ClearHasChanged();

            this.Initialise();

            // Register for messenger
            Messenger.Default.Register<List<RegisterSettings>>(this, this.OnRegisterSettingsChanged);
            // These registrations are removed only in DisposeOfThis.
            Messenger.Default.Register<OutputRate>(this, this.OnOutputRateChanged);
        }
        
        /// <summary>
        /// Prevents a default instance of the <see cref="Site"/> class from being created. This constructor is required by data contract deserialisation when the object is streamed back from file
        /// </summary>
        internal Site()
        {
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="Site"/> class.
        /// </summary>
        ~Site()
        {
            // Disposing from the finaliser removes the messenger registrations and event handlers.
            this.Dispose();
        }

        /// <summary>
        /// Gets or sets the identifier. Only available for the VIPS variant.
        /// </summary>
        /// <value>The identifier.</value>
        public override uint Identifier
        {
            get
            {
                // Other variants show a message box and then throw InvalidOperationException.
                if (this.Variant == VariantType.Vips)
                {
                    return base.Identifier;
                }

                System.Windows.Forms.MessageBox.Show($"Don't want to access site.Identifier, need to use the identifier of the rover.");
                throw new InvalidOperationException("Don't want to access site.Identifier, need to use the identifier of the rover.");
            }

            set =>
                base.Identifier = value;
        }

        /// <summary>
        /// Gets the validation error for the given property
        /// </summary>
        public string this[string propertyName] { get { return null; } }

        /// <summary>
        /// DataErrorInfo interface for data validation
        /// </summary>
        public string Error
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the maximum number of ping table elements allowed.
        /// </summary>
        public int MaximumNumberOfPingTableElementsAllowed =>
            (this.SystemConfiguration.Mode == ModeType.HighAccuracy ||
             this.SystemConfiguration.Mode == ModeType.Auto)
                ? MaximumNumberOfPingTableElementsAllowedHighAccuracy
                : MaximumNumberOfPingTableElementsAllowedHighDynamics;

        /// <summary>
        /// Gets the number of beacons belonging to the site
        /// </summary>
        public byte NumberOfBeacons
        {
            // A missing SystemConfiguration counts as 0. The count is cut to a byte.
            get => (byte)(this.SystemConfiguration?.Beacons.Count ?? 0);
        }

        /// <summary>
        /// Sets the BEACON_SITE configuration as a byte array
        /// </summary>
        public byte[] ConfigurationAsByteArray(uint identifier, int protocolVersion)
        {
            // Any version other than 0 to 3, including negative ones, gets the version 4 layout.
            switch (protocolVersion)
            {
                case 0: return ConfigurationAsByteArray_ProtocolVer0(identifier);
                case 1: return ConfigurationAsByteArray_ProtocolVer1(identifier);
                case 2: return ConfigurationAsByteArray_ProtocolVer2(identifier);
                case 3: return ConfigurationAsByteArray_ProtocolVer3(identifier);
                default: return ConfigurationAsByteArray_ProtocolVer4(identifier);
            }
        }

        private byte[] ConfigurationAsByteArray_ProtocolVer0(uint identifier)
        {
            // Latitude and longitude are sent in degrees as single-precision values. The outdoor
            // flag is inverted: true is sent as 0. Here Configuration is collapsed to 0 or 1,
            // where later layouts send the raw enum byte.
            return new List<byte>()
                .Append((ushort)identifier)                                           //// Rover's unique id
                .Append(Convert.ToSingle(this.LatitudeRadians * Maths.RadiansToDegrees))  //// Latitude
                .Append(Convert.ToSingle(this.LongitudeRadians * Maths.RadiansToDegrees)) //// Longitude
                .Append(Convert.ToSingle(this.AltitudeMetres))                            //// Altitude
                .Append(Convert.ToSingle(this.RotationAngleRadians))                      //// Rotation
                .Append(this.IsOutdoorIndoor ? (byte)0 : (byte)1)                         //// Outdoor mode
                .Append(this.Configuration == ConfigurationType.StandAlone ? (byte)0 : (byte)1)                //// Configuration type ==> StandAlone will be 0 // Integrated will be 1
                .Append(this.CreationDateTime)                                            //// Time of creation - yyyy, mm, dd, hh, mm, ss
                .Append(this.NumberOfBeacons)                                             //// Number of beacons
                .ToArray();
        }

        [Obsolete("Only used for uploading config to units that support protocol version 1")]
        private byte[] ConfigurationAsByteArray_ProtocolVer1(uint identifier)
        {
            return new List<byte>()
                .Append((ushort)identifier)                                              //// Rover's unique id
                .Append(Convert.ToSingle(this.LatitudeRadians * Maths.RadiansToDegrees))     //// Latitude
                .Append(Convert.ToSingle(this.LongitudeRadians * Maths.RadiansToDegrees))    //// Longitude
                .Append(Convert.ToSingle(this.AltitudeMetres))                               //// Altitude
                .Append(Convert.ToSingle(this.RotationAngleRadians))                         //// Rotation
                .Append(this.IsOutdoorIndoor ? (byte)0 : (byte)1)                            //// Outdoor mode
                .Append((byte)this.Configuration)                                            //// Configuration type -> StandAlone will be 0 -> Integrated will be 1
                .Append((byte)this.ModeAsHighAccuracyOrHighDynamic)                          //// HighDynamics/HighAccuracy mode
                .Append((byte)this.GetOutputMode(this.SerialOutputMode, this.IsKalmanFilterEnabled))               //// Output Mode: Vb3iLegacy = 0, Vips = 1, Vips-KF = 2
                .Append((int)this.BinaryOutput)                                              //// Binary output format
                .Append(this.SystemConfiguration.SystemFilterLatency * 10)                   //// System Filter latency in ms
                .Append(this.CreationDateTime)                                               //// Time of creation - yyyy, mm, dd, hh, mm, ss
                .Append(this.NumberOfBeacons)                                                //// Number of beacons
                .ToArray();
        }

        /// <summary>
        /// Same as version 1 except that the output mode is the packed uint from GetOutputMode,
        /// which carries the output rate.
        /// </summary>
        private byte[] ConfigurationAsByteArray_ProtocolVer2(uint identifier)
        {
            return new List<byte>()
                .Append((ushort)identifier)                                              //// Rover's unique id
                .Append(Convert.ToSingle(this.LatitudeRadians * Maths.RadiansToDegrees))     //// Latitude
                .Append(Convert.ToSingle(this.LongitudeRadians * Maths.RadiansToDegrees))    //// Longitude
                .Append(Convert.ToSingle(this.AltitudeMetres))                               //// Altitude
                .Append(Convert.ToSingle(this.RotationAngleRadians))                         //// Rotation
                .Append(this.IsOutdoorIndoor ? (byte)0 : (byte)1)                            //// Outdoor mode
                .Append((byte)this.Configuration)                                            //// Configuration type -> StandAlone will be 0 -> Integrated will be 1
                .Append((byte)this.ModeAsHighAccuracyOrHighDynamic)                          //// HighDynamics/HighAccuracy mode
                .Append(this.GetOutputMode(this.SerialOutputMode, this.IsKalmanFilterEnabled, this.SystemConfiguration.OutputRateHz))               //// Output Mode: Vb3iLegacy = 0, Vips = 1, Vips-KF = 2
                .Append((int)this.BinaryOutput)                                              //// Binary output format
                .Append(this.SystemConfiguration.SystemFilterLatency * 10)                   //// System Filter latency in ms
                .Append(this.CreationDateTime)                                               //// Time of creation - yyyy, mm, dd, hh, mm, ss
                .Append(this.NumberOfBeacons)                                                //// Number of beacons
                .ToArray();
        }

        /// <summary>
        /// Same as version 2 except that latitude and longitude are appended as doubles rather than
        /// singles.
        /// </summary>
        private byte[] ConfigurationAsByteArray_ProtocolVer3(uint identifier)
        {
            return new List<byte>()
                .Append((ushort)identifier)                                              //// Rover's unique id
                .Append(this.LatitudeRadians * Maths.RadiansToDegrees)                   //// Latitude
                .Append(this.LongitudeRadians * Maths.RadiansToDegrees)                  //// Longitude
                .Append(Convert.ToSingle(this.AltitudeMetres))                               //// Altitude
                .Append(Convert.ToSingle(this.RotationAngleRadians))                         //// Rotation
                .Append(this.IsOutdoorIndoor ? (byte)0 : (byte)1)                            //// Outdoor mode
                .Append((byte)this.Configuration)                                            //// Configuration type -> StandAlone will be 0 -> Integrated will be 1
                .Append((byte)this.ModeAsHighAccuracyOrHighDynamic)                          //// HighDynamics/HighAccuracy mode
                .Append(this.GetOutputMode(this.SerialOutputMode, this.IsKalmanFilterEnabled, this.SystemConfiguration.OutputRateHz))               //// Output Mode: Vb3iLegacy = 0, Vips = 1, Vips-KF = 2
                .Append((int)this.BinaryOutput)                                              //// Binary output format
                .Append(this.SystemConfiguration.SystemFilterLatency * 10)                   //// System Filter latency in ms
                .Append(this.CreationDateTime)                                               //// Time of creation - yyyy, mm, dd, hh, mm, ss
                .Append(this.NumberOfBeacons)                                                //// Number of beacons
                .ToArray();
        }

        /// <summary>
        /// Same as version 3 with the system options added as a uint before the creation time.
        /// </summary>
        private byte[] ConfigurationAsByteArray_ProtocolVer4(uint identifier)
        {
            return new List<byte>()
                .Append((ushort)identifier)                                              //// Rover's unique id
                .Append(this.LatitudeRadians * Maths.RadiansToDegrees)                   //// Latitude
                .Append(this.LongitudeRadians * Maths.RadiansToDegrees)                  //// Longitude
                .Append(Convert.ToSingle(this.AltitudeMetres))                               //// Altitude
                .Append(Convert.ToSingle(this.RotationAngleRadians))                         //// Rotation
                .Append(this.IsOutdoorIndoor ? (byte)0 : (byte)1)                            //// Outdoor mode
                .Append((byte)this.Configuration)                                            //// Configuration type -> StandAlone will be 0 -> Integrated will be 1
                .Append((byte)this.ModeAsHighAccuracyOrHighDynamic)                          //// HighDynamics/HighAccuracy mode
                .Append(this.GetOutputMode(this.SerialOutputMode, this.IsKalmanFilterEnabled, this.SystemConfiguration.OutputRateHz))               //// Output Mode: Vb3iLegacy = 0, Vips = 1, Vips-KF = 2
                .Append((int)this.BinaryOutput)                                              //// Binary output format
                .Append(this.SystemConfiguration.SystemFilterLatency * 10)                   //// System Filter latency in ms
                .Append((uint)this.SystemConfiguration.Options)                              //// System options
                .Append(this.CreationDateTime)                                               //// Time of creation - yyyy, mm, dd, hh, mm, ss
                .Append(this.NumberOfBeacons)                                                //// Number of beacons
                .ToArray();
        }

        /// <summary>
        /// The beacon mapping table for mapping both the dynamic ID (1 byte long used by Data Slicer) and the unique ID (2 byte long used by VBOX 3i)
        /// </summary>
        public List<(byte FriendlyId, uint Identifier)> BeaconMapping
        {
            get
            {
                // Follows the order of the Beacons list and builds a new list on every read.
                var mapping = new List<(byte FriendlyId, uint Identifier)>();
                foreach (var b in this.SystemConfiguration.Beacons)
                {
                    mapping.Add((b.FriendlyIdentifier, b.Identifier));
                }

                return mapping;
            }
        }

        /// <summary>
        /// Gets or sets the creation date time.
        /// </summary>
        /// <value>The creation date time.</value>
        [DataMember(Order = 1)]
        public DateTime CreationDateTime
        {
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets the latitude of the site in radians
        /// </summary>
        [DataMember(Order = 2)]
        public double LatitudeRadians
        {
            get => this.latitudeRadians;
            set => this.SetProperty(ref this.latitudeRadians, value, ref this.hasChanged);
        }

        /// <summary>
        /// Gets or sets the longitude of the site in radians
        /// </summary>
        [DataMember(Order = 3)]
        public double LongitudeRadians
        {
            get => this.longitudeRadians;
            set => this.SetProperty(ref this.longitudeRadians, value, ref this.hasChanged);
        }

        /// <summary>
        /// Gets or sets the altitude of the site in metres
        /// </summary>
        [DataMember(Order = 4)]
        public double AltitudeMetres
        {
            get => this.altitudeMetres;
            set => this.SetProperty(ref this.altitudeMetres, value, ref this.hasChanged);
        }

        /// <summary>
        /// Gets or sets the rotation angle of the site in radians, where East is +ve
        /// </summary>
        [DataMember(Order = 5)]
        public double RotationAngleRadians
        {
            get => this.rotationAngle;
            set => this.SetProperty(ref this.rotationAngle, value, ref this.hasChanged);
        }

        /// <summary>
        /// Gets or sets the system configuration associated with the site
        /// </summary>
        [DataMember(Order = 6)]
        public SystemSettings SystemConfiguration
        {
            get => this.systemSettings;
            set => this.SetProperty(ref this.systemSettings, value, ref this.hasChanged);
        }

        /// <summary>
        /// Gets or sets the radio associated with the site
        /// </summary>
        [DataMember(Order = 7)]
        public RadioSettings Radio
        {
            get => this.radioSettings;
            set => this.SetProperty(ref this.radioSettings, value, ref this.hasChanged);
        }

        /// <summary>
        /// Gets or sets the can settings associated with the site
        /// </summary>
        [DataMember(Order = 8)]
        public CanSettings Can
        {
            get => this.canSettings;
            set => this.SetProperty(ref this.canSettings, value, ref this.hasChanged);
        }

        /// <summary>
        /// Gets or sets the serial settings associated with the site
        /// </summary>
        [DataMember(Order = 9)]
        public SerialSettings Serial
        {
            get => this.serialSettings;
            set => this.SetProperty(ref this.serialSettings, value, ref this.hasChanged);
        }

        /// <summary>
        /// The user-defined ping table
        /// </summary>
        [DataMember(Order = 10)]
        public List<List<byte>> PingTable
        {
            get => this.pingTable;
            set
            {
                // This setter does not set hasChanged. Changes to the table are found by comparing
                // it with OriginalPingTable in HasChanged.
                this.pingTable = value;
                RaisePropertyChanged(nameof(this.PingTable));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the beacons are being used indoors OR outdoors (used on VB3i+)
        /// </summary>
        /// <value>
        /// <c>true</c> if outdoor; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Order = 11)]
        public bool IsOutdoorIndoor
        {
            // Reads as false unless the site is Vb3iConnected. The stored value is kept, so
            // switching back restores it.
            get => this.Configuration == ConfigurationType.Vb3iConnected ? this.isOutdoorIndoor : false;
            set => this.SetProperty(ref this.isOutdoorIndoor, value, ref this.hasChanged);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the beacons are connected to a VB3i via a CAN bus. If false, the beacons will be in Stand Alone configuration mode.
        /// </summary>
        /// <value>
        /// <c>true</c> if the beacons are configured to connect to a VB3i; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Order = 12)]
        public ConfigurationType Configuration
        {
            get => this.configuration;
            set
            {
                // The order matters. The available modes are refreshed first, so the check below
                // sees the list for the new configuration.
                this.SetProperty(ref this.configuration, value, ref this.hasChanged);
                RaisePropertyChanged(nameof(this.AvailableOutputModes));

                if (!this.AvailableOutputModes.Contains(this.SerialOutputMode))
                {
                    // Vb3iConnected only offers Vb3iIntegration. Standalone falls back to
                    // RacelogicBinary, and setting SerialOutputMode may in turn reset the output
                    // rate.
                    this.SerialOutputMode = this.AvailableOutputModes[0];
                }

                // A Vb3iConnected site always has the Kalman filter and block beacon detection
                // off.
                if (value == ConfigurationType.Vb3iConnected)
                {
                    this.IsKalmanFilterEnabled = false;
                    this.SystemConfiguration.IsBlockBeaconDetectionEnabled = false;
                }


                this.RaisePropertyChanged(nameof(this.PositionOutput));
            }
        }

        /// <summary>
        /// Gets the register set of register tweaks supported by the firmware and DLL
        /// </summary>
        [DataMember(Order = 13)]
        public List<RegisterSettings> RegisterSet { get; private set; }

        /// <summary>
        /// Gets or sets the binary output format 16bit
        /// </summary>
        [DataMember(Order = 14)]
        public BinaryOutputType BinaryOutput
        {
            get => this.binaryOutput;
            set => this.SetProperty(ref this.binaryOutput, value, ref this.hasChanged);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the user is using the Kalman Filter
        /// </summary>
        [DataMember(Order = 15)]
        public bool IsKalmanFilterEnabled
        {
            get => this.isKalmanFilterEnabled;
            set
            {
                this.SetProperty(ref this.isKalmanFilterEnabled, value, ref this.hasChanged);
            }
        }

        /// <summary>
        /// Gets or sets the serial output mode.
        /// </summary>
        [DataMember(Order = 16)]
        public SerialOutputModeType SerialOutputMode
        {
            get => this.serialOutputMode;
            set
            {
                this.SetProperty(ref this.serialOutputMode, value, ref this.hasChanged);
                // Vb3iIntegration only offers 100 Hz, so switching to it forces OutputRateHz to
                // 100 Hz.
                this.RaisePropertyChanged(nameof(this.VipsAvailableOutputRates));

                if (!this.VipsAvailableOutputRates.Contains(this.SystemConfiguration.OutputRateHz))
                {
                    this.SystemConfiguration.OutputRateHz = this.VipsAvailableOutputRates[0];
                }
            }
        }

        /// <summary>
        /// Gets the serial output modes available.
        /// </summary>
        public ReadOnlyCollection<SerialOutputModeType> AvailableOutputModes
        {
            get =>
                this.Configuration == ConfigurationType.Vb3iConnected ?
                new ReadOnlyCollection<SerialOutputModeType>(new List<SerialOutputModeType>() { SerialOutputModeType.Vb3iIntegration }) :
                new ReadOnlyCollection<SerialOutputModeType>(new List<SerialOutputModeType>() { SerialOutputModeType.RacelogicBinary, SerialOutputModeType.NmeaGga });
        }

        /// <summary>
        /// Gets a value indicating whether the beacon list must be updated, only used as a MVVM API hook
        /// </summary>
        public bool ForceBeaconListUpdate
        {
            get;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the site has changed since it was last saved/load
        /// </summary>
        public override bool HasChanged
        {
            // The ping table is compared by content with the snapshot taken on load, save or
            // Initialise, so editing a row in place also counts as a change.
            get => this.Radio.HasChanged || this.SystemConfiguration.HasChanged || this.Can.HasChanged || this.Serial.HasChanged || this.PingTableHasChanged(this.PingTable, this.OriginalPingTable) || base.HasChanged;
            protected internal set => base.HasChanged = value;
        }    
        /// <summary>
        /// Gets the ping table and the associated data that goes with it (preceeded by the length of the ping table)
        /// </summary>
        public byte[] PingTableAsByteArray
        {
            // The layout is one byte for the row count, one for the element count, then each row
            // at the element-count length, matching the ping-table part of Checksum. A null table
            // gives null.
            get =>
                this.PingTable == null ? null : new byte[0].Append((byte)this.PingTable.Count).Append(this.NumberOfElementsInPingTable(this.PingTable)).AppendBeaconElements(this.PingTable, (ba, beacon) => ba.AppendFixedLengthByteArray(beacon.ToArray(), this.NumberOfElementsInPingTable(this.PingTable)));
        }

        /// <summary>
        /// Gets or sets the file name to save the configuration to, or the file name that was opened to obtain this configuration
        /// </summary>
        public string FileName
        {
            get => this.fileName;
            set
            {
                this.fileName = value;
                this.RaisePropertyChanged(nameof(this.FileName));
            }
        }

        /// <summary>
        /// Gets the number of elements in ping table.
        /// </summary>
        /// <param name="pingTable">The ping table.</param>
        public byte NumberOfElementsInPingTable(List<List<byte>> pingTable)
        {
            // With no ping table the count is 0 whatever the number of beacons.
            if (pingTable == null)
            {
                return 0;
            }

            // Uses the resolved mode, so a site in Auto only uploads 12 elements when Auto
            // resolves to HighAccuracy. Examples: 5 beacons give 5; 20 beacons in HighDynamics
            // give 8; 20 beacons in Auto resolving to HighAccuracy give 12.
            return (byte)Math.Min(this.SystemConfiguration.Beacons.Count, this.ModeAsHighAccuracyOrHighDynamic == ModeType.HighAccuracy ? MaximumNumberOfPingTableElementsAllowedHighAccuracy : MaximumNumberOfPingTableElementsAllowedHighDynamics);
        }

        /// <summary>
        /// Checksum calculation is ping table count+ for each beacon in ping table -> the first x ping table bytes (where X is all entries in PingTableEntries)
        /// </summary>
        public ushort Checksum(uint identifier, int protocolVersion)
        {
            // The bytes are hashed in the order StandardUploadToVips sends them: site
            // configuration, beacons, radio, register count and registers, ping table row count,
            // element count, then each row. Any change to one of those layouts changes the
            // checksum the unit is given.
            var bytes = this.ConfigurationAsByteArray(identifier, protocolVersion)
                .Append(this.BeaconAsByteArray(this.SystemConfiguration.Beacons))
                .Append(this.Radio.AsByteArray);
            var registerSetBytes = this.RegisterSetAsByteArray(this.RegisterSet);
            var numberOfRegisters = (byte)(this.RegisterSet?.Count ?? 0);
            // The register count byte is always included, even when it is zero. The register bytes
            // follow only when there is at least one register.
            bytes = registerSetBytes == null ? bytes.Append(numberOfRegisters) : bytes.Append(numberOfRegisters).Append(registerSetBytes);
            var pingTableCount = this.NumberOfElementsInPingTable(this.PingTable);
            // PingTable must be non-null here. The row count is the full list, including the
            // search-pattern row.
            bytes = bytes.Append((byte)this.PingTable.Count).Append(pingTableCount);
            foreach (var entry in this.PingTable)
            {
                // Take trims each row to the element count. A shorter row contributes all its
                // bytes without padding. Example: a 12-element row with a count of 8 adds only its
                // first 8 bytes.
                bytes = bytes.Append(entry.Take(pingTableCount).ToArray());
            }

            // The calculated value is cut to its low 16 bits.
            return (ushort)Racelogic.Core.Checksum.Calculate(bytes, (uint)bytes.Length, 0x1021u);
        }

        /// <summary>
        /// Gets or sets the variant this site file should be configured to work with
        /// </summary>
        public VariantType Variant { get; private set; }

        /// <summary>
        /// Gets the very fixed variant outputl rates available to VIPS variants
        /// </summary>
        public ReadOnlyCollection<OutputRate> VipsAvailableOutputRates
        {
            get
            {
                // 100 Hz is always first, which makes it the fallback the SerialOutputMode setter
                // uses.
                var result = new List<OutputRate>() { OutputRate.OneHundredHz };

                if (this.SerialOutputMode != SerialOutputModeType.Vb3iIntegration)
                {
                    result.Add(OutputRate.FiftyHz);
                    result.Add(OutputRate.TwentyHz);
                    result.Add(OutputRate.TenHz);
                    result.Add(OutputRate.FiveHz);                    
                    result.Add(OutputRate.OneHz);
                }

                return new ReadOnlyCollection<OutputRate>(result);
            }
        }

        /// <summary>
        /// The current ranging mode of the site, with auto mode resolved to either high accuracy or high dynamics
        /// </summary>
        public ModeType ModeAsHighAccuracyOrHighDynamic
        {
            get
            {
                // Auto resolves to HighDynamics when there are more than three rovers, or when
                // there are no more than nine beacons. A null Rovers list counts as not more than
                // three.
                if (this.SystemConfiguration.Mode == ModeType.Auto)
                {
                    if (this.SystemConfiguration.Rovers?.Count > SystemSettings.MaximumNumberOfRoversAllowedVipsHighAccuracy)
                    {
                        return ModeType.HighDynamics;
                    }

                    if (!(this.SystemConfiguration.Beacons.Count > MaximumNumberOfBeaconsForAutoModeBeforeDistanceCheckRequired))
                    {
                        return ModeType.HighDynamics;
                    }

                    // Use high accuracy when the average distance from each beacon to the beacon it ranges to is small enough
                    return this.PingTable.Skip(1).Average(p => this.GetDistanceBetweenBeacons(this.SystemConfiguration.Beacons[p[0] - 1], this.SystemConfiguration.Beacons[this.BeaconToRangeTo(p, MaximumNumberOfBeaconsForAutoModeBeforeDistanceCheckRequired) - 1])) < MaximumDistanceForAutoModeToReturnHighDynamics ? ModeType.HighAccuracy : ModeType.HighDynamics;
                }

                return this.SystemConfiguration.Mode;
            }
        }

        /// <summary>
        /// The position output of the rover: currently, can be Lat/Long only
        /// </summary>
        public PositionOutputType PositionOutput
        {
            // Always LatLong while Vb3iConnected. The stored choice is kept for standalone.
            get => this.configuration == ConfigurationType.Vb3iConnected ? PositionOutputType.LatLong : this.positionOutput;
            set => this.SetProperty(ref this.positionOutput, value, ref this.hasChanged);
        }

        private double GetDistanceBetweenBeacons(Beacon beacon1, Beacon beacon2)
        {
            // Pairing a beacon with itself returns MaximumDistanceBetweenBeacons, which is
            // int.MaxValue by default, rather than its real distance. This is what makes padded
            // rows count as far apart in the Auto average.
            var distance = beacon1 == beacon2 ? Site.MaximumDistanceBetweenBeacons : beacon1.DistanceFromBeacon(beacon2);
            Console.WriteLine(distance);
            return distance;
        }

        private int BeaconToRangeTo(List<byte> pingTableRow, int indexToCheck) => pingTableRow[indexToCheck] == 0 ? pingTableRow[0] : pingTableRow[indexToCheck];

        /// <summary>
        /// Calculates the ping table from the given site
        /// </summary>
        /// <param name="site">Site to calculate the ping table for</param>
        public static void CalculatePingTable(Site site)
        {
            // With no beacons the ping table becomes null.
            site.PingTable = site?.SystemConfiguration?.Beacons?.Count > 0 ? site.PingTable = site.CalculatePingTable(site.SystemConfiguration.Beacons) : null;
        }

        /// <summary>
        /// Gets the beacon from the sites loaded into the DB that matches the passed in serial number
        /// </summary>
        public static IVipsUnit GetIVipsUnitFromBluetoothDeviceName(string deviceName, IEnumerable<IVipsUnit> units)
        {
            // int.Parse throws FormatException when the device name does not yield a number.
            // Returns null when no unit matches.
            return units.Where(unit => unit.Identifier == int.Parse(IndoorPositioningSystem.Helper.Bluetooth.GetIdFromDeviceName(deviceName))).FirstOrDefault();
        }

        /// <summary>
        /// Loads the configuration file.
        /// </summary>
        /// <param name="filename">The filename.</param>
        public static Site LoadConfigurationFile(string filename)
        {
            Site result = null;
            try
            {
                // Any failure, including a missing file or bad JSON, is written to the console and
                // null is returned, so callers must check for null.
                result = JsonConvert.DeserializeObject<Site>(File.ReadAllText(filename));
                result.FileName = filename;
                // The loaded table is copied before the flags are cleared, so the site reports no
                // change until the table differs from this copy.
                result.OriginalPingTable = result.CopyPingTable(result.PingTable);
                result.ClearHasChanged();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves the configuration file.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <param name="site">The site to save.</param>
        public static void SaveConfigurationFile(string filename, Site site)
        {
            // The creation time is set before serialising, so the file and later checksums carry
            // the save time.
            site.CreationDateTime = DateTime.Now;
            // Because Site is a DataContract, Json.NET writes only DataMember members and readable
            // JsonProperty members. FileName, TotalRovers and PositionOutput are not saved, and
            // the setter-only JsonProperty members are only read.
            File.WriteAllText(filename, JsonConvert.SerializeObject(site, Formatting.Indented));
            // The snapshot and the change flags are reset only after the write. If WriteAllText
            // throws, the site stays marked as changed.
            site.OriginalPingTable = site.CopyPingTable(site.PingTable);
            site.FileName = filename;
            site.ClearHasChanged();
        }

        /// <summary>
        /// Places the site settings in the a byte array ready for sending down the comms port
        /// </summary>
        public byte[] BeaconAsByteArray(IList<Beacon> beacons)
        {
            //// If there are no byes, there is no need to send.
            if (this.SystemConfiguration?.Beacons?.Count == 0)
            {
                // Returns null only when the site has no beacons.
                return null;
            }

            return new List<byte>().Append(SystemConfiguration.Beacons).ToArray();
        }

        /// <summary>
        /// Clears the hasChanged flag
        /// </summary>
        public override void ClearHasChanged()
        {
            this.SystemConfiguration.ClearHasChanged();
            this.Radio.ClearHasChanged();
            this.Can.ClearHasChanged();
            this.Serial.ClearHasChanged();
            this.HasChanged = false;
        }

        /// <summary>
        /// Determines whether the configuration is valid for upload, returning the warnings if it is not.
        /// </summary>
        public (bool, string) ConfigurationIsValidForUpload()
        {
            var message = new StringBuilder();

            // The warning is raised only when both coordinates are exactly 0.
            if (this.Configuration == ConfigurationType.Vb3iConnected && this.LatitudeRadians == 0.0d && this.LongitudeRadians == 0.0d)
            {
                message.AppendLine(Resources.IntegratedModeLocationWarning);
            }

            // The table needs one row per beacon plus the search-pattern row. Example: 6 beacons
            // need 7 rows. A site with no ping table yet gets the same warning.
            if(this.PingTable?.Count != this.SystemConfiguration.Beacons.Count + 1)
            {
                message.AppendLine(Resources.PingTableLengthWarning);
            }

            if (this.SystemConfiguration.Rovers.Count > 1)
            {
                if(this.SystemConfiguration.Rovers.GroupBy(r => r.Identifier).Any(g => g.Count() > 1))
                {
                    message.AppendLine(Resources.MultipleRoversUsingTheSameSerialNumber);
                }
            }

            // Valid only when no warnings were added. The message holds every warning, one per
            // line.
            return (message.Length == 0, message.ToString());
        }

        /// <summary>
        /// Gets the given register set as a byte array
        /// </summary>
        public byte[] RegisterSetAsByteArray(IList<RegisterSettings> registers)
        {
            // Returns null when there are no registers, so callers send a count of 0 and no
            // register bytes.
            return registers == null || registers.Count == 0 ? null : new List<byte>().Append(registers).ToArray();
        }

        /// <summary>
        /// Row 0 is the search pattern and row i + 1 belongs to beacons[i]. Every beacon gets a
        /// row, but only beacons used for ranging appear as entries. With no beacons the result is
        /// null.
        /// </summary>
        internal List<List<byte>> CalculatePingTable(IList<Beacon> beacons)
        {
            List<List<byte>> result = null;

            if (beacons != null && beacons.Count > 0)
            {
                //// Allow for the search pattern and including all beacons in the first group
                result = new List<List<byte>>() { this.GenerateSearchPattern(beacons) };

                //// List of beacons and their distances from the current "beacons[i]"
                var distancesFromBeacon = new List<KeyValuePair<Beacon, double>>(beacons.Count);

                //// Then determine the ping pattern and add it to the remaining entires in the ping table
                foreach (var beacon in beacons)
                {
                    distancesFromBeacon.Clear();
                    foreach (var beaconToRangeTo in beacons.Where(b => b.IsUsedForRanging))
                    {
                        distancesFromBeacon.Add(new KeyValuePair<Beacon, double>(beaconToRangeTo, beacon.DistanceFromBeacon(beaconToRangeTo)));
                    }

                    //// Sort the distances (ascending) so that the closest beacons are closest to the start of the array
                    distancesFromBeacon.Sort((x, y) => x.Value.CompareTo(y.Value));

                    //// Now take the closest beacons, up to the maximum number allowed
                    var entry = new List<byte>(distancesFromBeacon.Count);
                    //// But only if the distance between the beacons is reasonable enough
                    foreach (var d in distancesFromBeacon.Where(d => d.Value < Site.MaximumDistanceBetweenBeacons))
                    {
                        // Entries are 1-based indices into the beacon list so that 0 stays free as
                        // padding. Example: with beacons A, B and C all used for ranging and B
                        // nearer to A than C, A's HighDynamics row is [1, 2, 3, 0, 0, 0, 0, 0].
                        entry.Add((byte)(beacons.IndexOf(d.Key) + 1));
                        // Rows are sized by MaximumNumberOfPingTableElementsAllowed, which treats
                        // Auto as HighAccuracy. A table built in Auto therefore has 12-element
                        // rows whichever way Auto later resolves.
                        if (entry.Count == this.MaximumNumberOfPingTableElementsAllowed)
                        {
                            break;
                        }
                    }

                    //// If there arent enough beacons to range to, then add in 0's to make up the shortfall
                    while (entry.Count < this.MaximumNumberOfPingTableElementsAllowed)
                    {
                        entry.Add(0);
                    }

                    result.Add(new List<byte>(entry));
                }
            }

            return result;
        }

        /// <summary>
        /// Builds an order in which each next beacon is the one whose nearest pattern member is
        /// farthest away, starting from the first beacon used for ranging (beacons[0] when none is).
        /// Only beacons used for ranging join it. Example: beacons on a line at 0, 10, 20 and 30
        /// m give [1, 4, 2, 3]. 30 m is farthest from 0. The beacons at 10 and 20 then tie at 10 m,
        /// and the first index found wins because the test is strictly greater.
        /// </summary>
        internal List<byte> GenerateSearchPattern(IList<Beacon> beacons)
        {
            List<byte> searchPattern = null;
            if (beacons != null && beacons.Count > 0)
            {
                //// First create the search pattern from the list of beacons passed into the method
                var beaconsUsedForRanging = beacons.Sum(b => b.IsUsedForRanging ? 1 : 0);
                var searchPatternList = new List<Beacon>(beaconsUsedForRanging) { beacons.FirstOrDefault(b => b.IsUsedForRanging) ?? beacons[0] };
                while (searchPatternList.Count < beaconsUsedForRanging)
                {
                    var minimumDistanceToCheck = 999.0;
                    //// The minimum out of all beacons. Only beacons not in search pattern are considered.
                    //// It starts below 0, so a beacon at 0 m from the pattern can still be chosen.
                    var maximumMinimumDistanceToCheck = -1.0;
                    var maximumDistanceToCheckBeaconIndex = 0;

                    //// Example search pattern: {0, 3} in a set {0, 1, 2, 3, 4, 5}

                    // Go through all beacons to find out which is the closest to 
                    // the current search pattern
                    for (var i = 0; i < beacons.Count; i++)
                    {
                        if (!beacons[i].IsUsedForRanging)
                        {
                            continue;
                        }

                        //// If the beacon is already in the pattern
                        //// do not consider
                        if (searchPatternList.Contains(beacons[i]))
                        {
                            continue;
                        }

                        //// Calculate the distance between the beacon and the first
                        //// beacon in the current search pattern
                        minimumDistanceToCheck = beacons[i].DistanceFromBeacon(searchPatternList[0]);

                        //// Now check if there are shorter distances
                        for (var j = 1; j < searchPatternList.Count; j++)
                        {
                            var distanceBeaconPattern = beacons[i].DistanceFromBeacon(searchPatternList[j]);
                            // From the second pattern member on, a distance of 0 does not count as
                            // nearer, so a co-located beacon does not lower the minimum.
                            if (distanceBeaconPattern > 0 && distanceBeaconPattern < minimumDistanceToCheck)
                            {
                                minimumDistanceToCheck = distanceBeaconPattern;
                            }
                        }

                        //// Check if it is the maximum of the minimum distances
                        if (minimumDistanceToCheck > maximumMinimumDistanceToCheck)
                        {
                            maximumMinimumDistanceToCheck = minimumDistanceToCheck;
                            maximumDistanceToCheckBeaconIndex = i;
                        }
                    }

                    //// Add the entry to the search pattern
                    searchPatternList.Add(beacons[maximumDistanceToCheckBeaconIndex]);
                }

                //// Convert the pattern of beacons into a pattern of beacon IDs
                searchPattern = new List<byte>();
                foreach (var beacon in searchPatternList)
                {
                    searchPattern.Add((byte)(beacons.IndexOf(beacon) + 1));
                    // The pattern is cut at the element limit and then padded with 0, so it has
                    // the same length as the beacon rows.
                    if (searchPattern.Count == this.MaximumNumberOfPingTableElementsAllowed)
                    {
                        break;
                    }
                }

                while (searchPattern.Count < this.MaximumNumberOfPingTableElementsAllowed)
                {
                    searchPattern.Add(0);
                }
            }

            return searchPattern;
        }

        private byte[] BeaconsWithCountAsByteArray(IList<Beacon> beacons)
        {
            // An empty or null list gives a single 0 byte, which is the count.
            return beacons == null || beacons.Count == 0 ? new byte[1] : new List<byte>().Append((byte)beacons.Count).Append(beacons).ToArray();
        }

        /// <summary>
        /// Handles the CollectionChanged event of the Beacons control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void Beacons_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => this.RaisePropertyChanged(nameof(this.ForceBeaconListUpdate));

        /// <summary>
        /// Copies the beacons.
        /// </summary>
        /// <param name="data">The data.</param>
        private List<Beacon> CopyBeacons(IList<Beacon> data)
        {
            var copy = new List<Beacon>(data.Count);

            foreach (var item in data)
            {
                copy.Add(new Beacon(item.Beacons) { Identifier = item.Identifier, XMetres = item.XMetres, YMetres = item.YMetres, UpMetres = item.UpMetres, DelayMetres = item.DelayMetres });
            }

            return copy;
        }

        /// <summary>
        /// Copies the ping table.
        /// </summary>
        /// <param name="data">The data.</param>
        private List<List<byte>> CopyPingTable(List<List<byte>> data)
        {
            // A deep copy, so editing rows of the live table cannot change the snapshot.
            if (data == null)
            {
                return null;
            }

            var copy = new List<List<byte>>(data.Count);

            foreach (var item in data)
            {
                copy.Add(new List<byte>(item.Count));
                foreach (var subItem in item)
                {
                    copy[copy.Count - 1].Add(subItem);
                }
            }

            return copy;
        }

        [Obsolete("Only used for uploading config to units that support protocol version 1")]
        private OutputModeType GetOutputMode(SerialOutputModeType serialOutputMode, bool isKalmanFilterEnabled)
        {
            if (serialOutputMode == SerialOutputModeType.Vb3iIntegration)
            {
                return OutputModeType.Vb3iLegacy;
            }

            return isKalmanFilterEnabled ? OutputModeType.VipsStandaloneKalmanFilterEnabled : OutputModeType.VipsStandaloneKalmanFilterDisabled;
        }

        /// <summary>
        /// The rate goes in the top byte as 100 / rate - 1, using integer division. The serial mode
        /// goes from bit 1 up, and bit 0 is set when the Kalman filter is off. Example: with a rate
        /// value of 20, a serial mode value of 1 and the filter on, the result is (4 &lt;&lt; 24) |
        /// (1 &lt;&lt; 1) | 0 = 0x04000002. A rate value of 30 also gives 2 in the top byte because
        /// the division is truncated.
        /// </summary>
        internal uint GetOutputMode(SerialOutputModeType serialOutputMode, bool isKalmanFilterEnabled, OutputRate outputRateHz) => (uint)((100 / (byte)outputRateHz - 1) << 24 | (byte)serialOutputMode << 1 | (isKalmanFilterEnabled ? 0 : 1));

        /// <summary>
        /// Determines whether the specified beacons has changed.
        /// </summary>
        /// <param name="lhs">The left hand side.</param>
        /// <param name="rhs">The right hand side.</param>
        /// <returns>
        ///   <c>true</c> if the specified left hand side has changed; otherwise, <c>false</c>.
        /// </returns>
        private bool HaveBeaconsChanged(IList<Beacon> lhs, IList<Beacon> rhs)
        {
            // Two null lists count as unchanged. Beacons are compared by position, so reordering
            // counts as a change.
            var hasChanged = (lhs == null && rhs != null) || (lhs != null && rhs == null);

            if (!hasChanged)
            {
                if (lhs.Count != rhs.Count)
                {
                    hasChanged = true;
                }
                else
                {
                    for (var i = 0; i < lhs.Count; i++)
                    {
                        if (lhs[i].IsModified(rhs[i]))
                        {
                            hasChanged = true;
                            break;
                        }
                    }
                }
            }

            return hasChanged;
        }

        /// <summary>
        /// Initialises this instance.
        /// </summary>
        private void Initialise()
        {
            // The handler is attached to the collection held now. If SystemConfiguration or its
            // Beacons list is replaced later, the handler stays on the old collection.
            this.OriginalPingTable = CopyPingTable(this.PingTable);
            this.SystemConfiguration.Beacons.CollectionChanged += this.Beacons_CollectionChanged;
        }

        /// <summary>
        /// Whenever the mode is changed we should re-calculate the ping table (where applicable)
        /// </summary>
        private void OnModeChanged()
        {
            // Runs the recalculation on a worker thread without waiting, so PingTable changes and
            // its PropertyChanged is raised from that thread.
            Task.Factory.StartNew(() => { CalculatePingTable(this); });
        }

        private void OnOutputRateChanged(OutputRate outputRateHz)
        {
            if (!this.IsFileLoad && !this.IsKalmanFilterEnabled)
            {
            }
        }

        /// <summary>
        /// Called when [register settings changed].
        /// </summary>
        /// <param name="settings">The settings.</param>
        private void OnRegisterSettingsChanged(List<RegisterSettings> settings)
        {
            //// First run through RegisterSet, removing any elements having the same name as the registers in the list
            if (this.RegisterSet != null)
            {
                // i advances only when nothing was removed, because RemoveAt moves the next entry
                // into position i. Names are matched case-insensitively.
                for (var i = 0; i < this.RegisterSet.Count;)
                {
                    var wasFound = false;

                    //// Remove any existing entries with the same name
                    foreach (var r in settings)
                    {
                        if (string.Equals(this.RegisterSet[i].Register, r.Register, StringComparison.OrdinalIgnoreCase))
                        {
                            this.RegisterSet.RemoveAt(i);
                            wasFound = true;
                            break;
                        }
                    }

                    if (!wasFound)
                    {
                        i++;
                    }
                }
            }

            //// Add the new entries only if every value in the list is filled in
            if (settings.Sum(s => string.IsNullOrEmpty(s.Value) ? 1 : 0) == 0)
            {
                if (this.RegisterSet == null)
                {
                    this.RegisterSet = new List<RegisterSettings>();
                }

                foreach (var r in settings)
                {
                    // Copies are stored, so later changes to the message's objects do not alter
                    // the register set.
                    this.RegisterSet.Add(new RegisterSettings { Register = r.Register, Offset = r.Offset, Value = r.Value, Mask = r.Mask });
                }
            }

            // An empty set becomes null, so upload, checksum and file all treat it as no
            // registers.
            if (this.RegisterSet?.Count == 0)
            {
                this.RegisterSet = null;
            }
        }

        [OnDeserializing]
        private void OnDataContractDeserializing(StreamingContext context)
        {
            this.IsFileLoad = true;
        }

        /// <summary>
        /// Called after the object has been loaded by the data contract serialiser.
        /// </summary>
        /// <param name="context">The saved data context.</param>        
        [OnDeserialized]
        private void OnDataContractDeserialized(StreamingContext context)
        {
            this.IsFileLoad = false;
            // The internal constructor does not hook the mode callback, so a loaded site is hooked
            // here.
            this.SystemConfiguration.OnModeChanged = this.OnModeChanged;

            // Leaves at most MaximumNumberOfBeaconsAllowed beacons, removing from the end.
            // Example: 245 beacons are trimmed to 240.
            while (this.SystemConfiguration.Beacons.Count > MaximumNumberOfBeaconsAllowed)
            {
                this.SystemConfiguration.Beacons.RemoveAt(this.SystemConfiguration.Beacons.Count - 1);
            }

            foreach (var beacon in this.SystemConfiguration.Beacons)
            {
                beacon.SetBeacons(this.SystemConfiguration.Beacons);
            }

            //// The radio sensitivity will also be in the RegisterSet as part of the dynamic upload - so grab it from there instead
            this.Radio.SensitivityTuning = RegisterSettings.GetSensitivity(this.RegisterSet);
            // Runs after the file's beacon collection is in place, so the snapshot and the
            // CollectionChanged handler use the loaded data.
            this.Initialise();
        }

        /// <summary>
        /// Called when [ping table changed].
        /// </summary>
        /// <param name="lhs">The left hand side.</param>
        /// <param name="rhs">The right hand side.</param>
        private bool PingTableHasChanged(List<List<byte>> lhs, List<List<byte>> rhs)
        {
            // Two null tables count as unchanged. Rows of different length count as changed.
            var hasChanged = (lhs == null && rhs != null) || (lhs != null && rhs == null);

            if (!hasChanged)
            {
                if (lhs != null && rhs != null)
                {
                    if (lhs.Count != rhs.Count)
                    {
                        hasChanged = true;
                    }
                    else
                    {
                        for (var i = 0; i < lhs.Count; i++)
                        {
                            if (lhs[i].Count != rhs[i].Count)
                            {
                                hasChanged = true;
                                break;
                            }

                            for (var j = 0; j < lhs[i].Count; j++)
                            {
                                if (lhs[i][j] != rhs[i][j])
                                {
                                    hasChanged = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return hasChanged;
        }

        public byte TotalRovers
        {
            get => this.totalRovers;
            set
            {
                this.SetProperty(ref this.totalRovers, value, ref this.hasChanged);
                RaisePropertyChanged(nameof(this.AvailableRovers));
            }
        }

        public ReadOnlyCollection<byte> AvailableRovers
        {
            get
            {
                List<byte> result = new List<byte>(this.TotalRovers);

                // Gives 1 to TotalRovers, or an empty list when TotalRovers is 0.
                for (int i = 0; i < this.TotalRovers; i++)
                {
                    result.Add((byte)(i + 1));
                }

                return new ReadOnlyCollection<byte>(result);
            }
        }

        /// <summary>
        /// The total number of rovers
        /// </summary>
        private byte totalRovers = 1;

        /// <summary>
        /// Tells whether a file was being loaded. This is needed because we need to differentiate whether the output rate was changed by the user or by the fileload.
        /// </summary>
        private bool IsFileLoad { get; set; } = false;

        /// <summary>
        /// The copied ping table used for change detection
        /// </summary>
        private List<List<byte>> OriginalPingTable { get; set; } = new List<List<byte>>();

        /// <summary>
        /// Stores the configuration mode of the beacons: either Vb3i Connected configuration (0), or Stand alone alone mode (1)
        /// </summary>
        private ConfigurationType configuration = ConfigurationType.Vb3iConnected;

        /// <summary>
        /// Flag as to whether the Vb3i beacons are being used indoor or outdoor
        /// </summary>
        private bool isOutdoorIndoor = false;

        /// <summary>
        /// Stores whether to use Kalman Filter mode.
        /// </summary>
        private bool isKalmanFilterEnabled = false;

        /// <summary>
        /// The ping table.
        /// </summary>
        private List<List<byte>> pingTable = null;

        /// <summary>
        /// Stores the position output
        /// </summary>
        private PositionOutputType positionOutput = PositionOutputType.LatLong;

        private SerialOutputModeType serialOutputMode = SerialOutputModeType.Vb3iIntegration;

        private BinaryOutputType binaryOutput = DefaultBinaryOutput;

        /// <summary>
        /// The static constructor has already run, so SupportedFunctions is set before these
        /// initialisers. They also run for the internal constructor used when loading.
        /// </summary>
        private RadioSettings radioSettings = new RadioSettings(SupportedFunctions.Contains(53));
        private SystemSettings systemSettings = new SystemSettings(VariantType.Vips, SupportedFunctions.Contains(55));

        protected internal bool IsDisposed { get; private set; } = false;

        static Site()
        {
            // Runs once per process, before the first Site is created.
            Racelogic.Permissions.PermissionsFile.LoadCustomerFile(out int[] supportedFunctions, true);

            SupportedFunctions = supportedFunctions;
        }

        public void Dispose()
        {
            this.DisposeOfThis();
            // Stops the finaliser calling Dispose again. Repeat calls are no-ops because
            // DisposeOfThis checks IsDisposed.
            GC.SuppressFinalize(this);
        }

        protected virtual void DisposeOfThis()
        {
            if (!IsDisposed)
            {
                var beacons = this.SystemConfiguration?.Beacons;
                if (beacons != null)
                {
                    beacons.CollectionChanged -= this.Beacons_CollectionChanged;
                }

                if (this.systemSettings != null)
                {
                    this.systemSettings.OnModeChanged = null;
                }

                Messenger.Default.Unregister<List<RegisterSettings>>(this, this.OnRegisterSettingsChanged);
                Messenger.Default.Unregister<OutputRate>(this, this.OnOutputRateChanged);

                IsDisposed = true;
            }
        }

        /// <summary>
        /// Runs the blocking upload on a thread-pool thread, so updateStatus and
        /// updateConnectedUnit are called from that thread.
        /// </summary>
        public static async Task<(IVipsUnit, bool, string, string)> UploadToVipsAsync(Site site, Comms comPort, string portName, bool isDynamicUpload, bool allowSavingOfSettings, Action<string> updateStatus, Action<string> updateConnectedUnit, IVipsUnit bluetoothUnit, int timeoutMilliseconds = 5000)
            => await Task.Run(() => UploadToVips(site, comPort, portName, isDynamicUpload, allowSavingOfSettings, updateStatus, updateConnectedUnit, bluetoothUnit, timeoutMilliseconds));

        /// <summary>
        /// Upload settings to a connected rover/beacon
        /// </summary>
        /// <param name="site">Site configuration to be sent</param>
        /// <param name="timeoutMilliseconds">The number of milliseconds to wait before timing out a command request</param>
        /// <returns>The configured unit, whether the upload was successful, the messages and the upload summary</returns>
        public static (IVipsUnit, bool, string, string) UploadToVips(Site site, Comms comPort, string portName, bool isDynamicUpload, bool allowSavingOfSettings, Action<string> updateStatus, Action<string> updateConnectedUnit, IVipsUnit bluetoothUnit, int timeoutMilliseconds = 5000)
        {
            var result = false;
            var errorMessage = new StringBuilder();

            string uploadSummary = "";

            IVipsUnit resultUnit = bluetoothUnit;

            updateConnectedUnit?.Invoke($"{Resources.DetectingUnit}{(bluetoothUnit == null ? "" : $" {IndoorPositioningSystem.Helper.Bluetooth.RemoveTrailingLineFeed(bluetoothUnit.BluetoothInformation.DeviceName)}")}");

            try
            {
                comPort.OpenPort.Execute(portName);
                if (comPort.PortIsOpen)
                {
                    var statusPrefix = bluetoothUnit == null ? "" : $"{IndoorPositioningSystem.Helper.Bluetooth.RemoveTrailingLineFeed(bluetoothUnit.BluetoothInformation.DeviceName)} : ";
                    uint uniqueId = 0;
                    var unitType = ConnectedUnitType.None;

                    // Put unit in transparent/default network id/primary network settings
                    updateStatus?.Invoke($"{statusPrefix}{Resources.SetQuiet}");
                    // This runs before any query, so the unit answers on its default settings.
                    comPort.SetQuiet(2000);

                    // Check for firmware version to see if we are actually talking to a unit
                    updateStatus?.Invoke($"{statusPrefix}{Resources.GetUnitInformation}");
                    // The unit's real-time clock is set only on a standard upload. A dynamic upload
                    // leaves it alone. Only 115200 baud is tried.
                    if(comPort.GetFirmwareVersion(true, out var isRover, out var version, out _, out _, out _, out var firmwareMessage, isDynamicUpload ? Comms.RealTimeClockAction.DoNothing : Comms.RealTimeClockAction.Set, out _, new List<int>() { 115200 }))
                    {
                        unitType = isRover ? ConnectedUnitType.Rover : ConnectedUnitType.Beacon;

                        updateStatus?.Invoke($"{statusPrefix}{Resources.GetProtocolVersion}");
                        TxDataResult commandResult = comPort.GetProtocolVersion(out int protocolVersion, 5000);
                        if (commandResult == TxDataResult.Success)
                        {
                            // Units reporting a protocol newer than CurrentProtocolVersion are
                            // refused. Units reporting an equal or older one proceed, and
                            // ConfigurationAsByteArray picks the layout for their version.
                            if (CurrentProtocolVersion >= protocolVersion)
                            {
                                updateStatus?.Invoke($"{statusPrefix}{Resources.ReadUnitSerialNumber}");
                                commandResult = comPort.GetBeaconUniqueIdentifier(out uniqueId, 5000);

                                if (commandResult == TxDataResult.Success)
                                {
                                    // This can change unitType, from Beacon to Rover, or from None
                                    // after a rover takes over an identifier. None means the unit is
                                    // not in this site.
                                    unitType = IsConnectedUnitValidForCurrentConfiguration(unitType, uniqueId, site.SystemConfiguration, allowSavingOfSettings);

                                    if (unitType != ConnectedUnitType.None)
                                    {
                                        if (unitType == ConnectedUnitType.Rover)
                                        {
                                            resultUnit = site.SystemConfiguration.Rovers.First(r => r.Identifier == uniqueId);
                                        }
                                        else
                                        {
                                            resultUnit = site.SystemConfiguration.Beacons.First(b => b.Identifier == uniqueId);
                                        }

                                        // The unit is marked as configuring before the upload, so the
                                        // status is visible while it runs.
                                        resultUnit.Status = BeaconStatus.Configuring;

                                        updateConnectedUnit?.Invoke($"{(unitType == ConnectedUnitType.Rover ? Resources.ConnectedToRover : Resources.ConnectedToBeacon)} ID: {uniqueId}");

                                        if (isDynamicUpload)
                                        {
                                            result = DynamicUploadToVips(site, comPort, uniqueId, unitType == ConnectedUnitType.Rover, protocolVersion, updateStatus, updateConnectedUnit, errorMessage, ref uploadSummary, timeoutMilliseconds, statusPrefix);
                                        }
                                        else
                                        {
                                            result = StandardUploadToVips(site, comPort, uniqueId, unitType == ConnectedUnitType.Rover, protocolVersion, updateStatus, updateConnectedUnit, errorMessage, ref uploadSummary, timeoutMilliseconds, statusPrefix);
                                        }

                                        if (resultUnit != null)
                                        {
                                            if (result)
                                            {
                                                resultUnit.Status = BeaconStatus.Configured;
                                                // A configured unit is cleared from the Bluetooth
                                                // selection, so a batch upload does not send to it
                                                // again.
                                                resultUnit.IsSelectedForBluetoothUpload = false;
                                            }
                                            else
                                            {
                                                resultUnit.Status = BeaconStatus.Error;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        uploadSummary = string.Format(Resources.UnitNotDefined, uniqueId);
                                        errorMessage.AppendLine(uploadSummary);
                                    }
                                }
                                else
                                {
                                    errorMessage.AppendLine($"{Resources.ErrorReadingUnitIdentifier}{Environment.NewLine}{commandResult}");
                                    uploadSummary = Resources.ErrorReadingUnitIdentifier;
                                }
                            }
                            else
                            {
                                errorMessage.AppendLine($"{Resources.SoftwareIsOutOfDate}{Environment.NewLine}{Resources.PleaseUpgradeToLatestVersion}");
                                uploadSummary = $"{Resources.SoftwareIsOutOfDate}{Environment.NewLine}{Resources.PleaseUpgradeToLatestVersion}";
                            }
                        }
                        else
                        {
                            errorMessage.AppendLine($"{Resources.ErrorReadingProtocolVersion}{Environment.NewLine}{commandResult}");    
                            uploadSummary = Resources.ErrorReadingProtocolVersion;
                        }
                    }
                    else
                    {
                        errorMessage.AppendLine(Resources.ErrorReadingUnitInformation);
                        if (!string.IsNullOrEmpty(firmwareMessage))
                        {
                            errorMessage.AppendLine(firmwareMessage);
                        }

                        uploadSummary = Resources.ErrorReadingUnitInformation;
                    }

                    // An empty uploadSummary at this point is what GetUploadSummary reports as
                    // success, so every failure branch above has to set a non-empty summary or the
                    // unit is listed as successful.
                    uploadSummary = GetUploadSummary(site.FileName, unitType, uniqueId, version, uploadSummary);
                }
                else
                {
                    errorMessage.AppendLine(Resources.FailedToOpenComPort);
                }
            }
            finally
            {
                // The port is closed on every path, including when it failed to open or the upload
                // threw. Bluetooth ports also get their cleanup.
                if (bluetoothUnit != null)
                {
                    comPort.ClosePortAndCleanup();
                }
                else
                {
                    comPort.ClosePort.Execute(null);
                }
            }

            return (resultUnit, result, errorMessage.ToString(), uploadSummary);
        }

        /// <summary>
        /// The steps run in a fixed order and each one runs only if the previous one succeeded. The
        /// first failure stops the upload and records its own summary. The checksum goes last
        /// because it covers everything sent before it.
        /// </summary>
        private static bool StandardUploadToVips(Site site, Comms comPort, uint uniqueId, bool isRover, int protocolVersion, Action<string> updateStatus, Action<string> updateConnectedUnit, StringBuilder message, ref string uploadSummary, int timeoutMilliseconds, string statusPrefix)
        {
            bool result = false;

            updateStatus?.Invoke(Resources.SetSiteConfiguration + " : " + (isRover ? Resources.Rover : Resources.Beacon));
            // Reads site.Identifier, so a standard upload needs the Vips variant. For other
            // variants the getter shows a message and throws.
            var commandResult = comPort.SetSiteConfiguration(site.ConfigurationAsByteArray(site.Identifier, protocolVersion), site.NumberOfBeacons, site.BeaconAsByteArray(site.SystemConfiguration.Beacons), out string configurationMessage, timeoutMilliseconds);

            if (commandResult == TxDataResult.Success)
            {
                if (isRover)
                {
                    updateStatus?.Invoke(statusPrefix + Resources.SetMeasurementInformation);
                    // First does not guard against a missing rover.
                    // IsConnectedUnitValidForCurrentConfiguration has already ensured a rover with
                    // this identifier exists, or has just assigned it.
                    commandResult = comPort.SetMeasurementInformation(site.SystemConfiguration.RoverAsByteArray(site.SystemConfiguration.Rovers.First(r => r.Identifier == uniqueId), protocolVersion, site.ModeAsHighAccuracyOrHighDynamic), timeoutMilliseconds);
                }

                if (commandResult == TxDataResult.Success)
                {
                    updateStatus?.Invoke(statusPrefix + Resources.SetRadioConfiguration);
                    commandResult = comPort.SetUwbRadioConfiguration(site.Radio.AsByteArray, (byte)(site.RegisterSet?.Count ?? 0), site.RegisterSetAsByteArray(site.RegisterSet), timeoutMilliseconds);

                    if (commandResult == TxDataResult.Success)
                    {
                        updateStatus?.Invoke(statusPrefix + Resources.SetPingTable);
                        commandResult = comPort.SetPingTable(site.NumberOfElementsInPingTable(site.PingTable), site.PingTable, out configurationMessage, timeoutMilliseconds);

                        if (commandResult == TxDataResult.Success)
                        {
                            updateStatus?.Invoke(statusPrefix + Resources.SetBeaconMapping);
                            commandResult = comPort.SetBeaconMapping(site.BeaconMapping, out configurationMessage, 50, timeoutMilliseconds);

                            if (commandResult == TxDataResult.Success)
                            {
                                updateStatus?.Invoke(statusPrefix + Resources.SetSiteChecksum);
                                commandResult = comPort.SetSiteConfigurationChecksum(site.Checksum(site.Identifier, protocolVersion), timeoutMilliseconds);

                                if (commandResult == TxDataResult.Success)
                                {
                                    updateStatus?.Invoke(statusPrefix + Resources.ResetUnit);
                                    // Success is declared once the checksum is accepted. The
                                    // result of the reset is not checked.
                                    comPort.ResetMicrocontroller();
                                    result = true;
                                    message.AppendLine(Resources.SiteConfigurationSet);
                                }
                                else
                                {
                                    message.AppendLine($"{Resources.ErrorSettingChecksum}{Environment.NewLine}{commandResult}");
                                    uploadSummary = Resources.ErrorSettingChecksum;
                                }
                            }
                            else
                            {
                                message.AppendLine(configurationMessage);
                                uploadSummary = configurationMessage;
                            }
                        }
                        else
                        {
                            message.AppendLine(configurationMessage);
                            uploadSummary = configurationMessage;
                        }
                    }
                    else
                    {
                        message.AppendLine($"{Resources.ErrorSettingRadioConfiguration}{Environment.NewLine}{commandResult}");
                        uploadSummary = Resources.ErrorSettingRadioConfiguration;
                    }
                }
                else
                {
                    message.AppendLine($"{Resources.ErrorSettingMeasurmentInformation}{Environment.NewLine}{commandResult}");
                    uploadSummary = Resources.ErrorSettingMeasurmentInformation;
                }
            }
            else
            {
                message.AppendLine(configurationMessage);
                uploadSummary = configurationMessage;
            }

            return result;
        }

        /// <summary>
        /// A dynamic upload sends only the ping table and the beacons, between a start and an end
        /// command. It sends no site configuration, radio settings or checksum, and is refused for
        /// beacons.
        /// </summary>
        private static bool DynamicUploadToVips(Site site, Comms comPort, uint uniqueId, bool isRover, int protocolVersion, Action<string> updateStatus, Action<string> updateConnectedUnit, StringBuilder message, ref string uploadSummary, int timeoutMilliseconds, string statusPrefix)
        {
            bool result = false;

            if (!isRover)
            {
                message.AppendLine(Resources.DynamicUploadOnlySupportedByRovers);
                uploadSummary = Resources.DynamicUploadOnlySupportedByRovers;
                return result;
            }

            updateStatus?.Invoke(statusPrefix + Resources.SetDynamicSiteConfiguration);
            TxDataResult commandResult = comPort.StartDynamicUpload(5000);

            if (commandResult == TxDataResult.Success)
            {
                updateStatus?.Invoke(statusPrefix + Resources.SetPingTable);
                commandResult = comPort.SetPingTable(site.NumberOfElementsInPingTable(site.PingTable), site.PingTable, out string configurationMessage, timeoutMilliseconds);

                if (commandResult == TxDataResult.Success)
                {
                    commandResult = comPort.SendBeacons(site.NumberOfBeacons, site.BeaconAsByteArray(site.SystemConfiguration.Beacons), ref configurationMessage, 5000);

                    if (commandResult == TxDataResult.Success)
                    {
                        commandResult = comPort.EndDynamicUpload(5000);

                        if (commandResult == TxDataResult.Success)
                        {
                            // The rover only counts as updated once it has left LPC mode.
                            if (comPort.ExitLpcMode(5000))
                            {
                                result = true;
                                message.AppendLine(Resources.DynamicSetUpdated);
                            }
                            else
                            {
                                message.AppendLine($"{Resources.ErrorOccuredResettingRoverUnit}{Environment.NewLine}{commandResult}");
                                uploadSummary = Resources.ErrorOccuredResettingRoverUnit;
                            }
                        }
                        else
                        {
                            message.AppendLine($"{Resources.ErrorSettingDynamicUploadEnd}{Environment.NewLine}{commandResult}");
                            uploadSummary = Resources.ErrorSettingDynamicUploadEnd;
                        }
                    }
                    else
                    {
                        message.AppendLine(configurationMessage);
                        uploadSummary = configurationMessage;
                    }
                }
                else
                {
                    message.AppendLine(configurationMessage);
                    uploadSummary = configurationMessage;
                }
            }
            else
            {
                message.AppendLine($"{Resources.ErrorSettingDynamicUploadStart}{Environment.NewLine}{commandResult}");
                uploadSummary = Resources.ErrorSettingDynamicUploadStart;
            }

            return result;
        }

        /// <summary>
        /// Checks whether the connected unit belongs to the configuration, offering to take over the identifier of a single rover where allowed
        /// </summary>
        private static ConnectedUnitType IsConnectedUnitValidForCurrentConfiguration(ConnectedUnitType unitType, uint unitIdentifier, SystemSettings configuration, bool allowSavingOfSettings)
        {
            // A connected beacon whose identifier belongs to a configured rover is treated as a
            // rover. An unknown rover can take over the identifier only when exactly one rover is
            // configured.
            var result = configuration.ContainsUnit(unitType, unitIdentifier) ? unitType : ConnectedUnitType.None;

            if (result == ConnectedUnitType.None)
            {
                if (unitType == ConnectedUnitType.Rover)
                {
                    if (configuration.Rovers.Count == 1)
                    {
                        var saveRequired = false;

                        // A single rover with identifier 0 is taken over without asking, but only
                        // when saving is allowed.
                        if (configuration.Rovers[0].Identifier == 0)
                        {
                            saveRequired = allowSavingOfSettings;
                        }
                        else if (allowSavingOfSettings)
                        {
                            Messenger.Default.Send(new YesNoQueryMessageParam(Resources.RoverIdDoesNotMatchMultiRoverSetupQuery, updateRoverId => saveRequired = updateRoverId && allowSavingOfSettings));
                        }

                        // saveRequired is only changed by the query's answer if the recipient
                        // calls back before Send returns. A later answer has no effect on this
                        // upload.
                        if (saveRequired)
                        {
                            // Overwrites the configured rover's identifier and asks for the site
                            // to be saved, so the next upload finds the unit directly.
                            configuration.Rovers[0].Identifier = unitIdentifier;
                            Messenger.Default.Send(new SaveSiteMessageParam(false, null));
                            result = ConnectedUnitType.Rover;
                        }
                    }
                }
                else
                {
                    result = configuration.ContainsUnit(ConnectedUnitType.Rover, unitIdentifier) ? ConnectedUnitType.Rover : ConnectedUnitType.None;
                }
            }

            return result;
        }

        /// <summary>
        /// Lines are built in this order: the file name, then Success or Fail with the unit type
        /// and identifier, then the firmware version unless it is null or 0.0, then the summary
        /// text.
        /// </summary>
        private static string GetUploadSummary(string fileName, ConnectedUnitType connectedUnitType, uint unitIdentifier, Version firmwareVersion, string summary) =>
            new StringBuilder()
            .AppendLine(fileName)                    
            .Append(string.IsNullOrWhiteSpace(summary) ? Resources.Success : Resources.Fail)
            .Append(connectedUnitType == ConnectedUnitType.None ? "" : $" : {Racelogic.Core.Extensions.LocalisedString(connectedUnitType, false)} {unitIdentifier}")
            .AppendLine(firmwareVersion != null && firmwareVersion.CompareTo(new Version()) != 0 ? $", v{firmwareVersion}" : "")
            .AppendLine(string.IsNullOrWhiteSpace(summary) ? "" : summary).ToString();
    }
}
