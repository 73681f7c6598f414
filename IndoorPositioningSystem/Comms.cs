using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Windows.Input;
using IndoorPositioningSystem.Helper;
using Racelogic.Core.Win;
using static IndoorPositioningSystem.SiteSetup;

namespace IndoorPositioningSystem
{
    /// <summary>
    /// Speaks to a unit through its ComPort. Every exchange is a frame from SiteSetup; a reply is
    /// 'A' (or 'N'), the command letter, its length, its payload and its CRC.
    ///
    /// Frame  Payload sent                                   Reply payload
    /// G N    -                                              type (0 beacon, 1 rover), firmware major, minor, build,
    ///                                                       hardware major, minor, bootloader major, minor, serial number (uint)
    /// G J    -                                              protocol version
    /// G U    -                                              unique identifier (uint)
    /// G B    -                                              friendly identifier
    /// G W    -                                              radio (RadioSettings.AsByteArray)
    /// S W    radio, register count, registers               -
    /// S L    quiet time in ms (uint)                        -
    /// S S    site configuration (Site.ConfigurationAsByteArray), then one S Q per beacon row (17 bytes)
    /// M S    rover measurement information (SystemSettings.RoverAsByteArray); with no payload it reads them back
    /// S P    one frame a row: row index, row count, element count, the row cut or padded to the element count
    /// S E    number of mapping entries; then S F frames: entry count, then friendly id and identifier (ushort) each
    /// S C    site checksum (ushort)
    /// S M    start of a dynamic upload; S O per beacon row; S K its end
    /// S X    exit LPC mode
    /// Commands the enum has no pair for: S V enter LPC mode, S Z reset, S T real-time clock (8 bytes, as
    /// the site configuration's creation time), G Y / S Y CAN (CanSettings.AsByteArray), G R / S R serial
    /// (SerialSettings.AsByteArray).
    /// Numbers go low byte first.
    /// </summary>
    public class Comms
    {
        public enum RealTimeClockAction
        {
            DoNothing,
            Set
        }

        private const int HeaderLength = 8;
        private const int CrcLength = 2;
        private const int DefaultTimeoutMilliseconds = 5000;

        private readonly ComPort comPort;
        private readonly SiteSetup siteSetup = new SiteSetup();

        public Comms(Action<Queue<byte>> liveDataParser)
        {
            comPort = new ComPort(liveDataParser);
            OpenPort = new RacelogicCommand(portName => comPort.OpenPort(portName as string));
            ClosePort = new RacelogicCommand(_ => comPort.ClosePort());
            RefreshPortsList();
        }

        /// <summary>
        /// Opens the port named by the command parameter.
        /// </summary>
        public ICommand OpenPort { get; }

        public ICommand ClosePort { get; }

        public bool PortIsOpen => comPort.IsOpen;

        public bool ParseLiveData
        {
            get => comPort.ParseLiveData;
            set => comPort.ParseLiveData = value;
        }

        /// <summary>
        /// The serial ports of this computer, as RefreshPortsList last found them.
        /// </summary>
        public ObservableCollection<string> PortNames { get; } = new ObservableCollection<string>();

        public void ClosePortAndCleanup() => comPort.ClosePortAndCleanup();

        public void RefreshPortsList()
        {
            PortNames.Clear();
            foreach (var portName in SerialPort.GetPortNames().OrderBy(p => p))
            {
                PortNames.Add(portName);
            }
        }

        /// <summary>
        /// Asks the unit for its information at each baud rate in turn until it answers, then sets its
        /// clock when asked to. Unless keepFoundBaudRate, the port goes back to its own baud rate.
        /// </summary>
        public bool GetFirmwareVersion(bool keepFoundBaudRate, out bool isRover, out Version firmwareVersion, out Version hardwareVersion, out Version bootloaderVersion, out uint serialNumber, out string message, RealTimeClockAction clockAction, out int baudRate, List<int> baudRates)
        {
            isRover = false;
            firmwareVersion = hardwareVersion = bootloaderVersion = null;
            serialNumber = 0;
            baudRate = 0;
            message = "";

            var portBaudRate = comPort.Port.BaudRate;
            var result = TxDataResult.PortClosed;
            byte[] information = null;
            foreach (var rate in baudRates)
            {
                comPort.Port.BaudRate = rate;
                result = Get(Command.UnitInformation, out information, DefaultTimeoutMilliseconds, 12);
                if (result == TxDataResult.Success)
                {
                    baudRate = rate;
                    break;
                }
            }

            if (result != TxDataResult.Success || !keepFoundBaudRate)
            {
                comPort.Port.BaudRate = portBaudRate;
            }

            if (result != TxDataResult.Success)
            {
                message = $"No unit answered.{Environment.NewLine}{result}";
                return false;
            }

            isRover = information[0] == 1;
            firmwareVersion = new Version(information[1], information[2], information[3]);
            hardwareVersion = new Version(information[4], information[5]);
            bootloaderVersion = new Version(information[6], information[7]);
            serialNumber = ToUInt(information, 8);

            if (clockAction == RealTimeClockAction.Set)
            {
                result = Exchange(siteSetup.GetCommand('S', 'T', new List<byte>().Append(DateTime.Now).ToArray()), out _, DefaultTimeoutMilliseconds);
                if (result != TxDataResult.Success)
                {
                    message = $"Error setting the unit's clock.{Environment.NewLine}{result}";
                    return false;
                }
            }

            return true;
        }

