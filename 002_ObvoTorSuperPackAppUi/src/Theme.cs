using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Dark palette, spacing scale and the embedded font shared by the app's hand-drawn controls.
/// </summary>
public static class Theme
{
    /// <summary>The shell behind every surface.</summary>
    public static readonly Color Background = Color.FromArgb(0, 0, 0);

    public static readonly Color Surface = Color.FromArgb(12, 12, 14);
    public static readonly Color SurfaceHover = Color.FromArgb(24, 24, 28);

    /// <summary>A hairline divider.</summary>
    public static readonly Color Border = Color.FromArgb(40, 40, 46);

    public static readonly Color IconBadge = Color.FromArgb(22, 22, 26);

    /// <summary>Empty tracks and the resting scrollbar thumb.</summary>
    public static readonly Color Track = Color.FromArgb(38, 38, 44);

    /// <summary>The primary foreground.</summary>
    public static readonly Color Text = Color.FromArgb(244, 247, 249);

    /// <summary>The darker step of the same ramp.</summary>
    public static readonly Color TextMuted = Color.FromArgb(150, 154, 160);

    /// <summary>The signature accent for the primary action and its highlight.</summary>
    public static readonly Color Accent = Color.FromArgb(164, 255, 0);

    public static readonly Color AccentHover = Color.FromArgb(198, 255, 90);

    public static readonly Color OnAccent = Color.FromArgb(10, 20, 0);

    /// <summary>Step states: gray pending, blue running, green done.</summary>
    public static readonly Color StatusPending = Color.FromArgb(145, 161, 173);

    public static readonly Color StatusRunning = Color.FromArgb(96, 176, 255);
    public static readonly Color StatusOk = Color.FromArgb(164, 255, 0);
    public static readonly Color StatusWarning = Color.FromArgb(255, 190, 92);
    public static readonly Color StatusDanger = Color.FromArgb(255, 120, 108);

    // 4px spacing scale.
    public const int Gap1 = 4;
    public const int Gap2 = 8;
    public const int Gap3 = 12;
    public const int Gap4 = 16;
    public const int Gap6 = 24;
    public const int Gap8 = 32;
    /// <summary>The largest corner radius; <see cref="R"/> caps to it.</summary>
    public const float MaxRadius = 10f;

    // Buttons are Surface tinted toward Text.
    public static readonly Color ButtonFill = Mix(Surface, Color.FromArgb(244, 247, 249), 0.13f);
    public static readonly Color ButtonHover = Mix(Surface, Color.FromArgb(244, 247, 249), 0.21f);
    /// <summary>A pressed row, a touch darker than ButtonFill.</summary>
    public static readonly Color RowActive = Mix(Surface, Color.FromArgb(244, 247, 249), 0.11f);

    public static float R(float radius) => Math.Min(radius, MaxRadius);

    [DllImport("gdi32.dll")]
    private static extern nint AddFontMemResourceEx(nint pbFont, uint cbFont, nint pdv, ref uint pcFonts);

    private static readonly PrivateFontCollection FontBag = new();

    /// <summary>Registers the embedded fonts and returns Exo 2, falling back to Segoe UI.</summary>
    private static FontFamily LoadFamily()
    {
        try
        {
            var asm = typeof(Theme).Assembly;
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (!name.StartsWith("ObvoTor.Font.", StringComparison.Ordinal)) continue;
                using var s = asm.GetManifestResourceStream(name);
                if (s is null) continue;
                var data = new byte[s.Length];
                // Stream.Read may return fewer bytes than asked, so it loops until the buffer is
                // full or the stream ends.
                for (int o = 0; o < data.Length;)
                {
                    int n = s.Read(data, o, data.Length - o);
                    if (n <= 0) break;
                    o += n;
                }
                var ptr = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, ptr, data.Length);
                uint installed = 0;
                // GDI registers the font in memory so TextRenderer can resolve it by name. The
                // returned handle and the count are not used.
                AddFontMemResourceEx(ptr, (uint)data.Length, 0, ref installed);
                // The buffer stays allocated for the life of the process, because both GDI and the
                // collection read from it after this call.
                FontBag.AddMemoryFont(ptr, data.Length);
            }
            // Exo 2 is only accepted if both Regular and Bold exist, because the grids draw in
            // Bold.
            foreach (var f in FontBag.Families)
                if (f.Name == "Exo 2" && f.IsStyleAvailable(FontStyle.Regular) && f.IsStyleAvailable(FontStyle.Bold))
                    return f;
        }
        catch { }
        return new FontFamily("Segoe UI");
    }

    /// <summary>
    /// This field is declared after FontBag, so the collection already exists when LoadFamily runs
    /// during static initialisation.
    /// </summary>
    public static readonly FontFamily Family = LoadFamily();

    public static string FontName = Family.Name;

    public static string FontSemi = FontName;

    /// <summary>
    /// Each access builds a new Font, so the caller owns it and must dispose it.
    /// </summary>
    public static Font FontBody => new(FontName, 9.5f);

    public static Font FontStrong => new(FontSemi, 9.5f, FontStyle.Bold);

    public static Font FontTitle => new(FontName, 18f, FontStyle.Bold);

    public static Color Mix(Color baseColor, Color tint, float amount)
    {
        // Out-of-range amounts are clamped, so 0 gives baseColor and 1 gives tint. Alpha is
        // dropped and the result is opaque.
        amount = Math.Clamp(amount, 0f, 1f);
        return Color.FromArgb(
            (int)(baseColor.R + (tint.R - baseColor.R) * amount),
            (int)(baseColor.G + (tint.G - baseColor.G) * amount),
            (int)(baseColor.B + (tint.B - baseColor.B) * amount));
    }
}
