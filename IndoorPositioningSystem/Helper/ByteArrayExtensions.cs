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
            @this.Append(row.Concat(Enumerable.Repeat((byte)0, length)).Take(length).ToArray());

        /// <summary>
        /// Adds the byte while the bytes so far can start a reply frame: 'A' or 'N', a space, the
        /// command letter, a space, then the length and the rest. Otherwise the list is cleared, and
        /// the byte kept only if a frame can start with it, so the parser resynchronises.
        /// </summary>
        internal static List<byte> AppendIfValidElseClear(this List<byte> @this, byte data)
        {
            if (!FitsReplyStart(@this.Count, data))
            {
                @this.Clear();
            }
            if (FitsReplyStart(@this.Count, data))
            {
                @this.Add(data);
            }
            return @this;
        }

        /// <summary>
        /// Whether the byte can stand at this index of a reply frame.
        /// </summary>
        private static bool FitsReplyStart(int index, byte data)
        {
            switch (index)
            {
                case 0: return data == 'A' || data == 'N';
                case 1:
                case 3: return data == ' ';
                case 2: return data >= 'A' && data <= 'Z';
                default: return true;
            }
        }
    }
}
