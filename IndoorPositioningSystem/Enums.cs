/*
 * Enums that fix the numeric code behind each configuration option, status and view choice. The
 * codes cover output rates, serial and CAN formats, baud and bit rates, radio channel and
 * preamble, and elevation correction. Most members carry a LocalizableDescription resource key for
 * display text, and some keys are shared, such as the two NoTransmission members and the two
 * error-status enums. The explicit underlying types and values decide the number each member
 * converts to. OptionFlags, CorrectionFlags and BinaryOutputType are bit sets that combine with
 * bitwise OR.
 */
using Racelogic.Core;

namespace IndoorPositioningSystem
{
    /// <summary>
    /// Values are stored in a short and rise with the names from Minimum through Maximum. None is
    /// 0, far below the rest, so an ordering comparison treats it as less than Minimum.
    /// </summary>
    public enum LeadingEdgeTime : short
    {
        [LocalizableDescription("None", typeof(Resources))]
        None = 0,

        [LocalizableDescription("Minimum", typeof(Resources))]
        Minimum = 700,

        [LocalizableDescription("Normal", typeof(Resources))]
        Normal = 740,

        [LocalizableDescription("Aggressive", typeof(Resources))]
        Aggressive = 742,

        [LocalizableDescription("Maximum", typeof(Resources))]
        Maximum = 743
    }

    /// <summary>
    /// Each member's byte equals the number in its name, so TenHz converts to 10. The default value
    /// 0 matches no member.
    /// </summary>
    public enum OutputRate : byte
    {
        [LocalizableDescription("OutputRate1Hz", typeof(Resources))]
        OneHz = 1,

        [LocalizableDescription("OutputRate5Hz", typeof(Resources))]
        FiveHz = 5,

        [LocalizableDescription("OutputRate10Hz", typeof(Resources))]
        TenHz = 10,

        [LocalizableDescription("OutputRate20Hz", typeof(Resources))]
        TwentyHz = 20,

        [LocalizableDescription("OutputRate25Hz", typeof(Resources))]
        TwentyFiveHz = 25,

        [LocalizableDescription("OutputRate50Hz", typeof(Resources))]
        FiftyHz = 50,

        [LocalizableDescription("OutputRate100Hz", typeof(Resources))]
        OneHundredHz = 100
    }

    /// <summary>
    /// No underlying type is given, so the values are int and Sixteen is the default.
    /// </summary>
    public enum PrfType
    {
        [LocalizableDescription("Sixteen", typeof(Resources))]
        Sixteen = 0,
        [LocalizableDescription("SixtyFour", typeof(Resources))]
        SixtyFour = 1,
    }

    /// <summary>
    /// VipsRange is 129 (0x81), apart from the sequential codes 0 to 2. NoTransmission shares its
    /// description key with SerialDataFormat.NoTransmission.
    /// </summary>
    public enum CanDataFormat : byte
    {
        [LocalizableDescription("DataFormat_NoTransmission", typeof(Resources))]
        NoTransmission = 0,
        [LocalizableDescription("CanDataFormat_Range", typeof(Resources))]
        Range = 1,
        [LocalizableDescription("CanDataFormat_RangeIdentifiersAndStatus", typeof(Resources))]
        RangeIdentifiersAndStatus = 2,
        [LocalizableDescription("CanDataFormat_VipsRange", typeof(Resources))]
        VipsRange = 129,
    }

    /// <summary>
    /// Enable is 0, so a default or zeroed CanTermination means Enable.
    /// </summary>
    public enum CanTermination : byte
    {
        [LocalizableDescription("CanTermination_Enable", typeof(Resources))]
        Enable = 0,
        [LocalizableDescription("CanTermination_Disable", typeof(Resources))]
        Disable = 1,
    }

    public enum ConfigurationType : byte
    {
        [LocalizableDescription("Configuration_StandAlone", typeof(Resources))]
        StandAlone = 0,

        [LocalizableDescription("Configuration_VB3iConnected", typeof(Resources))]
        Vb3iConnected = 1,

        [LocalizableDescription("Configuration_ExternalSync", typeof(Resources))]
        ExternalSync = 2,

