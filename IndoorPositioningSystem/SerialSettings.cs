/*
 * Holds a unit's serial output baud rate and data format, and converts them to and from the
 * two-byte form sent to the unit. The formats offered depend on the variant: those with the 0x80
 * bit set belong to Vips, and the rest belong to Vprs. Setters mark HasChanged only when a value
 * really differs, and it stays set until ClearHasChanged is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using Racelogic.Utilities;

namespace IndoorPositioningSystem
{
  public class SerialSettings : BasePropertyChanged, IHasChanged
  {
    public SerialSettings(VariantType variant)
    {
      Variant = variant;
      format = variant == VariantType.Vips ? SerialDataFormat.Nmea : SerialDataFormat.RangeIdentifiersAndStatus;

      var availableDataFormats = new List<SerialDataFormat>(6);
      // Cast<byte> unboxes each enum value, which requires SerialDataFormat's underlying type to
      // be byte.
      foreach (byte item in Enum.GetValues(typeof(SerialDataFormat)).Cast<byte>())
      {
        switch (variant)
        {
          case VariantType.Vips when (item & 0x80) == 0x80:
            availableDataFormats.Add((SerialDataFormat)item);
            break;
          case VariantType.Vprs when (item & 0x80) != 0x80:
            availableDataFormats.Add((SerialDataFormat)item);
            break;
        }
      }
      AvailableDataFormats = new ReadOnlyCollection<SerialDataFormat>(availableDataFormats);
    }

    private SerialDataFormat format;
    [DataMember(Order = 1)]
    public SerialDataFormat Format
    {
      get => format;
      set => SetProperty(ref format, value, ref hasChanged);
    }
    private SerialBaudRate baud = SerialBaudRate.OneOneFiveTwoZeroZero;
    [DataMember(Order = 2)]
    public SerialBaudRate Baud
    {
      get => baud;
      set => SetProperty(ref baud, value, ref hasChanged);
    }

    private bool hasChanged = false;
    public bool HasChanged
    {
      get => hasChanged;
      private set => hasChanged = value;
    }

    /// <summary>
    /// Gets the serial settings formatted as a byte array suitable for sending to a unit.
    /// </summary>
    public byte[] AsByteArray => new[] { (byte)baud, (byte)((byte)format & 0xFF7F) };

    public ReadOnlyCollection<SerialDataFormat> AvailableDataFormats { get; private set; }
    public VariantType Variant { get; private set; }

    /// <summary>
    /// Sets the setting using input byte array.
    /// </summary>
    /// <param name="data">The byte array.</param>
    public void FromByteArray(byte[] data)
    {
      // Input of any other length than two bytes is ignored and leaves the settings unchanged.
      if (data.Length == AsByteArray.Length)
      {
        int index = 0;
        // An unknown baud byte falls back to OneOneFiveTwoZeroZero instead of becoming an
        // undefined enum value.
        Baud = (SerialBaudRate)(Enum.IsDefined(typeof(SerialBaudRate), data[index]) ? data[index] : (byte)SerialBaudRate.OneOneFiveTwoZeroZero);
        index++;

        switch (Variant)
        {
          case VariantType.Vips:
            // Vips formats lose their 0x80 bit in AsByteArray, so it is restored before lookup:
            // 0x01 becomes 0x81. Values that match no format fall back to Nmea.
            Format = (SerialDataFormat)(Enum.IsDefined(typeof(SerialDataFormat), (byte)(data[index] | 0x80)) ? (byte)(data[index] | 0x80) : (byte)SerialDataFormat.Nmea);
            break;
          default:
            Format = (SerialDataFormat)(Enum.IsDefined(typeof(SerialDataFormat), data[index]) ? data[index] : (byte)SerialDataFormat.RangeIdentifiersAndStatus);
            break;
        }
        index++;
      }
    }

    public void ClearHasChanged() => HasChanged = false;

    /// <summary>
    /// Raises the change notification under the caller's property name and sets the passed change
    /// flag, but only when the new value differs from the current one.
    /// </summary>
    private void SetProperty<T>(ref T property, T value, ref bool hasChanged, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
      if (!value.Equals(property))
      {
        property = value;
        RaisePropertyChanged(propertyName);
        hasChanged = true;
      }
    }
  }
}
