/*
 * Describes one device register write as hex strings for register, offset, value and mask, and
 * converts it to bytes. A static table maps sensitivity levels 1 to 6 to the 0x2E register entries
 * that RadioSettings broadcasts when SensitivityTuning changes. GetSensitivity works backwards
 * from a set of entries to the level whose defaults it matches. Hex parsing accepts an optional 0x
 * prefix and yields 0 for anything it cannot parse.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace IndoorPositioningSystem
{
    [DataContract]
    public class RegisterSettings
    {
        #region Data Members
        /// <summary>
        /// Each level's list is ordered, and GetSensitivity compares entries by position, so the
        /// order of the tuples matters. Level 1 holds one entry whose offset, value and mask are
        /// null.
        /// </summary>
        internal static Dictionary<int, List<(string register, string offset, string value, string mask)>> Register2EDefaults { get; private set; }
        #endregion

        static RegisterSettings()
        {
            Register2EDefaults = new Dictionary<int, List<(string, string, string, string)>>(6);
            Register2EDefaults.Add(1, new List<(string, string, string, string)> { ("0x2E", null, null, null) });
            Register2EDefaults.Add(2, new List<(string, string, string, string)> { ("0x2E", "0x0806", "0x006D", "0x00FF") });
            Register2EDefaults.Add(3, new List<(string, string, string, string)> { ("0x2E", "0x0806", "0x009", "0x00FF") });
            Register2EDefaults.Add(4, new List<(string, string, string, string)> { ("0x2E", "0x0806", "0x007", "0x00FF") });
            Register2EDefaults.Add(5, new List<(string, string, string, string)> { ("0x2E", "0x1806", "0x0003", "0x00FF"), ("0x2E", "0x0806", "0x007", "0x00FF") });
            Register2EDefaults.Add(6, new List<(string, string, string, string)> { ("0x2E", "0x1806", "0x0003", "0xFFFF"), ("0x2E", "0x0806", "0x007", "0x00FF") });
        }

        [DataMember(Order=4)]
        public string Mask { get; set; }

        [DataMember(Order=2)]
        public string Offset { get; set; }

        [DataMember(Order=1)]
        public string Register { get; set; }

        [DataMember(Order=3)]
        public string Value { get; set; }

        /// <summary>
        /// Writes Register, Offset, Mask and Value in that order, with Mask before Value unlike the
        /// DataMember order. The fields are parsed as byte, ushort, uint and uint respectively.
        /// </summary>
        internal byte[] AsByteArray { get => new List<byte>()
            .Append(HexStringToByte(Register))
            .Append(HexStringToUShort(Offset))
            .Append(HexStringToUInt(Mask))
            .Append(HexStringToUInt(Value))
            .ToArray(); }

        /// <summary>
        /// Returns 0 on null, non-hex text or overflow. For example, "0x2E" is parsed from "2E",
        /// while "0x100" does not fit a byte and gives 0.
        /// </summary>
        internal static byte HexStringToByte(string hexString) =>
            byte.TryParse(GetHexDataFromString(hexString), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte value) ? value : (byte)0;

        internal static ushort HexStringToUShort(string hexString) =>
                ushort.TryParse(GetHexDataFromString(hexString), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out ushort value) ? value : (ushort)0;

        internal static uint HexStringToUInt(string hexString) =>
                uint.TryParse(GetHexDataFromString(hexString), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint value) ? value : (uint)0;

        /// <summary>
        /// Strips an optional "0x" prefix, matched in any case. A null string is passed on as null,
        /// which the parsers above turn into 0.
        /// </summary>
        private static string GetHexDataFromString(string hexString) => hexString?.ToLower().StartsWith("0x") == true ? hexString.Remove(0, 2) : hexString;

        /// <summary>
        /// Returns 1 when the set is null or holds no 0x2E entry, and 0 when 0x2E entries exist but
        /// match no level. Otherwise it returns the level whose defaults have the same count and
        /// match entry by entry, in order.
        /// </summary>
        public static int GetSensitivity(List<RegisterSettings> registerSet)
        {
            int sensitivity = 1;
            if (registerSet != null)
            {
                // This register filter is case-sensitive, so an entry written "0x2e" is not
                // counted, even though Matches itself ignores case.
                var register2ESet = registerSet.Where(r => string.Equals(r.Register, "0x2E", StringComparison.Ordinal)).ToList();
                if (register2ESet.Count > 0)
                {
                    sensitivity = 0;
                    // Example: a set with one 0x2E entry equal to level 2's tuple passes the count
                    // check for levels 1 to 4 but matches only level 2, giving 2. If its offset
                    // differs, the result stays 0.
                    foreach (var defaults in Register2EDefaults.Where(ds => ds.Value.Count == register2ESet.Count))
                    {
                        var allMatch = true;
                        for (var index = 0; index < defaults.Value.Count; index++)
                        {
                            if (!Matches(defaults.Value[index], register2ESet[index]))
                            {
                                allMatch = false;
                                break;
                            }
                        }
                        if (allMatch) sensitivity = defaults.Key;
                    }
                }
            }
            return sensitivity;
        }

        /// <summary>
        /// A null field equals only null, so level 1's entry matches a RegisterSettings whose
        /// Offset, Value and Mask are all null.
        /// </summary>
        internal static bool Matches(
            (string Register, string Offset, string Value, string Mask) left,
            RegisterSettings right) => string.Equals(left.Register, right.Register, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Offset, right.Offset, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Value, right.Value, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Mask, right.Mask, StringComparison.OrdinalIgnoreCase);
    }
}
