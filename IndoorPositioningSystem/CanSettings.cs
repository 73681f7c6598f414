using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Racelogic.Utilities;

namespace IndoorPositioningSystem
{
    [DataContract]
    public class CanSettings : BasePropertyChanged, IHasChanged
    {
        private bool hasChanged = false;
        private CanDataFormat format;
        private BitRateKBitsSec bitRate = BitRateKBitsSec.FiveHundred;
        private bool isExtended = false;
        private CanErrorStatus status = CanErrorStatus.NoBeaconFound;
        private CanTermination termination = CanTermination.Enable;
        private uint identifier = 0x6F1;

        /// <summary>
        /// Vips defaults to VipsRange and offers VipsRange or NoTransmission. Vprs defaults to
        /// RangeIdentifiersAndStatus and offers VipsRange, Range or RangeIdentifiersAndStatus.
        /// </summary>
        public CanSettings(VariantType variant)
        {
            Variant = variant;
            format = (variant == VariantType.Vips) ? CanDataFormat.VipsRange : CanDataFormat.RangeIdentifiersAndStatus;


            var list = new List<CanDataFormat>(3)
            {
                CanDataFormat.VipsRange
            };

            if (variant == VariantType.Vprs)
            {
                list.Add(CanDataFormat.Range);
                list.Add(CanDataFormat.RangeIdentifiersAndStatus);
            }
            else
            {
                list.Add(CanDataFormat.NoTransmission);
            }
            AvailableDataFormats = new ReadOnlyCollection<CanDataFormat>(list);
        }

        [DataMember(Order = 1)]
        public CanDataFormat Format
        {
            get => format;
            set => SetProperty(ref format, value, ref hasChanged);
        }

        [DataMember(Order = 2)]
        public BitRateKBitsSec BitRate
        {
            get => bitRate;
            set => SetProperty(ref bitRate, value, ref hasChanged);
        }

        [DataMember(Order = 3)]
        public uint Identifier
        {
            get => identifier;
            set => SetProperty(ref identifier, value, ref hasChanged);
        }

        [DataMember(Order = 4)]
        public CanTermination Termination
        {
            get => termination;
            set => SetProperty(ref termination, value, ref hasChanged);
        }

        [DataMember(Order = 5)]
        public bool IsExtended
        {
            get => isExtended;
            set => SetProperty(ref isExtended, value, ref hasChanged);
        }

        /// <summary>
        /// 7 bytes: the identifier least significant byte first, carrying the extended flag in bit
        /// 31, then bit rate, format and termination. For example, 0x6F1 extended gives F1 06 00
        /// 80. The format keeps only its low 7 bits, so VipsRange (0x81) goes out as 0x01.
        /// </summary>
        public byte[] AsByteArray =>
            new byte[]
            {
                (byte)ActualIdentifier,
                (byte)(ActualIdentifier >> 8),
                (byte)(ActualIdentifier >> 16),
                (byte)(ActualIdentifier >> 24),
                (byte)bitRate,
                (byte)((byte)format & 0x7F),
                (byte)termination
            };

        public bool HasChanged
        {
            get => hasChanged;
            private set => hasChanged = value;
        }

        private uint ActualIdentifier
        {
            // Bit 31 marks an extended identifier on the wire; Identifier itself never holds it.
            get => IsExtended ? identifier | 0x80000000 : identifier;
            set
            {
                // The extended flag is taken from bit 31 before the low 31 bits are stored as
                // Identifier.
                IsExtended = (value & 0x80000000) == 0x80000000;
                Identifier = value & 0x7FFFFFFF;
            }
        }

        public VariantType Variant { get; private set; }
        public ReadOnlyCollection<CanDataFormat> AvailableDataFormats { get; private set; }

        public void ClearHasChanged() => HasChanged = false;

        /// <summary>
        /// Input of any length other than the 7 bytes AsByteArray produces is ignored without
        /// error. Values go through the property setters, so HasChanged is set for each field that
        /// differs.
        /// </summary>
        public void FromByteArray(byte[] data)
        {
            if (data.Length == AsByteArray.Length)
            {
                int index = 0;
                ActualIdentifier = data[index++] | (uint)data[index++] << 8 | (uint)data[index++] << 16 | (uint)data[index++] << 24;
                // An unknown bit rate byte falls back to FiveHundred.
                BitRate = (BitRateKBitsSec)(Enum.IsDefined(typeof(BitRateKBitsSec), data[index]) ? data[index] : (byte)BitRateKBitsSec.FiveHundred);
                ++index;
                // An unknown format byte falls back to RangeIdentifiersAndStatus.
                Format = (CanDataFormat)(Enum.IsDefined(typeof(CanDataFormat), data[index]) ? data[index] : (byte)CanDataFormat.RangeIdentifiersAndStatus);
                // Range is not in the Vips list of formats, so it is mapped to VipsRange.
                if ((Variant == VariantType.Vips) && (Format == CanDataFormat.Range))
                {
                    Format = CanDataFormat.VipsRange;
                }
                ++index;
                // An unknown termination byte falls back to Disable.
                Termination = (CanTermination)(Enum.IsDefined(typeof(CanTermination), data[index]) ? data[index] : (byte)CanTermination.Disable);
                ++index;
            }
        }

