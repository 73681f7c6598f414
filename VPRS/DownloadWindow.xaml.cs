/*
 * Builds a read-only table of label and value rows from a unit's downloaded settings and binds it
 * as the window's DataContext. Identity rows come first. After them comes one block for each
 * settings array that is present: the measurement bytes are read by fixed offset here, while the
 * radio, CAN and serial bytes go to their settings classes' FromByteArray and are read back
 * through properties. A null array leaves its block out. Closing the window runs the given
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using IndoorPositioningSystem;
using Racelogic.Core;
using Shared = IndoorPositioningSystem.SharedViews.Properties.SharedViewsResources;

namespace VPRS
{
    /// <summary>
    /// Shows the settings downloaded from a unit, decoded as the settings classes upload them.
    /// </summary>
    public partial class DownloadWindow : Window
    {
        public DownloadWindow(Action onClosing, ConnectedUnitType unitType, uint serialNumber, byte beaconId, Version firmwareVersion, (byte[] measurementInformation, byte[] radio, byte[] can, byte[] serial) settings)
        {
            InitializeComponent();
            // The callback may be null.
            Closed += (sender, e) => onClosing?.Invoke();

            var rows = new List<KeyValuePair<string, string>>
            {
                Row(Properties.Resources.ConnectedUnit, unitType.LocalisedString(false)),
                Row(Properties.Resources.SerialNumber, serialNumber),
                Row(Properties.Resources.Firmware, firmwareVersion)
            };

            if (unitType == ConnectedUnitType.Beacon)
            {
                rows.Add(Row(Properties.Resources.BeaconId, beaconId));
            }

            // The measurement bytes are laid out as SystemSettings.RoverAsByteArray writes them.
            var rover = settings.measurementInformation;
            // A null array, or one with fewer than six bytes, leaves out the whole rover block;
            // with a null array the null-conditional comparison is false.
            if (rover?.Length >= 6)
            {
                // The stored rover byte is offset by 249, so a stored 250 shows as rover 1.
                rows.Add(Row(Shared.RoverId, (byte)(rover[0] - 249)));
                rows.Add(Row(Shared.TotalNumberOfTimeSlots, rover[1]));
                rows.Add(Row(Shared.StartSlot, rover[2]));
                rows.Add(Row(Shared.EndSlot, rover[3]));
                rows.Add(Row(Shared.BeaconIdToRangeTo, rover[4]));
                if (rover.Length >= 10)
                {
                    // The delay is a four-byte float at offsets 5 to 8, so it is read only when
                    // the array has at least ten bytes.
                    rows.Add(Row(Shared.DelayMetres, BitConverter.ToSingle(rover, 5)));
                }
                // The variant is always taken from the last byte, whatever the length; in a
                // six-byte array that is offset 5.
                rows.Add(Row(Properties.Resources.Variant, ((VariantType)rover[rover.Length - 1]).LocalisedString(false)));
            }

            if (settings.radio != null)
            {
                var radio = new RadioSettings();
                radio.FromByteArray(settings.radio);
                rows.Add(Row(Shared.ChannelNumber, radio.ChannelNumber));
                rows.Add(Row(Shared.PreambleNumber, radio.PreambleNumber));
                rows.Add(Row(Shared.TxPowerLevel, radio.PowerLevel));
                rows.Add(Row(Shared.TxPowerMode, radio.TxPowerMode.LocalisedString(false)));
                rows.Add(Row(Shared.Prf, radio.Prf.LocalisedString(false)));
                rows.Add(Row(Shared.Sfd, radio.Sfd.LocalisedString(false)));
                rows.Add(Row(Shared.LeadingEdgeTimeThreshold, radio.LeadingEdgeTimeThreshold));
            }

            if (settings.can != null)
            {
                var can = new CanSettings(VariantType.Vprs);
                can.FromByteArray(settings.can);
                // The identifier is shown in hexadecimal, for example 0x7B for 123, followed by
                // the extended marker when IsExtended is set.
                rows.Add(Row($"{Shared.CanSettings}: {Shared.Identifier}", $"0x{can.Identifier:X}{(can.IsExtended ? $" ({Shared.IsExtended})" : "")}"));
                rows.Add(Row($"{Shared.CanSettings}: {Shared.BaudRate}", can.BitRate.LocalisedString(false)));
                rows.Add(Row($"{Shared.CanSettings}: {Shared.DataFormat}", can.Format.LocalisedString(false)));
                rows.Add(Row($"{Shared.CanSettings}: {Shared.Termination}", can.Termination.LocalisedString(false)));
            }

            if (settings.serial != null)
            {
                var serial = new SerialSettings(VariantType.Vprs);
                serial.FromByteArray(settings.serial);
                rows.Add(Row($"{Shared.SerialSettings}: {Shared.BaudRate}", serial.Baud.LocalisedString(false)));
                rows.Add(Row($"{Shared.SerialSettings}: {Shared.DataFormat}", serial.Format.LocalisedString(false)));
            }

            DataContext = rows;
        }

        /// <summary>
        /// A null value shows as an empty string.
        /// </summary>
        private static KeyValuePair<string, string> Row(string label, object value) => new KeyValuePair<string, string>(label, value?.ToString() ?? "");
    }
}