        [LocalizableDescription("Configuration_ExternalTimeSource", typeof(Resources))]
        ExternalTimeSource = 3,

        /// <summary>
        /// VPRS has no LocalizableDescription, unlike the other four members.
        /// </summary>
        VPRS = 4
    }

    /// <summary>
    /// Codes 0 to 3 are sequential, while Nmea and Racelogic sit at 128 and 129. Racelogic shares
    /// 129 with CanDataFormat.VipsRange.
    /// </summary>
    public enum SerialDataFormat : byte
    {
        [LocalizableDescription("DataFormat_NoTransmission", typeof(Resources))]
        NoTransmission = 0,

        [LocalizableDescription("SerialDataFormat_Range", typeof(Resources))]
        Range = 1,

        [LocalizableDescription("SerialDataFormat_RangeIdentifiersAndStatus", typeof(Resources))]
        RangeIdentifiersAndStatus = 2,

        [LocalizableDescription("SerialDataFormat_RangeWithChecksum", typeof(Resources))]
        RangeWithChecksum = 3,

        [LocalizableDescription("SerialDataFormat_Nmea", typeof(Resources))]
        Nmea = 128,

        [LocalizableDescription("SerialDataFormat_RacelogicBinary", typeof(Resources))]
        Racelogic = 129
    }

    /// <summary>
    /// The stored byte is an index from 0x00 to 0x04, not the rate, so OneOneFiveTwoZeroZero
    /// converts to 3. The rate appears only in the member name and resource key.
    /// </summary>
    public enum SerialBaudRate : byte
    {
        [LocalizableDescription("SerialBaudRate_19200", typeof(Resources))]
        OneNineTwoZeroZero = 0x00,

        [LocalizableDescription("SerialBaudRate_38400", typeof(Resources))]
        ThreeEightFourZeroZero = 0x01,

        [LocalizableDescription("SerialBaudRate_57600", typeof(Resources))]
        FiveSevenSixZeroZero = 0x02,

        [LocalizableDescription("SerialBaudRate_115200", typeof(Resources))]
        OneOneFiveTwoZeroZero = 0x03,

        [LocalizableDescription("SerialBaudRate_230400", typeof(Resources))]
        TwoThreeZeroFourZeroZero = 0x04
    }

    [System.Flags]
    public enum OptionFlags : uint //FYI: Although these options are only 16 bits, the DLL treats them as 32 bits.....!
    {
        [LocalizableDescription("OptionFlags_None", typeof(Resources))]
        None = 0,

        /// <summary>
        /// This flag has no LocalizableDescription, unlike the other OptionFlags members.
        /// </summary>
        EnableBlockBeaconDetection = 1,

        [LocalizableDescription("OptionFlags_EnableElevationCorrection_SmallRoom", typeof(Resources))]
        EnableElevationCorrection_SmallRoom = 2,

        [LocalizableDescription("OptionFlags_EnableElevationCorrection_LargeArea", typeof(Resources))]
        EnableElevationCorrection_LargeArea = 4,

        /// <summary>
        /// 6 is 2 | 4, so this value sets both the SmallRoom and LargeArea bits, and
        /// HasFlag(EnableElevationCorrection_SmallRoom) is true for it. Compare the exact two-bit
        /// value to tell the three elevation choices apart.
        /// </summary>
        [LocalizableDescription("OptionFlags_EnableElevationCorrection_VeryLargeArea", typeof(Resources))]
        EnableElevationCorrection_VeryLargeArea = 6,

        /// <summary>
        /// 256 is bit 8, clear of the elevation bits, so it combines with any of them; for example,
        /// LargeArea | StudioLedMode is 260.
        /// </summary>
        EnableStudioLedMode = 256
    }

    /// <summary>
    /// The two elevation correction bits of OptionFlags.
    /// </summary>
    [System.Flags]
    public enum CorrectionFlags : uint
    {
        /// <summary>
        /// These equal EnableElevationCorrection_SmallRoom and EnableElevationCorrection_LargeArea,
        /// so masking an OptionFlags value with 6 and casting it keeps the same bits, and both set
        /// gives 6.
        /// </summary>
        BeaconElevations = 2,
        RoverElevations = 4
    }

