/*
 * Describes a unit handled by Bluetooth upload: its identifiers, configuration status and unit
 * type, its paired device info, whether it is selected for upload, and a way to refresh a named
 * property.
 */
using InTheHand.Net.Sockets;

namespace IndoorPositioningSystem
{
    public interface IVipsUnit
    {
        uint Identifier { get; }
        byte FriendlyIdentifier { get; }
        BeaconStatus Status { get; set; }
        ConnectedUnitType UnitType { get; }
        BluetoothDeviceInfo BluetoothInformation { get; }
        void SetBluetoothInformation(BluetoothDeviceInfo deviceInfo, bool clearIsSelectedForBluetoothUpload = true);
        bool IsSelectedForBluetoothUpload { get; set; }
        void RefreshProperty(string propertyName);
    }
}
