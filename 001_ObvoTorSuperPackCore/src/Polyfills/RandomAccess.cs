// Polyfill for System.IO.RandomAccess (.NET 6+): positioned reads and writes on a handle from File.OpenHandle.
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace System.IO;

public static class RandomAccess
{
    /// <summary>The stream behind each handle that File.OpenHandle gave out; it lives as long as the handle.</summary>
    internal static readonly ConditionalWeakTable<SafeFileHandle, FileStream> Streams = new();

    private static FileStream At(SafeFileHandle handle, long offset)
    {
        var fs = Streams.GetValue(handle, h => new FileStream(h, FileAccess.ReadWrite, 1));
        fs.Position = offset;
        return fs;
    }

    public static void Write(SafeFileHandle handle, ReadOnlySpan<byte> buffer, long fileOffset) => At(handle, fileOffset).Write(buffer);

    public static int Read(SafeFileHandle handle, Span<byte> buffer, long fileOffset) => At(handle, fileOffset).Read(buffer);
}
