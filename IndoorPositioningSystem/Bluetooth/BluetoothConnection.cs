using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Ports;
using InTheHand.Net.Sockets;
using Racelogic.Utilities;

namespace IndoorPositioningSystem.Bluetooth
{
    /// <summary>
    /// Pairs and unpairs Bluetooth units and finds their serial ports; a subclass says how to scan.
    /// </summary>
    public abstract class BluetoothConnection : BasePropertyChanged
    {
        private bool isScanning;

        public bool IsScanning
        {
            get => isScanning;
            protected set
            {
                isScanning = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The device whose serial port was handed out last.
        /// </summary>
        private BluetoothDeviceInfo ConnectedDevice { get; set; }

        public bool CanScan(object param) => !IsScanning;

        /// <summary>
        /// Scans for units: whether the scan ran, its error text and the devices found.
        /// </summary>
        public Task<ValueTuple<bool, string, ReadOnlyCollection<BluetoothDeviceInfo>>> ScanAsync() => ScanForBluetoothDevicesAsync();

        protected abstract Task<ValueTuple<bool, string, ReadOnlyCollection<BluetoothDeviceInfo>>> ScanForBluetoothDevicesAsync();

        /// <summary>
        /// Unpairs the given device, or with none given the connected one.
        /// </summary>
        public void RemoveConnectedDevice(object param, BluetoothDeviceInfo device)
        {
            device = device ?? (param as BluetoothDeviceInfo) ?? ConnectedDevice;
            if (device != null)
            {
                BluetoothSecurity.RemoveDevice(device.DeviceAddress);
                if (device == ConnectedDevice)
                {
                    ConnectedDevice = null;
                }
            }
        }

        public bool PairDevice(BluetoothDeviceInfo deviceInfo, string pin, Action<string> onStatusUpdate)
        {
            onStatusUpdate?.Invoke(string.Format(BluetoothResources.PairingWith, Helper.Bluetooth.RemoveTrailingLineFeed(deviceInfo.DeviceName)));
            return BluetoothSecurity.PairRequest(deviceInfo.DeviceAddress, pin);
        }

        /// <summary>
        /// Pairs the device if it is not yet paired, then gives (true, its serial port name) or
        /// (false, the error text).
        /// </summary>
        public ValueTuple<bool, string> GetBluetoothDeviceAsComPort(BluetoothDeviceInfo deviceInfo, string pin, Action<string> onStatusUpdate)
        {
            if (!deviceInfo.Authenticated && !PairDevice(deviceInfo, pin, onStatusUpdate))
            {
                return (false, BluetoothResources.ErrorPairing);
            }

            onStatusUpdate?.Invoke(string.Format(BluetoothResources.FindingSerialPortOf, Helper.Bluetooth.RemoveTrailingLineFeed(deviceInfo.DeviceName)));
            try
            {
                var portName = BluetoothSerialPort.CreateClient(new BluetoothEndPoint(deviceInfo.DeviceAddress, BluetoothService.SerialPort)).PortName;
                ConnectedDevice = deviceInfo;
                return (true, portName);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }
    }
}
