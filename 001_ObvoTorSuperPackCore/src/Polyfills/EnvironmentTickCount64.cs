// Polyfill for Environment.TickCount64 (.NET Core 3.0+; net48 has none), as a C# 14 static extension
// property so the call sites stay as written: milliseconds from the monotonic Stopwatch clock.
using System.Diagnostics;

namespace System;

public static class EnvironmentTickCount64Polyfill
{
    extension(Environment)
    {
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1000);
    }
}
