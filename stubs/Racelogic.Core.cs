// Stand-in for the maker's Racelogic.Core library, which no registry serves: only the members this
// program calls, written from those calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace Racelogic.Core
{
    /// <summary>
    /// A description read from the given key of a resource class's ResourceManager.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizableDescriptionAttribute : DescriptionAttribute
    {
        private readonly string key;
        private readonly Type resourceType;

        public LocalizableDescriptionAttribute(string key, Type resourceType)
        {
            this.key = key;
            this.resourceType = resourceType;
        }

        public override string Description =>
            (resourceType.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ResourceManager)?.GetString(key) ?? key;
    }

    public static class Extensions
    {
        /// <summary>
        /// The member's description, or its name when it has none.
        /// </summary>
        public static string LocalisedString(this Enum value, bool lowerCase)
        {
            var field = value.GetType().GetField(value.ToString());
            var text = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault()?.Description ?? value.ToString();
            return lowerCase ? text.ToLowerInvariant() : text;
        }
    }

    public static class Checksum
    {
        /// <summary>
        /// CRC-16 of the first length bytes: the polynomial without reflection, starting from 0.
        /// </summary>
        public static uint Calculate(IList<byte> data, uint length, uint polynomial)
        {
            uint crc = 0;
            for (var i = 0; i < length; i++)
            {
                crc ^= (uint)data[i] << 8;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (crc << 1) ^ polynomial : crc << 1;
                }
                crc &= 0xFFFF;
            }
            return crc;
        }
    }

    public enum ValueIs
    {
        Less,
        Same,
        Greater
    }

    public static class Maths
    {
        public const double RadiansToDegrees = 180.0 / Math.PI;

        public static ValueIs Compare(double a, double b, double tolerance) =>
            Math.Abs(a - b) <= tolerance ? ValueIs.Same : a < b ? ValueIs.Less : ValueIs.Greater;
    }
}
