using System.Runtime.InteropServices;

namespace IndoorPositioningSystem
{
    /// <summary>
    /// The four bytes of a float, int or uint, least significant first.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Union
    {
        [FieldOffset(0)] internal float data;
        [FieldOffset(0)] internal int intData;
        [FieldOffset(0)] internal uint uintData;
        [FieldOffset(0)] internal byte b0_LSB;
        [FieldOffset(1)] internal byte b1;
        [FieldOffset(2)] internal byte b2;
        [FieldOffset(3)] internal byte b3_MSB;
    }

    /// <summary>
    /// The eight bytes of a double, least significant first.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct doubleUnion
    {
        [FieldOffset(0)] internal double data;
        [FieldOffset(0)] internal byte b0_LSB;
        [FieldOffset(1)] internal byte b1;
        [FieldOffset(2)] internal byte b2;
        [FieldOffset(3)] internal byte b3;
        [FieldOffset(4)] internal byte b4;
        [FieldOffset(5)] internal byte b5;
        [FieldOffset(6)] internal byte b6;
        [FieldOffset(7)] internal byte b7_MSB;
    }
}
