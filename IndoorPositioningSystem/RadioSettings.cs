/*
 * Holds the radio configuration that the UI binds to and that is exchanged with the device as a
 * byte array, and tracks whether anything has changed since the last ClearHasChanged. Most setters
 * go through SetProperty, which stores a value that differs, raises PropertyChanged and sets the
 * shared hasChanged flag. Unless the instance was built with AllowCustomConfiguration, the setters
 * replace or clamp out-of-range values. The properties ending in UI present the raw numbers as
 * enum values. AsByteArray and FromByteArray convert to and from the wire layout. Changing
 * SensitivityTuning broadcasts the matching RegisterSettings defaults through the MvvmLight
 * messenger.
 */
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using Racelogic.Utilities;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace IndoorPositioningSystem
{
    [DataContract]
    public class RadioSettings : BasePropertyChanged, IHasChanged
    {
        #region Data Members
        /// <summary>
        /// Fixed at construction. When false, channel and preamble must be defined enum values,
        /// power is capped at the channel default and the threshold is capped at 1016.
        /// </summary>
        public bool AllowCustomConfiguration { get; private set; }

        /// <summary>
        /// Starts at level 1, which is a key of RegisterSettings.Register2EDefaults, so
        /// SensitivityTuningEnabled is true for a new instance.
        /// </summary>
        private int sensitivityTuning = 1;

        private uint channelNumber = (uint)ChannelNumberType.Four;

        /// <summary>
        /// Shared dirty flag. SetProperty sets it through its ref parameter and SensitivityTuning
        /// sets it through HasChanged; only ClearHasChanged clears it.
        /// </summary>
        private bool hasChanged = false;
        private short leadingEdgeTimeThreshold = (short)LeadingEdgeTime.Normal;

        /// <summary>
        /// Matches PowerLevelDefaultMaximum for the default channel Four, and is kept in half steps
        /// like every value PowerLevel stores.
        /// </summary>
        private double powerLevel = 18.5;

        private uint preambleNumber = (uint)PreambleNumberType.Eighteen;

        private PrfType prf = PrfType.SixtyFour;

        private SfdType sfd = SfdType.Ieee;

        private TxPowerModeType txPowerMode = TxPowerModeType.Fixed;
        #endregion

        #region Constructors
        public RadioSettings(bool allowCustomConfiguration = false)
        {
            AllowCustomConfiguration = allowCustomConfiguration;
        }
        #endregion

        #region Properties

        [DataMember]
        public uint ChannelNumber
        {
            get
            {
                return channelNumber;
            }
            set
            {
                // Without custom configuration, a channel not defined in ChannelNumberType falls
                // back to channel 4 instead of being stored.
                if (!AllowCustomConfiguration && !Enum.IsDefined(typeof(ChannelNumberType), value))
                {
                    value = (uint)ChannelNumberType.Four;
                }
                SetProperty(ref channelNumber, value, ref hasChanged);
                // Both power maxima depend on the channel, so their bindings are notified so the
                // limits refresh.
                RaisePropertyChanged(nameof(PowerLevelMaximum));
                RaisePropertyChanged(nameof(PowerLevelDefaultMaximum));
                // The power is reset to the channel default on every assignment, even when the
                // channel is unchanged, so any earlier PowerLevel is overwritten. The channel must
                // therefore be set before the power.
                PowerLevel = ChannelNumberUI == ChannelNumberType.Four ? 18.5 : 8;
            }
        }

        /// <summary>
        /// A custom channel that is not defined in ChannelNumberType reads as Four here. Writing
        /// goes through ChannelNumber, so its fallback and the power reset still apply.
        /// </summary>
        public ChannelNumberType ChannelNumberUI
        {
            get
            {
                return Enum.IsDefined(typeof(ChannelNumberType), channelNumber) ? (ChannelNumberType)channelNumber : ChannelNumberType.Four;
            }
            set
            {
                ChannelNumber = (uint)value;
            }
        }

        public bool HasChanged
        {
            get
            {
                return hasChanged;
            }
            private set
            {
                hasChanged = value;
            }
        }

        [DataMember]
        public short LeadingEdgeTimeThreshold
        {
            get
            {
                return leadingEdgeTimeThreshold;
            }
            set
            {
                // Only the upper bound is enforced. Without custom configuration, 2000 is stored
                // as 1016; with it, the whole short range is accepted.
                SetProperty(ref leadingEdgeTimeThreshold, Math.Min(value, LeadingEdgeTimeThresholdMaximum), ref hasChanged);
            }
        }

        public LeadingEdgeTime LeadingEdgeTimeThresholdUI
        {
            get
            {
                // A threshold not defined in LeadingEdgeTime shows as Normal in the UI, while the
                // stored value is left as it is.
                return Enum.IsDefined(typeof(LeadingEdgeTime), leadingEdgeTimeThreshold) ? (LeadingEdgeTime)leadingEdgeTimeThreshold : LeadingEdgeTime.Normal;
            }
            set
            {
                LeadingEdgeTimeThreshold = (short)value;
            }
        }

        public short LeadingEdgeTimeThresholdMaximum { get { return AllowCustomConfiguration ? Int16.MaxValue : LeadingEdgeTimeThresholdDefaultMaximum; } }
        public short LeadingEdgeTimeThresholdDefaultMaximum { get { return 1016; } }

        [DataMember]
        public double PowerLevel
        {
            get
            {
                return powerLevel;
            }
            set
            {
                // Values above the maximum are clamped, then snapped to half steps because the
                // byte form carries power doubled. For example, 18.3 becomes 36.6, rounds to 37 and
                // is stored as 18.5.
                value = Math.Round(Math.Min(value, PowerLevelMaximum) * 2.0, MidpointRounding.AwayFromZero) / 2.0;
                SetProperty(ref powerLevel, value, ref hasChanged);
            }
        }

        /// <summary>
        /// With custom configuration, levels up to 100 are allowed; doubled, that is 200, which
        /// still fits the single byte in AsByteArray.
        /// </summary>
        public double PowerLevelMaximum { get { return AllowCustomConfiguration ? 100 : PowerLevelDefaultMaximum; } }
        /// <summary>
        /// Compares the raw channel number, so every channel other than Four, including custom
        /// ones, is limited to 8.
        /// </summary>
        public double PowerLevelDefaultMaximum { get { return ChannelNumber == (uint)ChannelNumberType.Four ? 18.5 : 8; } }

        [DataMember]
        public uint PreambleNumber
        {
            get
            {
                return preambleNumber;
            }
            set
            {
                // Same fallback as ChannelNumber: an undefined preamble becomes Eighteen unless
                // custom configuration is allowed.
                if (!AllowCustomConfiguration && !Enum.IsDefined(typeof(PreambleNumberType), value))
                {
                    value = (uint)PreambleNumberType.Eighteen;
                }
                SetProperty(ref preambleNumber, value, ref hasChanged);
            }
        }

        public PreambleNumberType PreambleNumberUI
        {
            get
            {
                return Enum.IsDefined(typeof(PreambleNumberType), preambleNumber) ? (PreambleNumberType)preambleNumber : PreambleNumberType.Eighteen;
            }
            set
            {
                PreambleNumber = (uint)value;
            }
        }

        [DataMember]
        public PrfType Prf
        {
            get
            {
                return prf;
            }
            set
            {
                SetProperty(ref prf, value, ref hasChanged);
            }
        }

        public int SensitivityTuning
        {
            get => sensitivityTuning;
            set
            {
                // Bypasses SetProperty and marks HasChanged through its private setter. It is not
                // a DataMember and is not part of AsByteArray.
                if (sensitivityTuning != value)
                {
                    sensitivityTuning = value;
                    RaisePropertyChanged();
                    HasChanged = true;
                    // Only levels that are keys of Register2EDefaults, 1 to 6, broadcast. The
                    // tuples become a List of RegisterSettings, so messenger recipients registered
                    // for that type receive it.
                    if (RegisterSettings.Register2EDefaults.ContainsKey(value))
                    {
                        // Send the defaults down
                        Messenger.Default.Send(RegisterSettings.Register2EDefaults[value].Select(ds => ToRegisterSettings(ds)).ToList());
                    }
                    // The enabled state depends on the new level, so it is re-announced after
                    // every change.
                    RaisePropertyChanged(nameof(SensitivityTuningEnabled));
                }
            }
        }

        public bool SensitivityTuningEnabled => RegisterSettings.Register2EDefaults.ContainsKey(sensitivityTuning);

        [DataMember]
        public SfdType Sfd
        {
            get
            {
                return sfd;
            }
            set
            {
                SetProperty(ref sfd, value, ref hasChanged);
            }
        }

        [DataMember]
        public TxPowerModeType TxPowerMode
        {
            get
            {
                return txPowerMode;
            }
            set
            {
                SetProperty(ref txPowerMode, value, ref hasChanged);
            }
        }
        #endregion


        #region Helper Properties

        /// <summary>
        /// Packs TxPowerMode into bit 0, Prf into bit 1 and Sfd into bit 2, with each enum expected
        /// to be 0 or 1. For example, underlying values 1, 0 and 1 give 1 | 0 | 4 = 5.
        /// </summary>
        internal byte Flags
        {
            get
            {
                byte flagValue = 0;
                flagValue |= (byte)TxPowerMode;
                flagValue |= (byte)((byte)Prf << 1);
                flagValue |= (byte)((byte)Sfd << 2);

                return flagValue;
            }
            // Decodes each bit back to 0 or 1 and assigns through the public setters, so changes
            // raise PropertyChanged and mark HasChanged. Bits above bit 2 are ignored.
            private set
            {
                TxPowerMode = (TxPowerModeType)((value & 0x1) == 0x1 ? 1 : 0);
                Prf = (PrfType)((value & 0x2) == 0x2 ? 1 : 0);
                Sfd = (SfdType)((value & 0x4) == 0x4 ? 1 : 0);
            }
        }

        /// <summary>
        /// Order is channel, preamble and doubled power (18.5 becomes 37), then Flags, then the
        /// threshold. FromByteArray reads the threshold back as two bytes, low byte first.
        /// </summary>
        public byte[] AsByteArray
        {
            get
            {
                return (new System.Collections.Generic.List<byte>()
                                .Append((byte)ChannelNumber)
                                .Append((byte)PreambleNumber)
                                .Append((byte)(PowerLevel * 2))
                                .Append(Flags)
                                .Append(LeadingEdgeTimeThreshold))
                                .ToArray();
            }
        }
        #endregion


        #region Methods

        public void FromByteArray(byte[] data)
        {
            // Input shorter than the current AsByteArray is ignored without error and leaves every
            // value untouched. Longer input is read from the start and the extra bytes are unused.
            if (data.Length >= AsByteArray.Length)
            {
                int index = 0;
                // Values go through the setters, so the usual fallbacks and clamps apply. The
                // power byte must be applied after the channel, because setting the channel resets
                // PowerLevel.
                ChannelNumber = data[index++];
                PreambleNumber = data[index++];
                PowerLevel = data[index++] / 2.0; //Calculate actual level from doubled value sent over bluetooth
                Flags = data[index++];
                // Low byte first: bytes 0xE8 and 0x03 give 1000.
                LeadingEdgeTimeThreshold = (short)(data[index++] | (data[index++] << 8));
            }
        }

        public void ClearHasChanged()
        {
            HasChanged = false;
        }

        /// <summary>
        /// Compares with Equals on the new value, so assigning an equal value raises nothing and
        /// leaves the dirty flag alone. The calling member's name becomes the property name in the
        /// notification.
        /// </summary>
        protected internal void SetProperty<T>(ref T property, T value, ref bool hasChanged, [CallerMemberName] String propertyName = null)
        {
            if (!value.Equals(property))
            {
                property = value;
                RaisePropertyChanged(propertyName);
                hasChanged = true;
            }
        }
        #endregion

        /// <summary>
        /// Maps the tuple items in order to Register, Offset, Value and Mask, which is the field
        /// order used in Register2EDefaults.
        /// </summary>
        internal static RegisterSettings ToRegisterSettings((string, string, string, string) defaultSetting) => new RegisterSettings() { Register = defaultSetting.Item1, Offset = defaultSetting.Item2, Value = defaultSetting.Item3, Mask = defaultSetting.Item4 };
    }
}