        public bool IsConnectedToUnit(out bool isRover, out Version firmwareVersion) =>
            GetFirmwareVersion(true, out isRover, out firmwareVersion, out _, out _, out _, out _, RealTimeClockAction.DoNothing, out _, new List<int> { comPort.Port.BaudRate });

        public TxDataResult SetQuiet(int quietMilliseconds) => Set(Command.KeepQuiet, new byte[0].Append((uint)quietMilliseconds), DefaultTimeoutMilliseconds);

        public TxDataResult GetProtocolVersion(out int protocolVersion, int timeoutMilliseconds)
        {
            var result = Get(Command.ProtocolVersion, out var payload, timeoutMilliseconds, 1);
            protocolVersion = result == TxDataResult.Success ? payload[0] : 0;
            return result;
        }

        public TxDataResult GetBeaconUniqueIdentifier(out uint identifier, int timeoutMilliseconds)
        {
            var result = Get(Command.BeaconUniqueId, out var payload, timeoutMilliseconds, 4);
            identifier = result == TxDataResult.Success ? ToUInt(payload, 0) : 0;
            return result;
        }

        public TxDataResult GetBeaconIdentifier(out byte identifier, int timeoutMilliseconds)
        {
            var result = Get(Command.BeaconId, out var payload, timeoutMilliseconds, 1);
            identifier = result == TxDataResult.Success ? payload[0] : (byte)0;
            return result;
        }

        public TxDataResult GetUwbRadioConfiguration(out byte[] settings, int timeoutMilliseconds) => Get(Command.UwBRadioConfiguration, out settings, timeoutMilliseconds, 1);

        public TxDataResult GetCanConfiguration(out byte[] settings, int timeoutMilliseconds) => Exchange(siteSetup.GetCommand('G', 'Y'), out settings, timeoutMilliseconds);

        public TxDataResult GetSerialConfiguration(out byte[] settings, int timeoutMilliseconds) => Exchange(siteSetup.GetCommand('G', 'R'), out settings, timeoutMilliseconds);

        public TxDataResult GetVprsConfiguration(out byte[] settings, int timeoutMilliseconds) => Exchange(siteSetup.GetCommandOrNull(CommandType.Measurment, Command.SiteConfiguration), out settings, timeoutMilliseconds);

        /// <summary>
        /// Sends the site configuration, then each beacon's row.
        /// </summary>
        public TxDataResult SetSiteConfiguration(byte[] configuration, byte numberOfBeacons, byte[] beacons, out string message, int timeoutMilliseconds)
        {
            var result = Set(Command.SiteConfiguration, configuration, timeoutMilliseconds);
            if (result == TxDataResult.Success)
            {
                result = SendRows(Command.BeaconRow, numberOfBeacons, beacons, timeoutMilliseconds);
            }
            message = ErrorText("Error setting site configuration.", result);
            return result;
        }

        public TxDataResult SetMeasurementInformation(byte[] data, int timeoutMilliseconds) => Exchange(siteSetup.GetCommandOrNull(CommandType.Measurment, Command.SiteConfiguration, data), out _, timeoutMilliseconds);

        public TxDataResult SetUwbRadioConfiguration(byte[] radio, byte numberOfRegisters, byte[] registers, int timeoutMilliseconds) =>
            Set(Command.UwBRadioConfiguration, radio.Append(numberOfRegisters).Append(registers), timeoutMilliseconds);

        /// <summary>
        /// Sends the table one row a frame, each cut or padded to the element count.
        /// </summary>
        public TxDataResult SetPingTable(byte numberOfElements, List<List<byte>> table, out string message, int timeoutMilliseconds)
        {
            var result = table == null ? TxDataResult.NoDataToSend : TxDataResult.Success;
            for (var row = 0; row < (table?.Count ?? 0) && result == TxDataResult.Success; row++)
            {
                result = Set(Command.PingTable, new[] { (byte)row, (byte)table.Count, numberOfElements }.AppendFixedLengthByteArray(table[row].ToArray(), numberOfElements), timeoutMilliseconds);
            }
            message = ErrorText("Error setting ping table.", result);
            return result;
        }

