using System.Collections.Generic;
using System.Linq;

namespace IndoorPositioningSystem.Helper
{
    /// <summary>
    /// Byte packing for arrays, low byte first like the List&lt;byte&gt; helpers, and the reply-frame
    /// guard the serial parser uses.
    /// </summary>
    internal static class ByteArrayExtensions
    {
        internal static byte[] Append(this byte[] @this, byte data) => @this.Append(new[] { data });

        internal static byte[] Append(this byte[] @this, ushort data) => @this.Append(new List<byte>().Append(data).ToArray());

        internal static byte[] Append(this byte[] @this, uint data) => @this.Append(new List<byte>().Append(data).ToArray());

        /// <summary>
        /// Appends the row cut, or padded with 0, to exactly length bytes.
        /// </summary>
        internal static byte[] AppendFixedLengthByteArray(this byte[] @this, byte[] row, byte length) =>
            @this.Append(row.Take(length).Concat(Enumerable.Repeat((byte)0, length - System.Math.Min(row.Length, length))).ToArray());

        /// <summary>
        /// Adds the byte while the bytes so far can start a reply frame: 'A' or 'N', a space, the
        /// command letter, a space, then the length and the rest. Otherwise the list is cleared, and
        /// the byte kept only if a frame can start with it, so the parser resynchronises.
        /// </summary>
        internal static List<byte> AppendIfValidElseClear(this List<byte> @this, byte data)
        {
            @this.Add(data);
            if (!CanStartReply(@this))
            {
                @this.Clear();
                if (CanStartReply(new List<byte> { data }))
                {
                    @this.Add(data);
                }
            }
            return @this;
        }

        private static bool CanStartReply(List<byte> bytes)
        {
            var index = bytes.Count - 1;
            switch (index)
            {
                case 0: return bytes[0] == 'A' || bytes[0] == 'N';
                case 1:
                case 3: return bytes[index] == ' ';
                case 2: return bytes[2] >= 'A' && bytes[2] <= 'Z';
                default: return true;
            }
        }
    }
}
