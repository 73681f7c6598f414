/*
 * Models one rover unit: the beacon it ranges to, a delay in metres, its Bluetooth device details,
 * its upload selection and its status. Property changes raise change notifications, and changes to
 * upload selection and status also broadcast a (property name, unit) tuple on the default
 * messenger. Its friendly identifier comes from its position in the shared rovers collection
 * unless overridden. Only the beacon identifier and the delay are marked for serialization.
 */
using GalaSoft.MvvmLight.Messaging;
using Racelogic.Geodetics;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System;

namespace IndoorPositioningSystem
{
  [DataContract]
  public class Rover : BaseClass, IVipsUnit
  {
    private Beacon beaconToRangeTo;
    private int beaconIdentifierToRangeTo;
    private InTheHand.Net.Sockets.BluetoothDeviceInfo bluetoothInformation = null;
    private double delayMetres = 0;
    private bool isSelectedForBluetoothUpload = false;
    private BeaconStatus status = BeaconStatus.NotSet;

    /// <summary>
    /// byte.MaxValue means no override, so FriendlyIdentifier falls back to the rover's position in
    /// the collection.
    /// </summary>
    public byte FriendlyIdentifierOverride { get; set; } = byte.MaxValue;

    public Rover(ObservableCollection<Rover> rovers) => Rovers = rovers;

    [DataMember(Order = 2)]
    public int BeaconToRangeToIdentifier
    {
      // While there is a beacon object, its friendly identifier is given, so a renumbering after a
      // beacon is removed is saved too.
      get => beaconToRangeTo?.FriendlyIdentifier ?? beaconIdentifierToRangeTo;
      set => beaconIdentifierToRangeTo = value;
    }
    public Beacon BeaconToRangeTo
    {
      get => beaconToRangeTo;
      set
      {
        beaconToRangeTo = value;
        RaisePropertyChanged(nameof(BeaconToRangeTo));
        // Keeps the stored identifier in step with the beacon; clearing the beacon stores 0.
        BeaconToRangeToIdentifier = beaconToRangeTo?.FriendlyIdentifier ?? 0;
      }
    }
    public InTheHand.Net.Sockets.BluetoothDeviceInfo BluetoothInformation
    {
      get => bluetoothInformation;
      set
      {
        if (value != bluetoothInformation)
        {
          bluetoothInformation = value;
          RaisePropertyChanged(nameof(BluetoothInformation));
        }
      }
    }
    public bool IsSelectedForBluetoothUpload
    {
      get => isSelectedForBluetoothUpload;
      set
      {
        isSelectedForBluetoothUpload = value;
        RaisePropertyChanged(nameof(IsSelectedForBluetoothUpload));
        Messenger.Default.Send((nameof(IsSelectedForBluetoothUpload), (IVipsUnit)this));
      }
    }
    public BeaconStatus Status
    {
      get => status;
      set
      {
        status = value;
        RaisePropertyChanged(nameof(Status));
        Messenger.Default.Send((nameof(Status), (IVipsUnit)this));
      }
    }
    [DataMember(Order = 3)]
    public double DelayMetres
    {
      get => delayMetres;
      set => SetProperty(ref delayMetres, value, ref hasChanged);
    }
    /// <summary>
    /// One-based position in Rovers: the third rover (index 2) gets 3, and a rover not in the
    /// collection gets 0 because IndexOf returns -1.
    /// </summary>
    public byte FriendlyIdentifier => FriendlyIdentifierOverride == byte.MaxValue ? (byte)(Rovers.IndexOf(this) + 1) : FriendlyIdentifierOverride;
    public ConnectedUnitType UnitType => ConnectedUnitType.Rover;
    internal ObservableCollection<Rover> Rovers { get; private set; }
    /// <summary>
    /// Compares the identifier, whether each side has a beacon, and the beacons' own IsModified;
    /// DelayMetres is not part of the comparison.
    /// </summary>
    public bool IsModified(Rover other) => Identifier != other.Identifier || (beaconToRangeTo == null) != (other.beaconToRangeTo == null) || beaconToRangeTo?.IsModified(other.beaconToRangeTo) == true;
    public void RefreshProperty(string propertyName) => RaisePropertyChanged(propertyName);
    public void SetBluetoothInformation(InTheHand.Net.Sockets.BluetoothDeviceInfo deviceInfo, bool clearIsSelectedForBluetoothUpload = true)
    {
      BluetoothInformation = deviceInfo;
      // Passing false keeps the current upload selection.
      if (clearIsSelectedForBluetoothUpload)
        IsSelectedForBluetoothUpload = false;

      // Only a Configured status is kept; any other status is replaced according to whether
      // Bluetooth information is present.
      if ((Status != BeaconStatus.Configured || Status == BeaconStatus.Error))
      {
        // Losing the Bluetooth link resets status to NotSet; gaining one marks it NotSetInRange.
        Status = BluetoothInformation == null ? BeaconStatus.NotSet : BeaconStatus.NotSetInRange;
      }
    }
    internal void SetRovers(ObservableCollection<Rover> rovers) => Rovers = rovers;
  }
}
