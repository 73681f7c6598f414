using System;
using System.Linq;

namespace IndoorPositioningSystem.Helper
{
    /// <summary>
    /// Reads the units' Bluetooth names, such as "VIPS 1234": a known prefix, then the unit's
    /// identifier.
    /// </summary>
    public static class Bluetooth
    {
        private static readonly string[] RacelogicDeviceNamePrefixes = { "VIPS", "VBOX" };

        public static bool IsRacelogicDevice(string name) =>
            name != null && RacelogicDeviceNamePrefixes.Any(prefix => name.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The last word of the name, where the unit's identifier stands.
        /// </summary>
        public static string GetIdFromDeviceName(string name) => RemoveTrailingLineFeed(name ?? "").Trim().Split(' ').Last();

        public static string RemoveTrailingLineFeed(string name) => name.TrimEnd('\r', '\n');
    }
}
