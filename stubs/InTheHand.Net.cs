// Stand-in for the InTheHand.Net Bluetooth library, which no registry serves: a Bluetooth radio with
// only the members this program calls. The units in range are listed in the plain text file named
// by the environment variable BLUETOOTH_STAND_IN_UNITS, one unit a line: name, address, PIN, serial
// port, separated by commas. Pairing succeeds only with that unit's PIN. With no file there is no
// radio, and discovery throws PlatformNotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly string address;

        internal BluetoothAddress(string address) => this.address = address;

        public override string ToString() => address;

        public override bool Equals(object obj) => obj is BluetoothAddress other && string.Equals(address, other.address, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => address.ToUpperInvariant().GetHashCode();
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; }
        public Guid Service { get; }
    }

    /// <summary>
    /// The radio: the units listed in the file, and which of them are paired.
    /// </summary>
    internal static class StandInRadio
    {
        internal const string UnitsFileVariable = "BLUETOOTH_STAND_IN_UNITS";
        private static readonly HashSet<BluetoothAddress> paired = new HashSet<BluetoothAddress>();

        internal static bool IsPresent => File.Exists(Environment.GetEnvironmentVariable(UnitsFileVariable) ?? "");

        /// <summary>
        /// (name, address, PIN, serial port) of each unit in range; none with no radio.
        /// </summary>
        internal static List<(string Name, BluetoothAddress Address, string Pin, string Port)> Units() =>
            !IsPresent ? new List<(string, BluetoothAddress, string, string)>() :
            File.ReadAllLines(Environment.GetEnvironmentVariable(UnitsFileVariable))
                .Select(line => line.Split(','))
                .Where(fields => fields.Length == 4)
                .Select(fields => (fields[0].Trim(), new BluetoothAddress(fields[1].Trim()), fields[2].Trim(), fields[3].Trim()))
                .ToList();

        /// <summary>
        /// The unit in range at this address; its Address is null when there is none.
        /// </summary>
        internal static (string Name, BluetoothAddress Address, string Pin, string Port) Find(BluetoothAddress address) =>
            Units().FirstOrDefault(u => u.Address.Equals(address));

        internal static bool IsPaired(BluetoothAddress address)
        {
            lock (paired)
            {
                return paired.Contains(address);
            }
        }

        internal static bool SetPaired(BluetoothAddress address, bool isPaired)
        {
            lock (paired)
            {
                return isPaired ? paired.Add(address) : paired.Remove(address);
            }
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// Pairs with a unit in range when the PIN is its own.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            var unit = StandInRadio.Find(device);
            if (unit.Address == null || unit.Pin != pin)
            {
                return false;
            }
            StandInRadio.SetPaired(device, true);
            return true;
        }

        public static bool RemoveDevice(BluetoothAddress device) => StandInRadio.SetPaired(device, false);
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(string deviceName, BluetoothAddress deviceAddress)
        {
            DeviceName = deviceName;
            DeviceAddress = deviceAddress;
        }

        public string DeviceName { get; }
        public BluetoothAddress DeviceAddress { get; }
        public bool Authenticated => StandInRadio.IsPaired(DeviceAddress);
    }

    public class BluetoothClient : IDisposable
    {
        public BluetoothDeviceInfo[] DiscoverDevicesInRange()
        {
            if (!StandInRadio.IsPresent)
            {
                throw new PlatformNotSupportedException("No supported Bluetooth radio was found.");
            }
            return StandInRadio.Units().Select(u => new BluetoothDeviceInfo(u.Name, u.Address)).ToArray();
        }

        public void Dispose()
        {
        }
    }
}

namespace InTheHand.Net.Ports
{
    public class BluetoothSerialPort
    {
        private BluetoothSerialPort(string portName) => PortName = portName;

        public string PortName { get; }

        /// <summary>
        /// The serial port of a paired unit in range.
        /// </summary>
        public static BluetoothSerialPort CreateClient(BluetoothEndPoint endPoint)
        {
            var unit = StandInRadio.Find(endPoint.Address);
            if (unit.Address == null || !StandInRadio.IsPaired(endPoint.Address))
            {
                throw new InvalidOperationException($"{endPoint.Address} is not a paired device in range.");
            }
            return new BluetoothSerialPort(unit.Port);
        }
    }
}
