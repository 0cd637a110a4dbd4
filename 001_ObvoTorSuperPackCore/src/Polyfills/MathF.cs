// Polyfill for System.MathF (.NET Core 2.0+): only BitIncrement, the member the code calls.
namespace System;

public static class MathF
{
    /// <summary>The next float towards +∞ (one ULP up).</summary>
    public static float BitIncrement(float x)
    {
        int bits = BitConverter.ToInt32(BitConverter.GetBytes(x), 0);
        if ((bits & 0x7F800000) == 0x7F800000) return bits == unchecked((int)0xFF800000) ? float.MinValue : x; // NaN, +∞; -∞ → MinValue
        if (bits == unchecked((int)0x80000000)) return float.Epsilon; // -0
        bits += bits < 0 ? -1 : 1;
        return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
    }
}