        /// <summary>
        /// Sends the number of entries, then the entries in frames of at most entriesPerFrame.
        /// </summary>
        public TxDataResult SetBeaconMapping(List<(byte FriendlyId, uint Identifier)> mapping, out string message, byte entriesPerFrame, int timeoutMilliseconds)
        {
            var result = Set(Command.BeaconMappingStart, new[] { (byte)mapping.Count }, timeoutMilliseconds);
            for (var first = 0; first < mapping.Count && result == TxDataResult.Success; first += entriesPerFrame)
            {
                var entries = mapping.Skip(first).Take(entriesPerFrame).ToList();
                result = Set(Command.BeaconMapping, entries.Aggregate(new[] { (byte)entries.Count }, (frame, entry) => frame.Append(entry.FriendlyId).Append((ushort)entry.Identifier)), timeoutMilliseconds);
            }
            message = ErrorText("Error setting beacon mapping.", result);
            return result;
        }

        public TxDataResult SetSiteConfigurationChecksum(ushort checksum, int timeoutMilliseconds) => Set(Command.Checksum, new byte[0].Append(checksum), timeoutMilliseconds);

        public TxDataResult SetCanConfiguration(byte[] settings, int timeoutMilliseconds) => Exchange(siteSetup.GetCommand('S', 'Y', settings), out _, timeoutMilliseconds);

        public TxDataResult SetSerialConfiguration(byte[] settings, int timeoutMilliseconds) => Exchange(siteSetup.GetCommand('S', 'R', settings), out _, timeoutMilliseconds);

        public TxDataResult StartDynamicUpload(int timeoutMilliseconds) => Set(Command.StartDynamicUpload, null, timeoutMilliseconds);

        public TxDataResult EndDynamicUpload(int timeoutMilliseconds) => Set(Command.EndDynamicUpload, null, timeoutMilliseconds);

        /// <summary>
        /// Sends each beacon's row of a dynamic upload.
        /// </summary>
        public TxDataResult SendBeacons(byte numberOfBeacons, byte[] beacons, ref string message, int timeoutMilliseconds)
        {
            var result = SendRows(Command.NextBeacon, numberOfBeacons, beacons, timeoutMilliseconds);
            message = ErrorText("Error sending beacons.", result);
            return result;
        }

        public bool EnterLpcMode() => Exchange(siteSetup.GetCommand('S', 'V'), out _, DefaultTimeoutMilliseconds) == TxDataResult.Success;

        public bool ExitLpcMode(int timeoutMilliseconds) => Set(Command.ExitLpc, null, timeoutMilliseconds) == TxDataResult.Success;

        /// <summary>
        /// A unit that resets does not answer, so no reply is awaited.
        /// </summary>
        public void ResetMicrocontroller() => comPort.TxData(siteSetup.GetCommand('S', 'Z'), out _, DefaultTimeoutMilliseconds, true);

        private static uint ToUInt(byte[] data, int index) => (uint)(data[index] | (data[index + 1] << 8) | (data[index + 2] << 16) | (data[index + 3] << 24));

        private static string ErrorText(string error, TxDataResult result) => result == TxDataResult.Success ? "" : $"{error}{Environment.NewLine}{result}";

        /// <summary>
        /// Sends the frame and gives the reply's payload, the bytes between its header and its CRC.
        /// </summary>
        private TxDataResult Exchange(byte[] frame, out byte[] payload, int timeoutMilliseconds)
        {
            var result = comPort.TxData(frame, out var response, timeoutMilliseconds);
            payload = result == TxDataResult.Success && response.Count >= HeaderLength + CrcLength ? response.GetRange(HeaderLength, response.Count - HeaderLength - CrcLength).ToArray() : null;
            return result;
        }

        /// <summary>
        /// A Get whose reply must carry at least minimumLength bytes of payload.
        /// </summary>
        private TxDataResult Get(Command command, out byte[] payload, int timeoutMilliseconds, int minimumLength)
        {
            var result = Exchange(siteSetup.GetCommandOrNull(CommandType.Get, command), out payload, timeoutMilliseconds);
            return result == TxDataResult.Success && (payload?.Length ?? 0) < minimumLength ? TxDataResult.ResponseError : result;
        }

        private TxDataResult Set(Command command, byte[] data, int timeoutMilliseconds) => Exchange(siteSetup.GetCommandOrNull(CommandType.Set, command, data), out _, timeoutMilliseconds);

        /// <summary>
        /// Sends rows of equal length, one a frame.
        /// </summary>
        private TxDataResult SendRows(Command command, byte numberOfRows, byte[] rows, int timeoutMilliseconds)
        {
            var result = TxDataResult.Success;
            var rowLength = numberOfRows == 0 ? 0 : (rows?.Length ?? 0) / numberOfRows;
            for (var row = 0; row < numberOfRows && rows != null && result == TxDataResult.Success; row++)
            {
                result = Set(command, rows.Skip(row * rowLength).Take(rowLength).ToArray(), timeoutMilliseconds);
            }
            return result;
        }
    }
}