        private void SetProperty<T>(ref T property, T value, ref bool hasChanged, [CallerMemberName] string propertyName = null)
        {
            // Callers pass enums, bools and uints, so a null value never reaches Equals here.
            if (value.Equals(property) == false)
            {
                property = value;
                RaisePropertyChanged(propertyName);
                hasChanged = true;
            }
        }
    }

    /// <summary>
    /// Byte packing helpers. The List overloads add to the same list and return it for chaining.
    /// </summary>
    static class BytePackingExtensions
    {
        internal static List<byte> Append(this List<byte> @this, byte data)
        {
            @this.Add(data);
            return @this;
        }

        internal static List<byte> Append(this List<byte> @this, List<byte> data)
        {
            data.Aggregate(@this, (lb, b) => lb.Append(b));
            return @this;
        }

        internal static List<byte> Append(this List<byte> @this, byte[] data)
        {
            data.Aggregate(@this, (lb, b) => lb.Append(b));
            return @this;
        }

        internal static List<byte> Append(this List<byte> @this, float data)
        {
            var u = new Union { data = data };
            // Not the neatest, but I can't see the point of doing an iterations thing for such a fixed number:
            return @this.Append(u.b0_LSB).Append(u.b1).Append(u.b2).Append(u.b3_MSB);
        }

        /// <summary>
        /// 8 bytes written from b0_LSB to b7_MSB.
        /// </summary>
        internal static List<byte> Append(this List<byte> @this, double data)
        {
            var u = new doubleUnion { data = data };
            // Not the neatest, but I can't see the point of doing an iterations thing for such a fixed number:
            return @this
                .Append(u.b0_LSB).Append(u.b1).Append(u.b2).Append(u.b3)
                .Append(u.b4).Append(u.b5).Append(u.b6).Append(u.b7_MSB);
        }

        internal static List<byte> Append(this List<byte> @this, uint data)
        {
            var u = new Union { uintData = data };
            // Not the neatest, but I can't see the point of doing an iterations thing for such a fixed number:
            return @this.Append(u.b0_LSB).Append(u.b1).Append(u.b2).Append(u.b3_MSB);
        }

        internal static List<byte> Append(this List<byte> @this, int data)
        {
            var u = new Union { intData = data };
            // Not the neatest, but I can't see the point of doing an iterations thing for such a fixed number:
            return @this.Append(u.b0_LSB).Append(u.b1).Append(u.b2).Append(u.b3_MSB);
        }

        /// <summary>
        /// Little-endian: the low byte comes first.
        /// </summary>
        internal static List<byte> Append(this List<byte> @this, ushort data) =>
            @this.Append((byte)data).Append((byte)(data >> 8));

        internal static List<byte> Append(this List<byte> @this, short data) =>
            @this.Append((byte)data).Append((byte)(data >> 8));

        /// <summary>
        /// 8 bytes: two-digit year, month, day, a zero byte, then second, minute and hour (time in
        /// reverse order), and a closing zero byte.
        /// </summary>
        internal static List<byte> Append(this List<byte> @this, DateTime data) =>
            @this
                .Append((byte)(data.Year % 100))
                .Append((byte)data.Month)
                .Append((byte)data.Day)
                .Append((byte)0)
                .Append((byte)data.Second)
                .Append((byte)data.Minute)
                .Append((byte)data.Hour)
                .Append((byte)0);

        internal static List<byte> Append(this List<byte> @this, IList<Beacon> beacons)
        {
            beacons.Aggregate(@this, (lb, b) => lb.Append(b.AsByteArray));
            return @this;
        }

        internal static List<byte> Append(this List<byte> @this, IList<RegisterSettings> registers)
        {
            registers.Aggregate(@this, (lb, b) => lb.Append(b.AsByteArray));
            return @this;
        }

        /// <summary>
        /// Folds each element into the array through fn, which returns the array to carry forward.
        /// </summary>
        internal static byte[] AppendBeaconElements<T>(this byte[] @this, IEnumerable<T> sequence, Func<byte[], T, byte[]> fn) =>
            sequence.Aggregate(@this, fn);

        /// <summary>
        /// Copies in enumeration order into an array of exactly Count items.
        /// </summary>
        internal static T[] ToArray<T>(this ObservableCollection<T> @this)
        {
            var x = new T[@this.Count];
            var i = 0;
            foreach (var t in @this)
            {
                x[i++] = t;
            }
            return x;
        }

        /// <summary>
        /// Arrays cannot grow, so this returns a new array. A null dataToAppend returns the input
        /// array itself.
        /// </summary>
        internal static byte[] Append(this byte[] @this, byte[] dataToAppend)
        {
            if (dataToAppend != null)
            {
                var list = @this.ToList();

                foreach (var b in dataToAppend)
                {
                    list.Add(b);
                }

                return list.ToArray();
            }
            else
            {
                return @this;
            }
        }
    }
}