    /// <summary>
    /// It has the same byte values and resource keys as CanErrorStatus, but it is a separate type,
    /// so moving a value between them needs an explicit cast.
    /// </summary>
    public enum SerialErrorStatus : byte
    {
        [LocalizableDescription("CanSerialStatus_NoError", typeof(Resources))]
        NoError = 0x00,

        [LocalizableDescription("CanSerialStatus_NoSetup", typeof(Resources))]
        NoSetup = 0x01,

        [LocalizableDescription("CanSerialStatus_NoBeaconFound", typeof(Resources))]
        NoBeaconFound = 0x02
    }

    public enum ModeType : byte
    {
        [LocalizableDescription("ModeType_Dynamics", typeof(Resources))]
        HighDynamics = 0x00,

        [LocalizableDescription("ModeType_Position", typeof(Resources))]
        HighAccuracy = 0x01,

        [LocalizableDescription("ModeType_Auto", typeof(Resources))]
        Auto = 0x02,

        /// <summary>
        /// StaticMultipath has no LocalizableDescription, unlike the other modes.
        /// </summary>
        StaticMultipath = 0x03
    }

    public enum CanErrorStatus : byte
    {
        [LocalizableDescription("CanSerialStatus_NoError", typeof(Resources))]
        NoError = 0x00,

        [LocalizableDescription("CanSerialStatus_NoSetup", typeof(Resources))]
        NoSetup = 0x01,

        [LocalizableDescription("CanSerialStatus_NoBeaconFound", typeof(Resources))]
        NoBeaconFound = 0x02
    }

    /// <summary>
    /// The bytes 0x00 to 0x03 are indices; the bit rate is only in the name, so FiveHundred
    /// converts to 2.
    /// </summary>
    public enum BitRateKBitsSec : byte
    {
        [LocalizableDescription("CanBitRate_OneHundredTwentyFive", typeof(Resources))]
        OneHundredTwentyFive = 0x00,

        [LocalizableDescription("CanBitRate_TwoHundredFifty", typeof(Resources))]
        TwoHundredFifty = 0x01,

        [LocalizableDescription("CanBitRate_FiveHundred", typeof(Resources))]
        FiveHundred = 0x02,

        [LocalizableDescription("CanBitRate_OneThousand", typeof(Resources))]
        OneThousand = 0x03
    }

    /// <summary>
    /// Each uint value equals the number in its name, so the default 0 is not a defined member.
    /// </summary>
    public enum ChannelNumberType : uint
    {
        [LocalizableDescription("ChannelFour", typeof(Resources))]
        Four = 4,
        [LocalizableDescription("ChannelSeven", typeof(Resources))]
        Seven = 7
    }
    /// <summary>
    /// The values equal the numbers 18 to 20 in the names, so the default 0 is not a defined
    /// member.
    /// </summary>
    public enum PreambleNumberType : uint
    {
        [LocalizableDescription("Preamble18", typeof(Resources))]
        Eighteen = 18,
        [LocalizableDescription("Preamble19", typeof(Resources))]
        Nineteen = 19,
        [LocalizableDescription("Preamble20", typeof(Resources))]
        Twenty = 20
    }

    /// <summary>
    /// Values are int with implicit 0 and 1, so Fixed is the default.
    /// </summary>
    public enum TxPowerModeType
    {
        [LocalizableDescription("TxPowerModeFixed", typeof(Resources))]
        Fixed,
        [LocalizableDescription("TxPowerModeSmart", typeof(Resources))]
        Smart
    }

    /// <summary>
    /// Values are int with implicit 0 and 1, so Ieee is the default.
    /// </summary>
    public enum SfdType
    {
        [LocalizableDescription("Ieee", typeof(Resources))]
        Ieee,
        [LocalizableDescription("Decawave", typeof(Resources))]
        Decawave
    }

    //VB3i Setup Message
    public enum PositionOutputType
    {
        /// <summary>
        /// None has no LocalizableDescription, unlike the two output choices.
        /// </summary>
        None = 0,
        [LocalizableDescription("PositionOutput_LatLong", typeof(Resources))]
        LatLong = 0x01,
        [LocalizableDescription("PositionOutput_LocalXY", typeof(Resources))]
        LocalXY = 0x02
    }

