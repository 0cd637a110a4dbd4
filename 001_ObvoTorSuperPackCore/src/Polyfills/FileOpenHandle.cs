// Polyfill for File.OpenHandle (.NET 6+), as a static extension of File: the handle of an unbuffered FileStream,
// kept alive with it for RandomAccess.
using Microsoft.Win32.SafeHandles;

namespace System.IO;

public static class FileOpenHandlePolyfill
{
    extension(File)
    {
        public static SafeFileHandle OpenHandle(string path, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read,
            FileShare share = FileShare.Read, FileOptions options = FileOptions.None, long preallocationSize = 0)
        {
            var fs = new FileStream(path, mode, access, share, 1, options);
            RandomAccess.Streams.Add(fs.SafeFileHandle, fs);
            return fs.SafeFileHandle;
        }
    }
}
