/*
 * Supplies 18-pixel icons for program names, cached per name without extension and
 * case-insensitively. Get first checks the cache. For names that are neither empty, marked through
 * Protect, nor listed in the anti-cheat catalog, it asks PathResolver for an executable path and
 * IconLoader for its icon. Any failure falls back to a letter monogram whose color depends only on
 * the name. By default, the path comes from a running process with that name. The cache and the
 * protected set are shared static state guarded by one lock, and ClearCache disposes the cached
 * images that Get has returned.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Ícone real do executável quando o processo está aberto; caso contrário, monograma colorido, estável por nome.
/// Os ícones são cacheados por nome.</summary>
public static class ProgramIcons
{
    public const int Size = 18;

    /// <summary>
    /// Gate guards both Cache and Protected.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Image> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both delegates are replaceable. Get catches any exception they throw and falls back to the
    /// monogram.
    /// </summary>
    public static Func<string, string?> PathResolver = ResolveRunning;
    public static Func<string, Image?> IconLoader = LoadIcon;

    /// <summary>Marca nomes cujo executável nunca é consultado (p. ex. anti-cheat); eles recebem o monograma.</summary>
    public static void Protect(IEnumerable<string> names)
    {
        lock (Gate) foreach (string name in names) Protected.Add(Key(name));
    }

    /// <summary>Descarta os ícones já lidos.</summary>
    public static void ClearCache()
    {
        lock (Gate)
        {
            foreach (Image image in Cache.Values) image.Dispose();
            Cache.Clear();
        }
    }

    /// <summary>
    /// Example: " Game.exe " becomes "Game", so "game" and "GAME.EXE" share one entry.
    /// </summary>
    private static string Key(string name) => Path.GetFileNameWithoutExtension(name.Trim());

    public static bool IsProtected(string name)
    {
        string key = Key(name);
        // An empty key is treated as protected, so it always gets the monogram.
        if (key.Length == 0) return true;
        lock (Gate) if (Protected.Contains(key)) return true;
        // Anti-cheat names are normalised the same way before comparing, and this loop runs
        // outside the lock.
        foreach (string anticheat in Core.Games.AntiCheatCatalog.ProcessNames)
            if (string.Equals(Key(anticheat), key, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static Image Get(string name)
    {
        string key = Key(name);
        lock (Gate) if (Cache.TryGetValue(key, out Image? cached)) return cached;

        Image? icon = null;
        // Protected names never reach PathResolver, so their executable is never looked up.
        if (!IsProtected(name))
        {
            try
            {
                string? path = PathResolver(name);
                // A null or empty path, or a file that no longer exists, leaves icon null and
                // leads to the monogram.
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) icon = IconLoader(path);
            }
            catch { icon = null; }
        }

        icon ??= Generic(key);

        lock (Gate)
        {
            // Resolution ran outside the lock, so another thread may have cached this key
            // meanwhile. The first image is kept and this one is disposed, so each key holds one
            // image.
            if (Cache.TryGetValue(key, out Image? raced)) { icon.Dispose(); return raced; }
            Cache[key] = icon;
        }
        return icon;
    }

    /// <summary>Verdadeiro quando o ícone veio do executável e não é o monograma genérico.</summary>
    public static bool IsReal(string name)
    {
        // This only reads the cache, so it is false before Get has run for the name. It depends on
        // the "real" Tag that LoadIcon sets.
        lock (Gate)
            return Cache.TryGetValue(Key(name), out Image? image)
                && image.Tag is string tag && tag == "real";
    }

    private static Image? LoadIcon(string path)
    {
        try
        {
            using Icon? icon = Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            // The associated icon is redrawn into an 18x18 bitmap with high-quality bicubic
            // scaling.
            var bitmap = new Bitmap(Size, Size);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                using Bitmap big = icon.ToBitmap();
                g.DrawImage(big, new Rectangle(0, 0, Size, Size));
            }
            bitmap.Tag = "real";
            return bitmap;
        }
        catch { return null; }
    }

    /// <summary>Monograma com a inicial do nome sobre uma cor estável por nome.</summary>
    public static Image Generic(string name)
    {
        var bitmap = new Bitmap(Size, Size);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            Color[] palette =
            [
                Color.FromArgb(96, 134, 214), Color.FromArgb(120, 100, 210), Color.FromArgb(34, 160, 110),
                Color.FromArgb(214, 120, 60), Color.FromArgb(190, 90, 140), Color.FromArgb(70, 150, 170),
            ];
            // Example: "a" gives 17 * 31 + 97 = 624, and 624 % 6 = 0, so it gets the first palette
            // color. Lowercasing makes the color case-insensitive.
            int hash = 17;
            foreach (char ch in name.ToLowerInvariant()) hash = unchecked(hash * 31 + ch);
            Color tint = palette[Math.Abs(hash) % palette.Length];
            using (System.Drawing.Drawing2D.GraphicsPath tile = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, 17f, 17f), 4))
            using (SolidBrush fill = new(Color.FromArgb(150, tint)))
                g.FillPath(fill, tile);
            // The letter is the upper-cased first non-blank character, or "?" for an empty name.
            var letter = name.Length > 0 ? char.ToUpperInvariant(name.Trim()[0]).ToString() : "?";
            using Font font = new(Theme.Family, 8.5f, FontStyle.Bold);
            TextRenderer.DrawText(g, letter, font, new Rectangle(0, 0, Size, Size), Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        bitmap.Tag = "generic";
        return bitmap;
    }

    private static string? ResolveRunning(string name)
    {
        Process[] processes;
        // Processes are looked up by the key without extension. A failed lookup yields no path.
        try { processes = Process.GetProcessesByName(Key(name)); } catch { return null; }
        try
        {
            foreach (Process process in processes)
            {
                IntPtr handle = IntPtr.Zero;
                try
                {
                    // Limited-information access is enough to read the image path. A process that
                    // cannot be opened is skipped.
                    handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
                    if (handle == IntPtr.Zero) continue;
                    var builder = new StringBuilder(1024);
                    int capacity = builder.Capacity;
                    // capacity goes in as the buffer size and comes back as the number of
                    // characters written. The first process that answers supplies the path.
                    if (QueryFullProcessImageName(handle, 0, builder, ref capacity)) return builder.ToString(0, capacity);
                }
                catch { } finally { if (handle != IntPtr.Zero) CloseHandle(handle); }
            }
        }
        finally { foreach (Process process in processes) process.Dispose(); }
        // No matching process answered, so no path is returned. The finally blocks have already
        // closed every handle and disposed every Process, including on the early return.
        return null;
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder text, ref int size);
}
