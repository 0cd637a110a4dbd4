// Polyfill for .NET 5+'s StringSplitOptions.TrimEntries (net48 has no such flag and its Split rejects it), as a C# 14
// static extension member plus the char Split that honours it. It sits in the Core namespace so it wins over the
// Polyfill package's Split(char, options) for the Core call sites, which stay as written.
namespace ObvoTor.SuperPack.Core;

public static class StringSplitTrimEntriesPolyfill
{
    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    public static string[] Split(this string s, char separator, StringSplitOptions options)
    {
        IEnumerable<string> parts = s.Split(separator);
        if (((int)options & 2) != 0) parts = parts.Select(p => p.Trim());
        if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
        return parts.ToArray();
    }
}
