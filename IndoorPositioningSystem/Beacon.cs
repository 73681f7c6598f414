/*
 * Holds a beacon's east, north and up position in metres, its delay and its ranging flag, all
 * serialized in Order 1 to 6. Tracked setters mark it changed. Selection and status raise a
 * property change and send an MvvmLight message of (property name, this unit). The shared beacon
 * collection supplies a 1-based friendly identifier from the beacon's index, unless an override is
 * set. IsModified compares beacons. AsByteArray packs the friendly identifier and four floats into
 * 17 bytes.
 */
using InTheHand.Net.Sockets;
using Racelogic.Core;
using Racelogic.Geodetics;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight.Messaging;

namespace IndoorPositioningSystem
{
    [DataContract]
    public class Beacon : BaseClass, IVipsUnit
    {
        private double upMetres;
        private double eastXMetres;
        private double northYMetres;
        private BluetoothDeviceInfo bluetoothInformation = null;
        private double delayMetres = 0.0;
        private bool isSelectedForBluetoothUpload = false;
        private BeaconStatus status = BeaconStatus.NotSet;
        private bool isUsedForRanging = true;
        private bool upOrientation = true;

        /// <summary>
        /// 0xFF means no override, so FriendlyIdentifier falls back to the index in Beacons.
        /// </summary>
        public byte FriendlyIdentifierOverride { get; private set; } = 0xFF;

        public Beacon(Collection<Beacon> beacons)
        {
            Beacons = beacons;
            // The field already holds 0, so SetProperty finds no difference and a new beacon
            // starts with HasChanged false.
            Identifier = 0;
        }

        protected Beacon(Collection<Beacon> beacons, byte friendlyIdentifier)
        {
            Beacons = beacons;
            Identifier = 0;
            FriendlyIdentifierOverride = friendlyIdentifier;
        }

        [DataMember(Order = 1)]
        public double XMetres
        {
            get => eastXMetres;
            set => SetProperty(ref eastXMetres, value, ref hasChanged);
        }

        [DataMember(Order = 2)]
        public double YMetres
        {
            get => northYMetres;
            set => SetProperty(ref northYMetres, value, ref hasChanged);
        }

        [DataMember(Order = 3)]
        public double UpMetres
        {
            get => upMetres;
            set => SetProperty(ref upMetres, value, ref hasChanged);
        }

        [DataMember(Order = 4)]
        public double DelayMetres
        {
            get => delayMetres;
            set => SetProperty(ref delayMetres, value, ref hasChanged);
        }

        [DataMember(Order = 5)]
        public bool IsUsedForRanging
        {
            get => isUsedForRanging; set => SetProperty(ref isUsedForRanging, value, ref hasChanged);
        }

        [DataMember(Order = 6)]
        public bool UpOrientation
        {
            get => upOrientation;
            set => SetProperty(ref upOrientation, value, ref hasChanged);
        }

        public BluetoothDeviceInfo BluetoothInformation
        {
            get => bluetoothInformation;
            private set
            {
                if (value != bluetoothInformation)
                {
                    bluetoothInformation = value;
                    RaisePropertyChanged(nameof(BluetoothInformation));
                }
            }
        }

        /// <summary>
        /// The third beacon in the collection (index 2) gives 3. A beacon absent from the
        /// collection gets IndexOf -1, which gives 0.
        /// </summary>
        public byte FriendlyIdentifier => (FriendlyIdentifierOverride == 0xff) ? (byte)(Beacons.IndexOf(this) + 1) : FriendlyIdentifierOverride;

        public bool IsSelectedForBluetoothUpload
        {
            get => isSelectedForBluetoothUpload;
            // Unlike the tracked setters, this raises and sends a message even when the value is
            // unchanged, and it never sets HasChanged.
            set
            {
                isSelectedForBluetoothUpload = value;
                RaisePropertyChanged(nameof(IsSelectedForBluetoothUpload));
                Messenger.Default.Send(new ValueTuple<string, IVipsUnit>(nameof(IsSelectedForBluetoothUpload), this));
            }
        }

        public BeaconStatus Status
        {
            get => status;
            set
            {
                status = value;
                RaisePropertyChanged(nameof(Status));
                Messenger.Default.Send(new ValueTuple<string, IVipsUnit>(nameof(Status), this));
            }
        }

        public ConnectedUnitType UnitType => ConnectedUnitType.Beacon;
        /// <summary>
        /// IsModified and DistanceFromBeacon compare beacons through this value, built from Y, X
        /// and the negated up height.
        /// </summary>
        internal LocalTangentPlane Origin => new LocalTangentPlane(YMetres, XMetres, -UpMetres);
        internal Collection<Beacon> Beacons { get; private set; }

        /// <summary>
        /// Copies identifier, position, delay and ranging flag into a beacon sharing the same
        /// collection. UpOrientation, Bluetooth information, status and selection keep their
        /// defaults.
        /// </summary>
        public Beacon Clone() => new Beacon(Beacons)
        {
            Identifier = Identifier,
            UpMetres = UpMetres,
            XMetres = XMetres,
            YMetres = YMetres,
            DelayMetres = DelayMetres,
            IsUsedForRanging = IsUsedForRanging
        };

        /// <summary>
        /// A null other counts as modified. Delay uses a 1e-11 tolerance, and position is compared
        /// through Origin. UpOrientation is not compared.
        /// </summary>
        public bool IsModified(Beacon other) =>
            (other == null) ||
            (Identifier != other.Identifier) ||
            (Maths.Compare(DelayMetres, other.DelayMetres, 1e-11) != ValueIs.Same) ||
            !Origin.Equals(other.Origin) ||
            (IsUsedForRanging != other.IsUsedForRanging);
        public void RefreshProperty(string propertyName) => RaisePropertyChanged(propertyName);

        /// <summary>
        /// The device is stored first, so the status step below sees it. Clearing the selection
        /// also sends its message.
        /// </summary>
        public void SetBluetoothInformation(BluetoothDeviceInfo deviceInfo, bool clearIsSelectedForBluetoothUpload = true)
        {
            BluetoothInformation = deviceInfo;

            if (clearIsSelectedForBluetoothUpload)
            {
                IsSelectedForBluetoothUpload = false;
            }

            // Any status other than Configured is rewritten: no device gives NotSet, otherwise
            // NotSetInRange.
            if (((Status != BeaconStatus.Configured) || (Status == BeaconStatus.Error)))
            {
                Status = (BluetoothInformation == null) ? BeaconStatus.NotSet : BeaconStatus.NotSetInRange;
            }
        }

        /// <summary>
        /// Gives 17 bytes: the friendly identifier, then X, Y, up and delay, each narrowed to a
        /// float and appended as four bytes.
        /// </summary>
        internal byte[] AsByteArray =>
            new List<byte>()
                .Append(FriendlyIdentifier)
                .Append(Convert.ToSingle(XMetres))
                .Append(Convert.ToSingle(YMetres))
                .Append(Convert.ToSingle(UpMetres))
                .Append(Convert.ToSingle(DelayMetres))
                .ToArray();

        internal double DistanceFromBeacon(Beacon other) => Origin.DistanceFrom(other.Origin);

        /// <summary>
        /// Rebinding the collection changes FriendlyIdentifier whenever no override is set.
        /// </summary>
        internal void SetBeacons(ObservableCollection<Beacon> beacons) => Beacons = beacons;
    }
}
