// Polyfill for nint.Zero (IntPtr members on nint need .NET 7's numeric IntPtr; net48 has none), as a
// C# 14 static extension member so the call sites stay as written.
namespace System;

public static class NintZeroPolyfill
{
    extension(nint)
    {
        public static nint Zero => 0;
    }
}