    /// <summary>
    /// Each member is a single bit, so outputs combine with |; for example, Global | Velocity |
    /// RawImu is 265, and None (0) selects nothing.
    /// </summary>
    [System.Flags]
    public enum BinaryOutputType
    {
        None = 0,
        Global = 1, //Position, Speed, Direction
        Status = 2,
        Orientation = 4, //Heading, Pitch, Roll
        Velocity = 8, //VelX, VelY, VelZ
        VerticalVelocity = 16,
        Uncertainty = 32,
        Accuracy = 64,
        RawVips = 128, //Stream x,y,z range
        RawImu = 256, //Stream accelerometer and gyroscope and compass
        UnitIdentifier = 512
    }

    public enum MainViewType
    {
        Files,
        Navigation,
        Configuration
    }

    public enum UploadConnectionType
    {
        [LocalizableDescription("ConnectionType_Serial", typeof(Resources))]
        Serial,
        [LocalizableDescription("ConnectionType_Bluetooth", typeof(Resources))]
        Bluetooth
    };

    /// <summary>
    /// NotSet through Configured take 0 to 3, while Error is fixed at 0xff (255). VipsBluetooth
    /// sets units to Configuring when pairing starts and to Error when a step fails.
    /// </summary>
    public enum BeaconStatus
    {
        [LocalizableDescription("NotSet", typeof(Resources))]
        NotSet,
        [LocalizableDescription("NotSetInRange", typeof(Resources))]
        NotSetInRange,
        [LocalizableDescription("Configuring", typeof(Resources))]
        Configuring,
        [LocalizableDescription("Configured", typeof(Resources))]
        Configured,
        [LocalizableDescription("Error", typeof(Resources))]
        Error = 0xff
    };

    /// <summary>
    /// Vips and Vprs take 0 and 1; Unknown is 0xff, the largest byte.
    /// </summary>
    public enum VariantType : byte
    {
        [LocalizableDescription("Vips", typeof(Resources))]
        Vips,

        [LocalizableDescription("Vprs", typeof(Resources))]
        Vprs,

        [LocalizableDescription("Unknown", typeof(Resources))]
        Unknown = 0xff
    };


    /// <summary>
    /// None is 0 and so the default. VipsBluetooth reads this through IVipsUnit.UnitType to turn
    /// Beacon units away from dynamic uploads.
    /// </summary>
    public enum ConnectedUnitType
    {
        [LocalizableDescription("None", typeof(Resources))]
        None,
        [LocalizableDescription("Rover", typeof(Resources))]
        Rover,
        [LocalizableDescription("Beacon", typeof(Resources))]
        Beacon
    }

    /// <summary>
    /// The values 1, 2 and 4 are powers of two, but without a Flags attribute a combination such as
    /// 3 is not a named member.
    /// </summary>
    [System.Obsolete("Only used for loading in older configuration files.  Has been replaced with SerialOutputModeType")]
    public enum OutputModeType : byte
    {
        [LocalizableDescription("Vb3iLegacy", typeof(Resources))]
        Vb3iLegacy = 0x01,

        [LocalizableDescription("VipsStandaloneKalmanFilterEnabled", typeof(Resources))]
        VipsStandaloneKalmanFilterEnabled = 0x02,

        [LocalizableDescription("VipsStandaloneKalmanFilterDisabled", typeof(Resources))]
        VipsStandaloneKalmanFilterDisabled = 0x04
    }

    /// <summary>
    /// It uses the same values 1, 2 and 4 as the obsolete OutputModeType and also has no Flags
    /// attribute.
    /// </summary>
    public enum SerialOutputModeType : byte
    {
        [LocalizableDescription("Vb3iIntegration", typeof(Resources))]
        Vb3iIntegration = 0x01,

        [LocalizableDescription("RacelogicBinary", typeof(Resources))]
        RacelogicBinary = 0x02,

        [LocalizableDescription("NmeaGga", typeof(Resources))]
        NmeaGga = 0x04
    }
}
