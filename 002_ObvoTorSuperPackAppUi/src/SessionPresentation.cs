/*
 * Renders each scene of a session-comparison video as a 1920×1080 bitmap using System.Drawing.
 * Scenes decides which scenes have data for a table, and Render draws one of them. Render paints a
 * shared background, a header (except on the cover) and a footer, then hands off to one scene
 * painter. Those painters rely on a small set of text, card and font-fitting helpers. Metric rows
 * from the table are turned into PRow values, then drawn as hero cards, bar rows or a metric ×
 * session matrix depending on how many sessions there are. Session colour and display name are
 * indexed by session position, so every scene keys a session the same way.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Cenas do vídeo de comparação.</summary>
public enum PresentationScene { Cover, Result, Latency, LatencyGraph, Graphs, Responsiveness, Stability, Hardware, Verdict }

/// <summary>Renderiza cada cena como um quadro 1920x1080 do vídeo de comparação.</summary>
public static class SessionPresentation
{
    /// <summary>
    /// Canvas width and height, the side margin, and the content width, which is W minus both
    /// margins (1920 − 2 × 64 = 1792).
    /// </summary>
    public const int W = 1920, H = 1080, M = 64, CW = 1792;
    /// <summary>
    /// Vertical band that scene content lives in, below the header and above the footer; the cover
    /// grid is laid out to end exactly on ContentBottom.
    /// </summary>
    private const int ContentTop = 176, ContentBottom = 1000;
    /// <summary>
    /// Cap on how many session rows a matrix draws; when there are more, the matrix header says
    /// only the first ones are shown.
    /// </summary>
    private const int MatrixMaxRows = 30;
    /// <summary>
    /// Logo cache shared by the header and cover painters, filled on first use; a null result is
    /// retried on the next call because ??= only assigns when the field is null.
    /// </summary>
    private static Image? _logo;
    /// <summary>
    /// Every number and date is formatted with pt-BR, so 1234.5 with one decimal reads "1.234,5".
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly Color Good = Theme.Accent;
    private static readonly Color Bad = Color.FromArgb(255, 107, 107), Warn = Color.FromArgb(255, 190, 92);
    private static readonly Color Violet = Color.FromArgb(167, 139, 250), Gray = Color.FromArgb(150, 168, 182);
    /// <summary>
    /// Row labels of the FPS hero scene, excluded from the stability scene so those metrics are not
    /// shown twice.
    /// </summary>
    private static readonly string[] HeroLabels = ["FPS médio", "1% low", "0,1% low"];

    /// <summary>
    /// Each tuple holds the table row label to match, the card heading, and the short name used in
    /// the per-session summary line of the hero scene.
    /// </summary>
    private static readonly (string Label, string Big, string Unit)[] FpsHero =
        [("FPS médio", "FPS MÉDIO", "FPS médio"), ("1% low", "1% LOW", "1% low"), ("0,1% low", "0,1% LOW", "0,1% low")];

    /// <summary>
    /// Latency hero metrics, tried in this order; with two sessions all four can appear, otherwise
    /// DrawHero keeps the first three that exist.
    /// </summary>
    private static readonly (string Label, string Big, string Unit)[] LatencyHero =
    [
        ("Latência de exibição (mediana)", "EXIBIÇÃO (MEDIANA)", "exibição"),
        ("Latência de exibição (pior 5%)", "EXIBIÇÃO (PIOR 5%)", "pior 5%"),
        ("Latência do clique até a tela (mediana)", "CLIQUE ATÉ A TELA", "clique"),
        ("Latência do PC (mediana)", "LATÊNCIA DO PC (PCL)", "PC")
    ];

    // Métricas da cena "Latência e responsividade".
    private static readonly string[] ResponsivenessLabels =
    [
        "Latência de exibição (percentil 99)", "Latência de exibição (oscilação)",
        "Latência do PC (pior 5%)", "Latência do PC (percentil 99)",
        "Latência de renderização (mediana)", "CPU ocupada por quadro (mediana)",
        "GPU ocupada por quadro (mediana)"
    ];

    // Cores qualitativas por sessão; a primeira sessão é sempre cinza.
    private static readonly Color[] Palette =
    [
        Gray, Good, Warn, Violet,
        Color.FromArgb(96, 165, 250), Color.FromArgb(244, 114, 182), Color.FromArgb(251, 146, 60),
        Color.FromArgb(45, 212, 191), Color.FromArgb(250, 225, 80), Color.FromArgb(129, 140, 248),
        Color.FromArgb(190, 242, 100), Color.FromArgb(248, 113, 113)
    ];

    /// <summary>
    /// Matched by ordinal prefix, so every row whose label starts with the Portuguese word for
    /// latency is kept out of the stability scene.
    /// </summary>
    private static bool IsLatency(SessionRow r) => r.Label.StartsWith("Latência", StringComparison.Ordinal);

    /// <summary>
    /// Font sizes are in pixels so layout arithmetic maps directly onto the 1920×1080 canvas; each
    /// caller disposes the font it gets.
    /// </summary>
    private static Font F(float px, FontStyle style = FontStyle.Regular) => new(Theme.Family, px, style, GraphicsUnit.Pixel);

    /// <summary>Quais cenas existem para esta tabela: cena sem dado fica de fora.</summary>
    public static IReadOnlyList<PresentationScene> Scenes(GameSessionTable t)
    {
        // Cover, Result and Verdict are always present; every other scene is added only when the
        // table has data it can draw. The conditions mirror the painters' own filters, such as the
        // "more than one point" rule for series.
        var scenes = new List<PresentationScene> { PresentationScene.Cover, PresentationScene.Result };
        // Needs at least two points in either series, the same threshold DrawGraphs uses to turn a
        // session into a line.
        if (t.Sessions.Any(s => s.Fps.FpsPerSecond.Count > 1 || s.Fps.FrameAvgMs.Count > 1)) scenes.Add(PresentationScene.Graphs);
        // The latency hero scene exists as soon as any one of its four labels is a row in the
        // table.
        if (t.Rows.Any(r => LatencyHero.Any(h => h.Label == r.Label))) scenes.Add(PresentationScene.Latency);
        if (t.Sessions.Any(x => x.Fps.Latency is { DisplaySeries.Count: > 1 })) scenes.Add(PresentationScene.LatencyGraph);
        // These three checks build the same row lists the painters later draw, so a scene is
        // listed exactly when its painter has at least one row.
        if (ResponsivenessRows(t).Count > 0) scenes.Add(PresentationScene.Responsiveness);
        if (StabilityRows(t).Count > 0) scenes.Add(PresentationScene.Stability);
        if (HardwareRows(t).Count > 0) scenes.Add(PresentationScene.Hardware);
        scenes.Add(PresentationScene.Verdict);
        return scenes;
    }

    /// <summary>
    /// Cover never shows this title because Render skips the header for it; the discard arm covers
    /// Verdict.
    /// </summary>
    public static string SceneTitle(PresentationScene s) => s switch
    {
        PresentationScene.Cover => "Capa",
        PresentationScene.Result => "Resultado",
        PresentationScene.Graphs => "FPS ao longo da partida",
        PresentationScene.Latency => "Latência",
        PresentationScene.LatencyGraph => "Latência ao longo da partida",
        PresentationScene.Responsiveness => "Latência e responsividade",
        PresentationScene.Stability => "Estabilidade",
        PresentationScene.Hardware => "Hardware durante o jogo",
        _ => "Veredito"
    };

    /// <summary>Nome de cada sessão: o rótulo dado; sem rótulo, "Antes"/"Depois" com duas sessões,
    /// senão "Sessão N".</summary>
    public static string[] Names(GameSessionTable t)
    {
        // The label is trimmed first, so a label made only of spaces counts as missing. Example:
        // three unlabeled sessions become "Sessão 1", "Sessão 2" and "Sessão 3".
        int n = t.Sessions.Count;
        var names = new string[n];
        for (int i = 0; i < n; i++)
        {
            string label = t.Sessions[i].Label.Trim();
            names[i] = label.Length > 0 ? label : n == 2 ? (i == 0 ? "Antes" : "Depois") : $"Sessão {i + 1}";
        }
        return names;
    }

    /// <summary>Cor estável da sessão: a primeira sempre cinza, as outras na paleta qualitativa.
    ///
    /// Índice fora da paleta gera uma cor determinística no matiz em vez de ciclar e
    /// repetir uma já usada.</summary>
    private static Color ColorOf(int i)
    {
        // The first twelve indices use the fixed palette. From index 12 on, the hue advances by
        // 137.508° per index, modulo 360, and is converted from HSL to RGB at fixed chroma and
        // lightness. Example: i = 12 gives hue 210.096, c ≈ 0.4216, x ≈ 0.2101, m ≈ 0.4492. That
        // falls in the 180–240 arm, giving RGB (114, 168, 222).
        if (i < Palette.Length) return Palette[i];
        double hue = i * 137.508 % 360, chroma = 0.62, light = 0.66;
        // Standard HSL chroma: with lightness 0.66 the term 1 − |2L − 1| is 0.68, scaled by the
        // chroma factor.
        double c = (1 - Math.Abs(2 * light - 1)) * chroma;
        double x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        // m lifts all three channels so the colour reaches the target lightness after the sextant
        // pick below.
        double m = light - c / 2;
        (double r, double gr, double b) = hue switch
        {
            < 60 => (c, x, 0.0),
            < 120 => (x, c, 0.0),
            < 180 => (0.0, c, x),
            < 240 => (0.0, x, c),
            < 300 => (x, 0.0, c),
            _ => (c, 0.0, x)
        };
        // Each channel stays within 0–1 for these constants, so the truncating casts land inside
        // 0–255.
        return Color.FromArgb((int)((r + m) * 255), (int)((gr + m) * 255), (int)((b + m) * 255));
    }

    /// <summary>
    /// Returns a new 32-bit ARGB bitmap for the scene; the Graphics is disposed here and the bitmap
    /// belongs to the caller. number and total only feed the page counter in the footer.
    /// </summary>
    public static Bitmap Render(GameSessionTable t, PresentationScene scene, PresentationOptions? options = null,
        int number = 1, int total = 1)
    {
        // A missing options object falls back to defaults; only the cover reads it.
        options ??= new PresentationOptions();
        var bmp = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        // Anti-aliasing for shapes and text plus bicubic scaling keep rounded cards and the
        // downscaled logo smooth in the video.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        DrawBackground(g);
        string[] names = Names(t);
        // The cover draws its own large title block, so it gets no header.
        if (scene == PresentationScene.Cover) DrawCover(g, t, names, options);
        else
        {
            DrawHeader(g, t, SceneTitle(scene));
            switch (scene)
            {
                case PresentationScene.Result: DrawHero(g, t, names, FpsHero, "FPS", false); break;
                case PresentationScene.Latency: DrawHero(g, t, names, LatencyHero, "ms", true); break;
                case PresentationScene.Graphs: DrawGraphs(g, t, names); break;
                case PresentationScene.LatencyGraph: DrawLatencyGraph(g, t, names); break;
                case PresentationScene.Responsiveness: DrawResponsiveness(g, t, names); break;
                // Stability and hardware share the same 788 px tall content rectangle, leaving
                // room under it for the hardware note at y 978.
                case PresentationScene.Stability: DrawRows(g, StabilityRows(t), names, new Rectangle(M, ContentTop, CW, 788), t.ReferenceIndex); break;
                case PresentationScene.Hardware: DrawRows(g, HardwareRows(t), names, new Rectangle(M, ContentTop, CW, 788), t.ReferenceIndex); DrawHardwareNote(g); break;
                default: DrawVerdict(g, t, names); break;
            }
        }
        // The footer is drawn last on every scene, over whatever the scene painted.
        DrawFooter(g, number, total);
        return bmp;
    }

    private static void DrawBackground(Graphics g)
    {
        using var bg = new SolidBrush(Theme.Background);
        // Solid background fill first, then a soft accent glow painted over the top-left.
        g.FillRectangle(bg, 0, 0, W, H);
        using var spot = new GraphicsPath();
        // The ellipse starts off-canvas, so only its lower-right part shows as a glow fading from
        // the top-left corner.
        spot.AddEllipse(-384, -420, 1728, 760);
        // Centre alpha 46 fading to a fully transparent rim gives a subtle radial highlight in the
        // accent colour.
        using var glow = new PathGradientBrush(spot)
        {
            CenterColor = Color.FromArgb(46, Theme.Accent),
            SurroundColors = [Color.FromArgb(0, Theme.Accent)]
        };
        g.FillPath(glow, spot);
    }

    /// <summary>
    /// Single text primitive for the whole renderer. Without wrap, text stays on one line, is
    /// trimmed with an ellipsis and is centred vertically unless middle is false. With wrap, it
    /// flows from the top of the rectangle.
    /// </summary>
    private static void T(Graphics g, string text, Font font, Color color, Rectangle r,
        StringAlignment align = StringAlignment.Near, bool wrap = false, bool middle = true)
    {
        // GenericTypographic drops GDI+'s default padding, so text lines up with the pixel
        // rectangles computed by the layouts.
        using var fmt = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = align,
            LineAlignment = wrap || !middle ? StringAlignment.Near : StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = wrap ? StringFormatFlags.NoClip : StringFormatFlags.NoWrap
        };
        using var b = new SolidBrush(color);
        g.DrawString(text, font, b, r, fmt);
    }

    /// <summary>
    /// Tries sizes from max downward in 2 px steps and returns the first whose unwrapped width
    /// fits; rejected fonts are disposed. Example with max 112 and min 40: 112, 110 … 42 are
    /// measured, and if none fits, size 40 is returned unmeasured. The caller owns the returned
    /// font.
    /// </summary>
    private static Font Fit(Graphics g, string text, float max, float min, int width, FontStyle style = FontStyle.Bold)
    {
        for (float px = max; px > min; px -= 2)
        {
            var f = F(px, style);
            // The 10000 px layout width keeps MeasureString from wrapping, so the measured width
            // is the full single-line width.
            if (g.MeasureString(text, f, 10000, StringFormat.GenericTypographic).Width <= width) return f;
            f.Dispose();
        }
        return F(min, style);
    }

    private static void FillCard(Graphics g, Rectangle r, int radius = 24, Color? border = null, Color? fillColor = null)
    {
        // Rounded rectangle filled with the surface colour and outlined with a 2 px pen; a null
        // border or fill uses the theme defaults.
        using var path = UiDrawing.RoundedPath(r, radius);
        using var fill = new SolidBrush(fillColor ?? Theme.Surface);
        using var line = new Pen(border ?? Theme.Border, 2);
        g.FillPath(fill, path);
        g.DrawPath(line, path);
    }

    private static void Pill(Graphics g, Rectangle r, string text, Color c, Font font)
    {
        // A radius of half the height turns the rectangle into a capsule. Muted text gets a
        // fainter fill (alpha 40 instead of 58), so "≈ igual" pills sit back from coloured
        // verdicts.
        using (var path = UiDrawing.RoundedPath(r, r.Height / 2f))
        using (var fill = new SolidBrush(Color.FromArgb(c == Theme.TextMuted ? 40 : 58, c)))
        using (var line = new Pen(Color.FromArgb(150, c), 2))
        {
            g.FillPath(fill, path);
            g.DrawPath(line, path);
        }
        T(g, text, font, c, r, StringAlignment.Center);
    }

    private static void DrawHeader(Graphics g, GameSessionTable t, string title)
    {
        using var mark = F(22, FontStyle.Bold);
        using var t1 = F(60, FontStyle.Bold);
        using var t2 = F(26);
        // Same lazy cache as the cover, so the logo resource is loaded once and reused for later
        // frames.
        _logo ??= AppResources.LoadLogo();
        if (_logo != null) g.DrawImage(_logo, new Rectangle(W - 64 - 104, 28, 104, 104));
        T(g, "SUPERPACK ULTIMATE", mark, Theme.Accent, new Rectangle(M, 34, 600, 28));
        T(g, title, t1, Theme.Text, new Rectangle(M, 62, 1200, 76));
        // The game line is right-aligned in a box that ends at x 1736, just left of the logo drawn
        // at the top-right.
        T(g, GameLine(t), t2, Theme.TextMuted, new Rectangle(836, 56, 900, 40), StringAlignment.Far);
    }

    private static void DrawLegend(Graphics g, string[] names)
    {
        using var f = F(22, FontStyle.Bold);
        // The content width is split into n equal slots, one dot and name per session, in session
        // colour, at a fixed height just above ContentTop.
        int n = names.Length, w = CW / n;
        for (int i = 0; i < n; i++)
        {
            int x = M + i * w;
            using (var dot = new SolidBrush(ColorOf(i))) g.FillEllipse(dot, x, 150, 16, 16);
            T(g, names[i], f, ColorOf(i), new Rectangle(x + 26, 140, w - 44, 36));
        }
    }

    private static string GameLine(GameSessionTable t)
    {
        // Uses the reference session's game, resolution and quality, so every header describes the
        // reference even when other sessions differ.
        var fps = t.Reference.Fps;
        var parts = new List<string> { t.Reference.GameName };
        if (fps.Resolution.Length > 0) parts.Add(fps.Resolution);
        if (fps.Quality.Length > 0) parts.Add("qualidade " + fps.Quality.ToLowerInvariant());
        return string.Join("  ·  ", parts);
    }

    private static void DrawFooter(Graphics g, int number, int total)
    {
        using var f = F(22);
        using var b = F(22, FontStyle.Bold);
        T(g, "benchvideo.example", b, Theme.Accent, new Rectangle(M, 1030, 600, 30));
        // The page counter appears only when there is more than one frame in the video.
        if (total > 1) T(g, $"{number} / {total}", f, Theme.TextMuted, new Rectangle(W - 364, 1030, 300, 30), StringAlignment.Far);
    }

    /// <summary>
    /// pt-BR "N" format with the given decimals, e.g. Num(1234.5, 1) gives "1.234,5".
    /// </summary>
    private static string Num(double v, int dec) => v.ToString("N" + dec, Br);
    /// <summary>
    /// Infinite percentages, from a zero value on one side, become words instead of a number.
    /// Otherwise the sign is written explicitly and the magnitude uses at most one decimal: 12.34
    /// gives "+12,3%" and −5.06 gives "-5,1%".
    /// </summary>
    private static string Delta(double pct) => double.IsPositiveInfinity(pct) ? "de 0" : double.IsNegativeInfinity(pct) ? "para 0"
        : (pct >= 0 ? "+" : "-") + Math.Abs(pct).ToString("0.#", Br) + "%";
    private static string Duration(double seconds)
    {
        // Rounds to whole seconds first: 75.4 becomes "1 min 15 s" and 42 becomes "42 s".
        int s = (int)Math.Round(seconds);
        return s < 60 ? $"{s} s" : $"{s / 60} min {s % 60:00} s";
    }
    /// <summary>
    /// Neutral rows and Same verdicts are muted; Better is the accent colour; any other verdict is
    /// drawn as bad.
    /// </summary>
    private static Color VerdictColor(BenchVerdict v, bool neutral) => neutral || v == BenchVerdict.Same ? Theme.TextMuted
        : v == BenchVerdict.Better ? Good : Bad;
    /// <summary>
    /// Neutral rows get no word, so callers add nothing after the percentage.
    /// </summary>
    private static string VerdictWord(BenchVerdict v, bool neutral) => neutral ? "" : v switch
    {
        BenchVerdict.Better => "melhorou", BenchVerdict.Worse => "piorou", _ => "≈ igual"
    };

    /// <summary>Capa com todas as sessões da mesma comparação. Até quatro vão como cartões; a partir
    /// de cinco vira grade.</summary>
    private static void DrawCover(Graphics g, GameSessionTable t, string[] names, PresentationOptions o)
    {
        // Draws, top to bottom: the brand line, the title, the game name, a settings line, an
        // optional hardware block, then the sessions. The sessions are shown as up to four cards
        // at y 800 or as a grid. The hardware block sizes itself from where the session area
        // starts, so the two never overlap.
        using var mark = F(26, FontStyle.Bold);
        using var name = F(56, FontStyle.Bold);
        using var sub = F(30);
        using var label = F(22, FontStyle.Bold);
        using var line = F(28);
        _logo ??= AppResources.LoadLogo();
        if (_logo != null) g.DrawImage(_logo, new Rectangle(W - 64 - 220, 40, 220, 220));
        T(g, "SUPERPACK ULTIMATE  ·  RELATÓRIO DE TESTE", mark, Theme.Accent, new Rectangle(M, 56, 1300, 34));

        // A blank or whitespace-only title falls back to all session names joined by "×".
        string gameTitle = o.Title.Trim().Length > 0 ? o.Title.Trim() : string.Join("  ×  ", names);
        // The title shrinks from 112 px down to 44 px until it fits 1500 px wide.
        using (var big = Fit(g, gameTitle, 112, 44, 1500, FontStyle.Bold))
            T(g, gameTitle, big, Theme.Text, new Rectangle(M, 170, 1560, 150));
        T(g, t.Reference.GameName, name, Theme.Accent, new Rectangle(M, 330, CW, 72));

        var fps = t.Reference.Fps;
        var etiquette = new List<string>();
        if (fps.Resolution.Length > 0) etiquette.Add(fps.Resolution);
        if (fps.Quality.Length > 0) etiquette.Add("qualidade " + fps.Quality.ToLowerInvariant());
        // Shows the highest positive monitor refresh rate across sessions; DefaultIfEmpty(0) means
        // no session with a rate adds nothing.
        int hz = t.Sessions.Select(s => s.MonitorHz).Where(x => x > 0).DefaultIfEmpty(0).Max();
        if (hz > 0) etiquette.Add($"monitor de {hz} Hz");
        if (etiquette.Count > 0) T(g, string.Join("  ·  ", etiquette), sub, Theme.TextMuted, new Rectangle(M, 404, CW, 44));

        // Bloco de hardware da última sessão: as linhas crescem até o teto, limitadas pelo espaço
        // até as sessões; se não couberem, o bloco some.
        if (o.ShowHardware)
        {
            // Hardware comes from the last session in the list, not from the reference.
            var hw = t.Sessions[^1].Hardware;
            var rows = new List<(string K, string V)>();
            if (hw.Cpu.Length > 0) rows.Add(("PROCESSADOR", BenchReport.CleanCpu(hw.Cpu)));
            if (hw.Gpu.Length > 0) rows.Add(("PLACA DE VÍDEO", hw.Gpu + (hw.GpuDriver.Length > 0 ? "  ·  driver " + hw.GpuDriver : "")));
            if (hw.Ram.Length > 0) rows.Add(("MEMÓRIA", hw.Ram));
            if (hw.Windows.Length > 0) rows.Add(("SISTEMA", hw.Windows));
            // Row height is the room between y 490 and the session area, minus the card's padding,
            // split across the rows and capped at 52. With ≤ 4 sessions that is (800 − 554) / 4 =
            // 61, so 52. With 100 sessions the grid starts at y 390, the room is negative, and the
            // block is skipped by the 34 px check below.
            int rh = rows.Count == 0 ? 0 : Math.Min(52, (SessionsTop(t.Sessions.Count) - 24 - 490 - 40) / rows.Count);
            if (rows.Count > 0 && rh >= 34)
            {
                var hwCard = new Rectangle(M, 490, CW, 40 + rows.Count * rh);
                FillCard(g, hwCard);
                int y = hwCard.Y + 22;
                foreach (var (k, v) in rows)
                {
                    T(g, k, label, Theme.TextMuted, new Rectangle(hwCard.X + 32, y, 260, rh - 12));
                    T(g, v, line, Theme.Text, new Rectangle(hwCard.X + 300, y, hwCard.Width - 340, rh - 12));
                    y += rh;
                }
            }
        }

        // Card width splits the content width across the sessions with 24 px gaps: two sessions
        // give (1792 − 24) / 2 = 884 px each.
        int count = t.Sessions.Count, gap = 24, cardW = (CW - gap * (count - 1)) / count;
        // Five or more sessions switch to the dense grid, which ends the cover.
        if (count > 4) { DrawCoverGrid(g, t, names); return; }
        using var card = F(32, FontStyle.Bold);
        using var meta = F(23);
        for (int i = 0; i < count; i++)
        {
            var s = t.Sessions[i];
            // Cards sit at y 800 and are 190 px tall, ending at 990, just inside ContentBottom.
            var rect = new Rectangle(M + i * (cardW + gap), 800, cardW, 190);
            FillCard(g, rect, 24, Color.FromArgb(130, ColorOf(i)));
            using (var dot = new SolidBrush(ColorOf(i))) g.FillEllipse(dot, rect.X + 30, rect.Y + 34, 20, 20);
            T(g, names[i] + (i == t.ReferenceIndex ? "  (referência)" : ""), card, ColorOf(i),
                new Rectangle(rect.X + 62, rect.Y + 20, rect.Width - 90, 48));
            // Second line shows capture length and frame count; the third shows the start time
            // and, when FPS was estimated, a marker saying so.
            T(g, Duration(s.Fps.Seconds) + "  ·  " + s.Fps.Frames.ToString("N0", Br) + " quadros", meta, Theme.Text,
                new Rectangle(rect.X + 30, rect.Y + 84, rect.Width - 60, 34));
            T(g, s.StartedLocal.ToString("dd/MM/yyyy HH:mm", Br) + (s.Fps.Estimated ? "  ·  FPS estimado" : ""),
                meta, Theme.TextMuted, new Rectangle(rect.X + 30, rect.Y + 122, rect.Width - 60, 34));
        }
    }

    // A partir de cinco sessões cartões grandes não cabem mais: a capa troca o resumo individual
    // por uma grade densa (até dez colunas).
    private static int GridCols(int n) => n > 8 ? (n > 18 ? (n > 40 ? 10 : 8) : 6) : 4;
    /// <summary>
    /// Card height and gap shrink past 18 sessions. Together with GridCols (4 columns up to 8
    /// sessions, 6 up to 18, 8 up to 40, then 10), this sets the grid's size.
    /// </summary>
    private static int GridCardH(int n) => n > 18 ? 52 : 84;
    private static int GridGap(int n) => n > 18 ? 10 : 12;

    /// <summary>Topo da grade das sessões na capa. Calculado de trás para a frente para o bloco
    /// sempre terminar em <see cref="ContentBottom"/>.</summary>
    private static int SessionsTop(int n)
    {
        // Up to four sessions use the fixed card row at 800. Otherwise the grid height is rows ×
        // (card + gap) minus one trailing gap, measured up from ContentBottom. Example n = 6: 4
        // columns, 2 rows, 84 + 12 per row, so the top is 1000 − 192 + 12 = 820, and the last card
        // ends at 820 + 96 + 84 = 1000.
        if (n <= 4) return 800;
        int rows = (int)Math.Ceiling(n / (double)GridCols(n));
        return ContentBottom - rows * (GridCardH(n) + GridGap(n)) + GridGap(n);
    }

    private static void DrawCoverGrid(Graphics g, GameSessionTable t, string[] names)
    {
        // Uses the same sizing helpers as SessionsTop, so the grid lands where the hardware block
        // on the cover was sized to leave room.
        int n = t.Sessions.Count, cols = GridCols(n), rowH = GridCardH(n), gap = GridGap(n), top = SessionsTop(n);
        int cardW = (CW - gap * (cols - 1)) / cols;
        // Up to 18 sessions each card has a second line with duration and start time; beyond that
        // only the name is drawn, spanning the full card height.
        bool roomy = n <= 18;
        using var nameF = F(roomy ? 26 : 22, FontStyle.Bold);
        using var metaF = F(19);
        for (int i = 0; i < n; i++)
        {
            var s = t.Sessions[i];
            int col = i % cols, row = i / cols;
            // Sessions fill the grid row by row, in table order: index 7 with 4 columns goes to
            // row 1, column 3.
            var rect = new Rectangle(M + col * (cardW + gap), top + row * (rowH + gap), cardW, rowH);
            FillCard(g, rect, 18, Color.FromArgb(130, ColorOf(i)));
            using (var dot = new SolidBrush(ColorOf(i))) g.FillEllipse(dot, rect.X + 18, rect.Y + (roomy ? 20 : 17), 16, 16);
            T(g, names[i] + (i == t.ReferenceIndex ? " ★" : ""), nameF, ColorOf(i),
                new Rectangle(rect.X + 44, rect.Y + (roomy ? 8 : 0), rect.Width - 56, roomy ? 40 : rect.Height));
            if (roomy) T(g, Duration(s.Fps.Seconds) + "  ·  " + s.StartedLocal.ToString("dd/MM HH:mm", Br),
                metaF, Theme.TextMuted, new Rectangle(rect.X + 18, rect.Y + 46, rect.Width - 32, 28));
        }
        using var note = F(20);
        // The caption sits 30 px above the grid and explains the star used for the reference.
        T(g, "★ referência  ·  " + n + " sessões", note, Theme.TextMuted, new Rectangle(M, top - 30, 600, 26));
    }

    /// <summary>Cena de destaque: cada métrica ganha um cartão com o número de cada sessão lado a lado;
    /// com mais de quatro sessões vira matriz.</summary>
    private static void DrawHero(Graphics g, GameSessionTable t, string[] names, (string Label, string Big, string Unit)[] hero, string unit, bool lowerBetter)
    {
        // Keeps the hero metrics that exist as table rows, in hero order. Two or fewer sessions
        // allow four cards; otherwise three.
        var cols = hero
            .Select(h => (Row: t.Rows.FirstOrDefault(r => r.Label == h.Label), h.Big, h.Unit))
            .Where(x => x.Row != null)
            .Take(t.Sessions.Count <= 2 ? 4 : 3)
            .ToList();
        // No matching row at all leaves the scene blank below the header.
        if (cols.Count == 0) return;
        var rows = cols.Select(x => x.Row!).ToList();
        int n = t.Sessions.Count;
        int gap = 28;
        // Card width splits the content across the metric count: three metrics give (1792 − 56) /
        // 3 = 578 px.
        int w = (CW - gap * (rows.Count - 1)) / rows.Count;
        const int h = 560;
        // More than four sessions no longer fit side by side inside a card, so the same metrics
        // become matrix columns with a note at the bottom.
        if (n > 4)
        {
            DrawMatrix(g, cols.Select(x => new MCol(x.Big, FromRow(x.Row!))).ToList(), names,
                new Rectangle(M, ContentTop, CW, 784), t.ReferenceIndex, true);
            using var noteFont = F(22);
            T(g, HeroNote(t, lowerBetter), noteFont, Theme.TextMuted, new Rectangle(M, ContentBottom - 30, CW, 32));
            return;
        }
        using var card = F(30, FontStyle.Bold);
        using var name = F(22, FontStyle.Bold);
        using var big = F(26, FontStyle.Bold);
        using var pill = F(21);
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var rect = new Rectangle(M + i * (w + gap), ContentTop, w, h);
            FillCard(g, rect);
            T(g, cols[i].Big, card, Theme.TextMuted, new Rectangle(rect.X + 30, rect.Y + 22, rect.Width - 60, 40));
            T(g, unit, pill, Theme.TextMuted, new Rectangle(rect.Right - 130, rect.Y + 26, 100, 32), StringAlignment.Far);
            // Each card is split into one column per session, so values for the same metric sit
            // side by side.
            int colW = (rect.Width - 40) / n;
            for (int j = 0; j < n; j++)
            {
                var cell = new Rectangle(rect.X + 20 + j * colW, rect.Y + 84, colW, h - 108);
                // The session the row marks as best gets a faint accent background behind its
                // cell.
                if (j == row.BestIndex) using (var glow = UiDrawing.RoundedPath(cell, 18)) using (var f = new SolidBrush(Color.FromArgb(26, Good))) g.FillPath(f, glow);
                T(g, names[j], name, ColorOf(j), new Rectangle(cell.X + 12, cell.Y + 14, cell.Width - 24, 32), StringAlignment.Center);
                // A missing value shows an en dash, drawn muted below.
                string v = row.Values[j] is null ? "–" : Num(row.Values[j]!.Value, row.Decimals);
                // Each value gets its own font, shrunk from 112 px until it fits its column, so
                // long numbers do not overflow narrow cells.
                using var number = Fit(g, v, 112, 40, cell.Width - 24);
                T(g, v, number, row.Values[j] is null ? Theme.TextMuted : Theme.Text, new Rectangle(cell.X + 4, cell.Y + 90, cell.Width - 8, 150), StringAlignment.Center);
                // The reference column shows a label instead of a delta pill, since every
                // comparison is made against it.
                if (j == t.ReferenceIndex)
                {
                    T(g, "referência", pill, Theme.TextMuted, new Rectangle(cell.X, cell.Y + 262, cell.Width, 34), StringAlignment.Center);
                    continue;
                }
                var c = VerdictColor(row.Verdicts[j], neutral: false);
                // The arrow follows the sign of the percentage and the colour follows the verdict,
                // so for latency a ▼ can be green. Example: +12.34% with a Better verdict reads "▲
                // 12,3%" once the sign is trimmed.
                string d = row.Verdicts[j] == BenchVerdict.Same ? "≈ igual" : (row.Percents[j] > 0 ? "▲ " : "▼ ") + Delta(row.Percents[j]).TrimStart('+', '-');
                int pw = Math.Min(cell.Width - 24, 250);
                Pill(g, new Rectangle(cell.X + (cell.Width - pw) / 2, cell.Y + 262, pw, 52), d, c, big);
                // Duas sessões: a diferença absoluta diz a mesma coisa que a percentual, só mais direto.
                if (n <= 2 && row.Values[j] is not null && row.Values[t.ReferenceIndex] is not null)
                {
                    double diff = row.Values[j]!.Value - row.Values[t.ReferenceIndex]!.Value;
                    using var absolute = F(34, FontStyle.Bold);
                    T(g, (diff >= 0 ? "+" : "-") + Num(Math.Abs(diff), row.Decimals) + " " + unit, absolute, c,
                        new Rectangle(cell.X, cell.Y + 336, cell.Width, 50), StringAlignment.Center);
                }
            }
        }
        using var verdict = F(34, FontStyle.Bold);
        using var small = F(26);
        // Builds one summary line per non-reference session, listing each metric whose verdict is
        // not Same with its short name and signed delta.
        var suffix = new List<(string Text, Color Color)>();
        for (int j = 0; j < n; j++)
        {
            if (j == t.ReferenceIndex) continue;
            var hits = new List<string>();
            for (int i = 0; i < cols.Count; i++)
                if (cols[i].Row!.Verdicts[j] != BenchVerdict.Same) hits.Add(cols[i].Unit + " " + Delta(cols[i].Row!.Percents[j]));
            bool better = cols.Any(x => x.Row!.Verdicts[j] == BenchVerdict.Better);
            bool worse = cols.Any(x => x.Row!.Verdicts[j] == BenchVerdict.Worse);
            // Green only when something improved and nothing got worse, red for the opposite,
            // neutral text for mixed or no change.
            var c = worse && !better ? Bad : better && !worse ? Good : Theme.Text;
            suffix.Add((names[j] + ":  " + (hits.Count == 0 ? HeroHint(lowerBetter) : string.Join("   ·   ", hits)), c));
        }
        // At most three session lines are drawn, and the card height follows that count: one line
        // gives 40 + 48 + 48 = 136 px, starting at y 764.
        int shown = Math.Min(3, suffix.Count);
        var sum = new Rectangle(M, ContentTop + h + 28, CW, 40 + 48 * Math.Max(1, shown) + 48);
        FillCard(g, sum, 24, Color.FromArgb(120, Good));
        int y = sum.Y + 22;
        foreach (var (text, color) in suffix.Take(3))
        {
            T(g, text, verdict, color, new Rectangle(sum.X + 32, y, sum.Width - M, 46));
            y += 48;
        }
        string note = HeroNote(t, lowerBetter);
        // The explanatory note sits in the last 48 px of the summary card.
        T(g, note, small, Theme.TextMuted, new Rectangle(sum.X + 32, sum.Bottom - 48, sum.Width - M, 34));
    }

    private static string HeroNote(GameSessionTable t, bool lowerBetter)
    {
        // The latency note is fixed; the FPS note depends on whether any session's FPS was
        // estimated.
        if (lowerBetter) return "Menos é melhor. Estimada pelo Windows (só a parte que o software enxerga, sem o mouse e o monitor): vale para comparar antes e depois.";
        return t.Sessions.Any(s => s.Fps.Estimated)
            ? "FPS estimado pela janela do jogo (o anticheat não deixa medir o exato): não passa da taxa do monitor."
            : "O 1% low e o 0,1% low mostram as quedas: quanto mais perto da média, mais liso o jogo.";
    }

    private static string HeroHint(bool lowerBetter) => lowerBetter ? "sem mudança relevante na latência" : "sem mudança relevante no FPS";

    /// <summary>
    /// One chart series: legend name, colour, and points with X in seconds.
    /// </summary>
    private sealed record Line(string Name, Color Color, List<(double X, double Y)> Points);

    private static void DrawGraphs(Graphics g, GameSessionTable t, string[] names)
    {
        // Builds two charts: per-second FPS, with X taken as the sample index, and average frame
        // time, with X equal to the index times the session's SeriesStep.
        var fps = new List<Line>();
        var frame = new List<Line>();
        for (int i = 0; i < t.Sessions.Count; i++)
        {
            var r = t.Sessions[i].Fps;
            if (r.FpsPerSecond.Count > 1)
                fps.Add(new Line(names[i], ColorOf(i),
                    r.FpsPerSecond.Select((v, k) => ((double)k, (double)v)).ToList()));
            if (r.FrameAvgMs.Count > 1)
                frame.Add(new Line(names[i], ColorOf(i),
                    r.FrameAvgMs.Select((v, k) => (k * r.SeriesStep, (double)v)).ToList()));
        }
        var charts = new List<(string Title, string Sub, string Unit, List<Line> Lines)>();
        if (fps.Count > 0)
            charts.Add(("FPS", "média de cada segundo · quanto mais alto, melhor", "FPS", fps));
        if (frame.Count > 0)
            charts.Add(("Tempo de cada quadro (frametime)", "quanto mais baixo e mais plano, melhor", "ms", frame));
        if (charts.Count == 0) return;
        const int gap = 28;
        // Available height is split between the charts: two charts get (834 − 28) / 2 = 403 px
        // each.
        int h = (834 - gap * (charts.Count - 1)) / charts.Count;
        for (int i = 0; i < charts.Count; i++)
        {
            int top = ContentTop + i * (h + gap);
            DrawLineChart(g, new Rectangle(M, top, CW, h), charts[i].Title, charts[i].Sub, charts[i].Unit, charts[i].Lines);
        }
    }

    /// <summary>
    /// Rounds the top of the axis up so that each of the four ticks is 1, 2, 2.5 or 5 times a power
    /// of ten. Example: 151.2 gives a raw tick of 37.8, scaled 3.78 into the "5" bucket, so 50 × 4
    /// = 200. A value ≤ 0 gives 4.
    /// </summary>
    private static double NiceMax(double v)
    {
        if (v <= 0) return 4;
        double raw = v / 4, mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double nice = raw / mag <= 1 ? 1 : raw / mag <= 2 ? 2 : raw / mag <= 2.5 ? 2.5 : raw / mag <= 5 ? 5 : 10;
        return nice * mag * 4;
    }

    /// <summary>Gráfico de linhas: grade de 5 referências, um traço por sessão.</summary>
    private static void DrawLineChart(Graphics g, Rectangle r, string title, string sub, string unit, List<Line> lines)
    {
        // Callers pass at least one line, each with two or more points, so the Max calls below
        // always have data.
        FillCard(g, r);
        using var t1 = F(28, FontStyle.Bold);
        using var t2 = F(20);
        using var axis = F(19);
        using var key = F(lines.Count > 6 ? 20 : 24, FontStyle.Bold);
        T(g, title, t1, Theme.Text, new Rectangle(r.X + 28, r.Y + 16, 760, 36));
        T(g, sub, t2, Theme.TextMuted, new Rectangle(r.X + 28, r.Y + 52, 760, 28));
        // A legenda quebra em linhas: todas as sessões têm que caber, nenhuma pode ficar de fora.
        int n = lines.Count;
        // Up to six series share one legend row. Past that the rows are capped at four and the
        // per-row count grows instead. Example n = 10: two rows of 5. Example n = 30: min(4, 5) =
        // 4 rows, so 8 per row and 4 rows.
        int perRow = n <= 6 ? Math.Max(1, n) : (int)Math.Ceiling(n / (double)Math.Min(4, (int)Math.Ceiling(n / 6d)));
        int rows = (int)Math.Ceiling(n / (double)perRow);
        int kx = r.X + 100, kw = (r.Width - 100 - 36) / perRow;
        for (int i = 0; i < n; i++)
        {
            int cx = kx + i % perRow * kw, cy = r.Y + 84 + i / perRow * 32;
            using (var f = new SolidBrush(lines[i].Color)) g.FillEllipse(f, cx, cy + 6, 16, 16);
            T(g, lines[i].Name, key, lines[i].Color, new Rectangle(cx + 26, cy, kw - 44, 30));
        }
        // The plot starts below however many legend rows were needed, so a larger legend shrinks
        // the plot instead of overlapping it.
        int legend = 84 + rows * 32 + 18;
        var plot = new Rectangle(r.X + 100, r.Y + legend, r.Width - 100 - 36, r.Height - legend - 52);
        double xMax = lines.Max(s => s.Points.Max(p => p.X));
        // Adds 5% headroom above the highest point before rounding, so the top value is not drawn
        // on the frame.
        double yMax = NiceMax(lines.Max(s => s.Points.Max(p => p.Y)) * 1.05);
        // A zero X range is forced to 1 so the coordinate division below stays finite.
        if (xMax <= 0) xMax = 1;
        using var grid = new Pen(Color.FromArgb(34, 255, 255, 255), 1);
        for (int i = 0; i <= 4; i++)
        {
            // Five horizontal grid lines at 0, ¼, ½, ¾ and the full scale; the same loop places
            // the matching X-axis labels in seconds.
            int y = plot.Bottom - (int)(plot.Height * i / 4.0);
            g.DrawLine(grid, plot.Left, y, plot.Right, y);
            double v = yMax * i / 4.0;
            // Values of 100 and up use thousands grouping and no decimals; smaller values keep one
            // optional decimal.
            T(g, v.ToString(v >= 100 ? "N0" : "0.#", Br), axis, Theme.TextMuted, new Rectangle(r.X + 8, y - 13, 84, 26), StringAlignment.Far);
            int x = plot.Left + (int)(plot.Width * i / 4.0);
            T(g, (xMax * i / 4.0).ToString("0", Br) + " s", axis, Theme.TextMuted, new Rectangle(x - 50, plot.Bottom + 10, 100, 26), StringAlignment.Center);
        }
        T(g, unit, axis, Theme.TextMuted, new Rectangle(r.X + 8, r.Y + 88, 84, 24), StringAlignment.Far);
        // Clipping to the plot keeps the 3.2 px strokes from spilling onto the axis labels; it is
        // reset once all series are drawn.
        g.SetClip(plot);
        foreach (var s in lines)
        {
            // Points map linearly into the plot, with Y flipped because screen Y grows downward.
            var path = s.Points.Select(p => new PointF(plot.Left + (float)(p.X / xMax * plot.Width), plot.Bottom - (float)(p.Y / yMax * plot.Height))).ToArray();
            if (path.Length < 2) continue;
            using var pen = new Pen(s.Color, 3.2f) { LineJoin = LineJoin.Round };
            g.DrawLines(pen, path);
        }
        g.ResetClip();
    }

    /// <summary>
    /// Drawing-side view of one metric, holding arrays indexed by session. Sensor averages built in
    /// HardwareRows do not exist as table rows, so they use this type too.
    /// </summary>
    private sealed class PRow
    {
        public int Decimals;
        public bool Neutral;
        public string Label = "";
        public string Hint = "";
        public string Unit = "";
        public double?[] Values = [];
        public double[] Percents = [];
        public BenchVerdict[] Verdicts = [];
        /// <summary>
        /// -1 means no session is highlighted as best.
        /// </summary>
        public int Best = -1;
    }

    /// <summary>
    /// Copies fields from a table row and derives the subtitle from whether the row is neutral or
    /// which direction counts as better.
    /// </summary>
    private static PRow FromRow(SessionRow r) => new()
    {
        Label = r.Label, Unit = r.Unit, Decimals = r.Decimals, Values = r.Values, Percents = r.Percents,
        Verdicts = r.Verdicts, Neutral = r.Neutral, Best = r.BestIndex,
        Hint = r.Neutral ? "só informativo" : r.LowerIsBetter ? "menos é melhor" : "mais é melhor"
    };

    /// <summary>
    /// Stability takes the non-sensor rows left over after the FPS hero, all latency rows and the
    /// responsiveness rows are removed, keeping the first eight in table order.
    /// </summary>
    private static List<PRow> StabilityRows(GameSessionTable t) => t.Rows
        .Where(r => !r.IsSensor && !HeroLabels.Contains(r.Label) && !IsLatency(r) && !ResponsivenessLabels.Contains(r.Label))
        .Select(FromRow).Take(8).ToList();

    /// <summary>Limita a 8 a cena de hardware (uma linha por métrica). Médias de sensores que menos de
    /// duas sessões têm, ou que faltam na referência, ficam de fora.</summary>
    private static List<PRow> HardwareRows(GameSessionTable t)
    {
        // Sensor rows from the table come first; the local helper then appends averaged sensor
        // series, and only the first eight entries of the combined list are kept.
        var list = t.Rows.Where(r => r.IsSensor).Select(FromRow).ToList();
        void Rows(string label, string unit, int dec, Func<SensorSample, double?> pick, double scale = 1)
        {
            var vals = t.Sessions.Select(s =>
            {
                // A session's average uses only samples where the picker returns a value; a
                // session with no such samples is null.
                double[] v = s.Fps.Samples.Select(pick).Where(x => x is not null).Select(x => x!.Value).ToArray();
                return v.Length == 0 ? null : (double?)(v.Average() * scale);
            }).ToArray();
            // A series is dropped when fewer than two sessions have it or when the reference lacks
            // it.
            if (vals.Count(v => v is not null) < 2 || vals[t.ReferenceIndex] is null) return;
            double rv = vals[t.ReferenceIndex]!.Value;
            // Percent change is measured against the reference and is left at 0 when the reference
            // is 0. Example: reference 4000 MHz, other 4200 gives +5%.
            double[] pct = vals.Select((v, i) => i == t.ReferenceIndex || v is null || rv == 0 ? 0d : (v.Value - rv) / Math.Abs(rv) * 100d).ToArray();
            // These rows are neutral, so their default verdicts are never coloured or worded by
            // the painters.
            list.Add(new PRow { Label = label, Unit = unit, Decimals = dec, Values = vals, Percents = pct, Verdicts = new BenchVerdict[vals.Length], Neutral = true, Hint = "só informativo" });
        }
        Rows("Clock médio da CPU", "MHz", 0, s => s.CpuClock);
        Rows("Clock médio da GPU", "MHz", 0, s => s.GpuClock);
        // Zero RAM usage counts as missing; megabytes are scaled by 1/1024 to show gigabytes with
        // one decimal.
        Rows("Memória em uso (média)", "GB", 1, s => s.RamUsedMb > 0 ? s.RamUsedMb : null, 1d / 1024);
        Rows("Memória de vídeo em uso (média)", "GB", 1, s => s.VramUsedMb, 1d / 1024);
        return list.Take(8).ToList();
    }

    /// <summary>Linhas métrica × sessão: com mais de quatro sessões vira matriz, senão barras com legenda.</summary>
    private static void DrawRows(Graphics g, List<PRow> rows, string[] names, Rectangle area, int refIdx)
    {
        // More than four sessions use the matrix with each metric as a column; otherwise a legend
        // and one bar card per metric.
        if (names.Length > 4) { DrawMatrix(g, rows.Select(r => new MCol(r.Label, r)).ToList(), names, area, refIdx, false); return; }
        DrawLegend(g, names);
        DrawBarRows(g, rows, names, area, refIdx);
    }

    /// <summary>Rótulo curto do delta da célula da matriz.</summary>
    private static string CellDelta(PRow r, int i)
    {
        // Neutral rows count anything below 0.05% as equal, because they have no verdict; other
        // rows trust the Same verdict. Moves keep the unsigned size with an arrow, e.g. −5.06
        // becomes "▼ 5,1%".
        double pct = r.Percents[i];
        if (r.Neutral)
            return Math.Abs(pct) < 0.05 ? "≈ igual" : Delta(pct);
        return r.Verdicts[i] == BenchVerdict.Same ? "≈ igual"
            : (pct > 0 ? "▲ " : "▼ ") + Delta(pct).TrimStart('+', '-');
    }

    /// <summary>
    /// One matrix column: a heading plus the metric row that supplies its values.
    /// </summary>
    private sealed record MCol(string Title, PRow Row);

    /// <summary>
    /// Sessions are rows and metrics are columns. Each column gets one number font sized to its
    /// longest value, and the row height decides between a tall layout, with the delta under the
    /// value, and a flat one, with the delta beside it.
    /// </summary>
    private static void DrawMatrix(Graphics g, List<MCol> cols, string[] names, Rectangle area, int refIdx, bool big)
    {
        if (cols.Count == 0) return;
        int n = names.Length;
        int shown = Math.Min(n, MatrixMaxRows);
        const int head = 112;
        int labelW = big ? 420 : 360;
        // Row height is the space under the 112 px header split across the shown sessions, capped
        // at 104 px (big) or 84 px. Example: 784 px with 6 sessions gives 112, so 104; with 30
        // sessions it gives 22, which is below the 60 px tall threshold.
        int rowH = Math.Min(big ? 104 : 84, (area.Height - head) / shown);
        int colW = (area.Width - labelW) / cols.Count;
        bool tall = rowH >= 60;

        using var bold = F(cols.Count <= 4 ? 26 : 21, FontStyle.Bold);
        using var small = F(18);
        // When sessions were cut off, the caption turns to the warning colour and says that only
        // the first ones are shown.
        T(g, n + " sessões" + (n > shown ? " · as " + shown + " primeiras" : ""), small, n > shown ? Warn : Theme.TextMuted,
            new Rectangle(area.X + 24, area.Y + head - 36, labelW - 30, 28));

        for (int i = 0; i < cols.Count; i++)
        {
            int x = area.X + labelW + i * colW;
            var row = cols[i].Row;
            T(g, cols[i].Title, bold, Theme.Text, new Rectangle(x + 6, area.Y, colW - 12, 80), StringAlignment.Center, wrap: true, middle: false);
            T(g, row.Hint + (row.Unit.Length > 0 ? "  ·  " + row.Unit : ""), small, Theme.TextMuted, new Rectangle(x + 6, area.Y + 82, colW - 12, 26), StringAlignment.Center);
        }

        // The starting number size is 46% (tall) or 52% (flat) of the row height, clamped between
        // 13 px and 54 or 30 px, before Fit shrinks it per column.
        float numPx = Math.Max(13, Math.Min(big ? 54 : 30, rowH * (tall ? 0.46f : 0.52f)));
        using var nameFont = F(Math.Max(14, Math.Min(28, rowH * 0.42f)), FontStyle.Bold);
        using var metaFont = F(18);
        var numFonts = new Font[cols.Count];
        var deltaFonts = new Font[cols.Count];
        // Fonts from Fit are collected in arrays and disposed in the finally block, so an
        // exception partway through still releases those already created; the null-conditional
        // skips entries not yet filled.
        try
        {
            int numW = tall ? colW - 20 : (int)((colW - 16) * 0.52);
            for (int i = 0; i < cols.Count; i++)
            {
                var r = cols[i].Row;
                string longest = "–";
                // Only the shown rows are measured, so a long value in a cut-off session does not
                // shrink the whole column.
                for (int j = 0; j < shown; j++)
                    if (r.Values[j] is { } v) { string s = Num(v, r.Decimals); if (s.Length > longest.Length) longest = s; }
                numFonts[i] = Fit(g, longest, numPx, 12, numW);
                deltaFonts[i] = F(Math.Max(12, numFonts[i].Size * (tall ? 0.5f : 0.62f)), FontStyle.Bold);
            }

            for (int r = 0; r < shown; r++)
            {
                var band = new Rectangle(area.X, area.Y + head + r * rowH, area.Width, rowH - 6);
                // The reference row's band gets a border tinted with its session colour; other
                // rows use the theme border.
                FillCard(g, band, Math.Max(6, Math.Min(16, band.Height / 3)), r == refIdx ? Color.FromArgb(130, ColorOf(r)) : null);
                int dot = Math.Max(10, Math.Min(18, band.Height / 3));
                using (var b = new SolidBrush(ColorOf(r)))
                    g.FillEllipse(b, band.X + 22, band.Y + (band.Height - dot) / 2, dot, dot);
                // Tall rows give the reference a "referência" line under its name, while flat rows
                // use a star after the name.
                bool stacked = tall && r == refIdx;
                int nameX = band.X + 22 + dot + 12, nameW = labelW - 50 - dot;
                T(g, names[r] + (r == refIdx && !tall ? "  ★" : ""), nameFont, ColorOf(r), new Rectangle(nameX, band.Y + (stacked ? 4 : 0), nameW, stacked ? band.Height - 28 : band.Height));
                if (stacked) T(g, "referência", metaFont, Theme.TextMuted, new Rectangle(nameX, band.Bottom - 30, nameW, 24));

                for (int i = 0; i < cols.Count; i++)
                {
                    var row = cols[i].Row;
                    var cell = new Rectangle(area.X + labelW + i * colW, band.Y, colW, band.Height);
                    double? v = row.Values[r];
                    if (r == row.Best && v is not null)
                        using (var soft = UiDrawing.RoundedPath(new Rectangle(cell.X + 4, cell.Y + 4, cell.Width - 8, cell.Height - 8), Math.Max(6, Math.Min(14, cell.Height / 4))))
                        using (var f = new SolidBrush(Color.FromArgb(26, Good))) g.FillPath(f, soft);

                    if (v is null)
                    {
                        T(g, "–", numFonts[i], Theme.TextMuted, cell, StringAlignment.Center);
                        continue;
                    }
                    bool isRef = r == refIdx;
                    var c = isRef ? Theme.Text : VerdictColor(row.Verdicts[r], row.Neutral);
                    // Muted verdicts would fade the number itself, so the value is drawn in normal
                    // text while only the delta stays muted.
                    var content = c == Theme.TextMuted ? Theme.Text : c;
                    string value = Num(v.Value, row.Decimals);
                    if (tall)
                    {
                        // Tall layout: the value takes the top 60% of the band and the delta the
                        // next 36%; the reference has no delta, so its value is centred over the
                        // full band.
                        int vh = isRef ? band.Height : (int)(band.Height * 0.6);
                        T(g, value, numFonts[i], content, new Rectangle(cell.X + 6, band.Y + 2, colW - 12, vh), StringAlignment.Center);
                        if (isRef) continue;
                        T(g, CellDelta(row, r), deltaFonts[i], c, new Rectangle(cell.X + 6, band.Y + vh, colW - 12, (int)(band.Height * 0.36)), StringAlignment.Center, wrap: false, middle: false);
                    }
                    else
                    {
                        // Flat layout: the value is right-aligned in the left 52% of the cell and
                        // the delta is left-aligned after a 14 px gap, so the columns line up on
                        // the boundary between value and delta.
                        int numSlot = (int)((colW - 16) * 0.52);
                        T(g, value, numFonts[i], content, new Rectangle(cell.X + 8, band.Y, numSlot, band.Height), StringAlignment.Far);
                        if (isRef) continue;
                        T(g, CellDelta(row, r), deltaFonts[i], c, new Rectangle(cell.X + 8 + numSlot + 14, band.Y, colW - 16 - numSlot - 14, band.Height), StringAlignment.Near);
                    }
                }
            }
        }
        finally
        {
            foreach (var f in numFonts) f?.Dispose();
            foreach (var f in deltaFonts) f?.Dispose();
        }
    }

    private static void DrawBarRows(Graphics g, List<PRow> rows, string[] names, Rectangle area, int refIdx)
    {
        if (rows.Count == 0) return;
        int n = names.Length;
        // Each metric card is at most 116 px tall; 8 rows in 788 px give 98 px.
        int rowH = Math.Min(116, area.Height / rows.Count);
        const int labelW = 520, verdictW = 270;
        int barX = area.X + labelW + 24;
        // Bars take the width left after the label column, the verdict column and 300 px for the
        // value text: 1792 − 1114 = 678 px.
        int barW = area.Width - labelW - verdictW - 24 - 300;

        using var label = F(28, FontStyle.Bold);
        using var meta = F(20);
        for (int k = 0; k < rows.Count; k++)
        {
            var r = rows[k];
            var card = new Rectangle(area.X, area.Y + k * rowH, area.Width, rowH - 12);
            FillCard(g, card, 20);
            T(g, r.Label, label, Theme.Text, new Rectangle(card.X + 28, card.Y + (card.Height >= 84 ? 12 : 4), labelW - 20, 38));
            // The hint line appears only when the card is at least 84 px tall; smaller cards move
            // the label up instead.
            if (card.Height >= 84) T(g, r.Hint, meta, Theme.TextMuted, new Rectangle(card.X + 28, card.Y + 52, labelW - 20, 28));

            // Bars scale to the largest value in the row; a row whose maximum is zero or less uses
            // 1 to avoid dividing by zero.
            double max = r.Values.Where(v => v is not null).Select(v => v!.Value).DefaultIfEmpty(0).Max();
            if (max <= 0) max = 1;
            // The card is split into one bar lane per session, at least 14 px each: an 86 px card
            // with two sessions gives 33 px lanes.
            int pad = 10, barH = Math.Max(14, (card.Height - 2 * pad) / n);
            int barPx = Math.Max(15, Math.Min(26, barH - 2));
            using var num = F(barPx, FontStyle.Bold);
            using var small = F(Math.Max(14, Math.Min(22, barH - 4)), FontStyle.Bold);
            for (int s = 0; s < n; s++)
            {
                int y = card.Y + pad + s * barH;
                int hBar = Math.Max(8, barH - 4);
                if (r.Values[s] is { } v)
                {
                    // Bar length is proportional to the maximum, with at least 6 px so tiny values
                    // stay visible.
                    int len = Math.Max(6, (int)(v / max * barW));
                    using (var path = UiDrawing.RoundedPath(new Rectangle(barX, y, len, hBar), Math.Min(8, hBar / 2)))
                    using (var f = new SolidBrush(ColorOf(s))) g.FillPath(f, path);
                    T(g, Num(v, r.Decimals) + (r.Unit.Length > 0 ? " " + r.Unit : ""), num, Theme.Text,
                        new Rectangle(barX + len + 12, y - 2, 220, hBar + 4));
                }
                else T(g, "–", num, Theme.TextMuted, new Rectangle(barX, y - 2, 100, hBar + 4));
                var vrect = new Rectangle(card.Right - verdictW - 16, y, verdictW, hBar);
                // Non-reference sessions with a value get a verdict pill; the reference shows a
                // label, and a missing value leaves the column empty.
                if (s != refIdx && r.Values[s] is not null)
                {
                    // Equal when a non-neutral row is Same, or when a neutral row moved less than
                    // 0.05%; otherwise the signed delta, followed by the verdict word when there
                    // is one.
                    Pill(g, vrect, r.Verdicts[s] == BenchVerdict.Same && !r.Neutral ? "≈ igual" :
                        r.Neutral && Math.Abs(r.Percents[s]) < 0.05 ? "≈ igual" :
                        Delta(r.Percents[s]) + (VerdictWord(r.Verdicts[s], r.Neutral).Length > 0 ? " " + VerdictWord(r.Verdicts[s], r.Neutral) : ""),
                        VerdictColor(r.Verdicts[s], r.Neutral), small);
                }
                else if (s == refIdx) T(g, "referência", small, Theme.TextMuted, vrect, StringAlignment.Center);
            }
        }
    }

    private static void DrawHardwareNote(Graphics g)
    {
        using var f = F(20);
        // Fixed caption at y 978, below the 788 px content area used by the hardware scene.
        T(g, "Uso, clock e memória são só informativos (mais ou menos uso não é melhor nem pior). A temperatura sim: menos é melhor.",
            f, Theme.TextMuted, new Rectangle(M, 978, CW, 30));
    }

    private static void DrawVerdict(Graphics g, GameSessionTable t, string[] names)
    {
        // Sorts every non-neutral row into improved, worsened or unchanged, looking at each
        // non-reference session that has a value. Same verdicts are skipped, Better goes to the
        // improved list, and any other verdict goes to the worsened list.
        int n = t.Sessions.Count;
        var better = new List<string>(); var worse = new List<string>(); var same = new List<string>();
        foreach (var r in t.Rows)
        {
            if (r.Neutral) continue;
            bool hasB = false, hasW = false;
            for (int c = 0; c < n; c++)
            {
                if (c == t.ReferenceIndex || r.Values[c] is null) continue;
                var v = r.Verdicts[c];
                if (v == BenchVerdict.Same) continue;
                // With two sessions a line shows reference → other values with the unit and delta;
                // with more, it names the session instead.
                string line = n == 2
                    ? $"{r.Label}:  {Num(r.Values[t.ReferenceIndex]!.Value, r.Decimals)} → {Num(r.Values[c]!.Value, r.Decimals)}" +
                      (r.Unit.Length > 0 ? " " + r.Unit : "") + $"  ({Delta(r.Percents[c])})"
                    : $"{names[c]}:  {r.Label} {Delta(r.Percents[c])}";
                if (v == BenchVerdict.Better) { better.Add(line); hasB = true; }
                else { worse.Add(line); hasW = true; }
            }
            // A row counts as unchanged only when no session moved it in either direction.
            if (!hasB && !hasW) same.Add(r.Label);
        }

        // Com mais de quatro sessões, as colunas "Melhorou" e "Piorou" resumem por sessão.
        List<string>? famBetter = null, famWorse = null;
        // With many sessions, the per-change lines are replaced by one line per session with its
        // count and the metric labels, while the column titles still count individual changes.
        if (n > 4)
        {
            famBetter = new List<string>(); famWorse = new List<string>();
            for (int i = 0; i < n; i++)
            {
                if (i == t.ReferenceIndex) continue;
                var b = new List<string>(); var w = new List<string>();
                foreach (var r in t.Rows)
                    if (!r.Neutral && r.Values[i] is not null)
                    {
                        if (r.Verdicts[i] == BenchVerdict.Better) b.Add(r.Label);
                        else if (r.Verdicts[i] == BenchVerdict.Worse) w.Add(r.Label);
                    }
                if (b.Count > 0) famBetter.Add($"{names[i]}:  {b.Count}{(b.Count == 1 ? " medida  ·  " : " medidas  ·  ")}{string.Join(", ", b)}");
                if (w.Count > 0) famWorse.Add($"{names[i]}:  {w.Count}{(w.Count == 1 ? " medida  ·  " : " medidas  ·  ")}{string.Join(", ", w)}");
            }
        }

        string refName = names[t.ReferenceIndex];
        using var head = F(36, FontStyle.Bold);
        using var colTitle = F(30, FontStyle.Bold);
        using var line2 = F(25);
        using var small = F(22);
        // Two sessions name the non-reference one, which is index 1 − ReferenceIndex, and give all
        // three counts; more sessions give only the improve and worsen counts.
        string summary = n == 2
            ? $"\"{names[1 - t.ReferenceIndex]}\" contra \"{refName}\": " + Plural(better.Count, "medida melhorou", "medidas melhoraram")
              + ", " + Plural(worse.Count, "piorou", "pioraram") + " e " + Plural(same.Count, "ficou igual", "ficaram iguais") + "."
            : $"Contra a referência \"{refName}\": " + Plural(better.Count, "melhora", "melhoras") + " e " + Plural(worse.Count, "piora", "pioras") + ".";
        // Green only when something improved and nothing got worse, red for the reverse, neutral
        // text otherwise; the card border follows that colour.
        var summaryColor = worse.Count == 0 && better.Count > 0 ? Good : better.Count == 0 && worse.Count > 0 ? Bad : Theme.Text;
        var hero = new Rectangle(M, ContentTop, CW, 96);
        FillCard(g, hero, 24, Color.FromArgb(120, summaryColor == Theme.Text ? Theme.Border : summaryColor));
        T(g, summary, head, summaryColor, new Rectangle(hero.X + 32, hero.Y, hero.Width - M, hero.Height));

        // Três colunas: melhorou à esquerda, piorou e igual empilhadas à direita.
        int gap = 28, top = hero.Bottom + 28, colH = 560, leftW = 1000;
        // Left column is 1000 px wide; the right column takes the rest, 1792 − 1000 − 28 = 764 px.
        int sideW = CW - leftW - gap;
        void Column(Rectangle card, string title, Color c, List<string> items, string empty, int count)
        {
            FillCard(g, card, border: Color.FromArgb(110, c));
            T(g, $"{title}  ({count})", colTitle, c, new Rectangle(card.X + 28, card.Y + 20, card.Width - 56, 44));
            // Lines are 52 px apart after a 78 px heading. Example: a 560 px column fits (560 −
            // 90) / 52 = 9 lines. With overflow it drops to (560 − 130) / 52 = 8, so the "+ N
            // outras" line still fits.
            int y = card.Y + 78, room = (card.Height - 90) / 52;
            // "outras" mora no rodapé da coluna, uma linha abaixo da última que cabe.
            if (items.Count > room) room = (card.Height - 130) / 52;
            if (items.Count == 0) T(g, empty, line2, Theme.TextMuted, new Rectangle(card.X + 28, y, card.Width - 56, 44));
            foreach (string text in items.Take(room))
            {
                T(g, text, line2, Theme.Text, new Rectangle(card.X + 28, y, card.Width - 56, 44));
                y += 52;
            }
            if (items.Count > room)
                T(g, $"+ {items.Count - room} outras", small, Theme.TextMuted, new Rectangle(card.X + 28, y, card.Width - 56, 36));
        }
        // The improved column is full height; worsened takes the top 300 px on the right, and the
        // equal card fills the remaining 232 px below it.
        Column(new Rectangle(M, top, leftW, colH), "Melhorou", Good, famBetter ?? better, "Nada melhorou além do ruído da medição.", better.Count);
        Column(new Rectangle(M + leftW + gap, top, sideW, 300), "Piorou", Bad, famWorse ?? worse, "Nada piorou.", worse.Count);
        var equalCard = new Rectangle(M + leftW + gap, top + 300 + gap, sideW, colH - 300 - gap);
        FillCard(g, equalCard);
        T(g, $"Igual  ({same.Count})", colTitle, Theme.TextMuted, new Rectangle(equalCard.X + 28, equalCard.Y + 20, equalCard.Width - 56, 44));
        T(g, same.Count == 0 ? "Nenhuma medida ficou dentro do ruído." : string.Join("  ·  ", same) + ".", small, Theme.TextMuted,
            new Rectangle(equalCard.X + 28, equalCard.Y + 72, equalCard.Width - 56, equalCard.Height - 90), StringAlignment.Near, wrap: true);
        // Up to two table warnings replace the default noise note and are drawn in the warning
        // colour.
        string note = t.Warnings.Count > 0
            ? string.Join("  ", t.Warnings.Take(2))
            : "Diferenças pequenas ficam como \"igual\": elas cabem no ruído normal de uma medição de jogo.";
        T(g, note, small, t.Warnings.Count > 0 ? Warn : Theme.TextMuted,
            new Rectangle(M, top + colH + 14, CW, 56), StringAlignment.Near, wrap: true);
    }

    /// <summary>
    /// Prepends the count and picks the singular form only for exactly one, e.g. "3 pioras".
    /// </summary>
    private static string Plural(int count, string one, string many) => count + " " + (count == 1 ? one : many);

    /// <summary>Cena "Latência ao longo da partida": uma linha por sessão com a latência de exibição
    /// por segundo (Latency.DisplaySeries). Sessões sem a série ficam de fora.</summary>
    private static void DrawLatencyGraph(Graphics g, GameSessionTable t, string[] names)
    {
        // Each session with two or more latency samples becomes one line, with X equal to the
        // sample index times that session's step in seconds.
        var lines = new List<Line>();
        for (int i = 0; i < t.Sessions.Count; i++)
        {
            var lat = t.Sessions[i].Fps.Latency;
            if (lat is { DisplaySeries.Count: > 1 })
                lines.Add(new Line(names[i], ColorOf(i),
                    lat.DisplaySeries.Select((v, k) => (k * lat.SeriesStepSeconds, (double)v)).ToList()));
        }
        // No qualifying session leaves the scene empty below the header, matching the Scenes check
        // that lists this scene.
        if (lines.Count == 0) return;
        string sub = "quanto mais baixo e mais plano, melhor · estimada pelo Windows";
        // A single chart fills 814 px of the content band under the header.
        DrawLineChart(g, new Rectangle(M, ContentTop, CW, 814), "Latência de exibição (média de cada segundo)", sub, "ms", lines);
    }

    /// <summary>Cena "Latência e responsividade": barras das métricas de latência e do tempo de CPU e
    /// GPU por quadro.</summary>
    private static void DrawResponsiveness(Graphics g, GameSessionTable t, string[] names)
    {
        // Com mais de quatro sessões cartões lado a lado não cabem: a responsividade vira matriz
        // métrica × sessão, a mesma de estabilidade e hardware.
        if (names.Length > 4) { DrawMatrix(g, ResponsivenessRows(t).Select(r => new MCol(r.Label, r)).ToList(), names, new Rectangle(M, ContentTop, CW, 788), t.ReferenceIndex, false); DrawResponsivenessNote(g); return; }
        // Three layouts: a matrix above four sessions; exactly two sessions get the FPS/GPU strip
        // on top and a variation footer; three or four sessions get bars only.
        bool strip = t.Sessions.Count == 2;
        DrawLegend(g, names);
        int top = ContentTop, bottom = 964;
        // Duas sessões ganham uma faixa com FPS e uso da GPU e a variação no rodapé.
        if (strip)
        {
            DrawFpsGpuStrip(g, t, names, ContentTop);
            // With the strip, bars use y 352–886; the footer then sits at 894 and the note at 978.
            top = 352;
            bottom = 886;
        }
        DrawBarRows(g, ResponsivenessRows(t), names, new Rectangle(M, top, CW, bottom - top), t.ReferenceIndex);
        if (strip) DrawVariationFooter(g, t, bottom + 8);
        DrawResponsivenessNote(g);
    }

    /// <summary>Faixa com uso da GPU em barra e FPS médio em grande, um cartão por sessão.</summary>
    private static void DrawFpsGpuStrip(Graphics g, GameSessionTable t, string[] names, int y)
    {
        // Both rows are looked up by exact label and may be missing; each half of a card is drawn
        // only when that session has the value.
        var fps = t.Rows.FirstOrDefault(r => r.Label == "FPS médio");
        var gpu = t.Rows.FirstOrDefault(r => r.Label == "Uso médio da GPU");
        // Each card is 160 px tall and splits the content width across sessions with 28 px gaps.
        int n = t.Sessions.Count, gap = 28, width = (CW - gap * (n - 1)) / n, height = 160;
        using var name = F(22, FontStyle.Bold);
        using var meta = F(20);
        using var big = F(46, FontStyle.Bold);
        using var pct = F(24, FontStyle.Bold);
        for (int i = 0; i < n; i++)
        {
            var rect = new Rectangle(M + i * (width + gap), y, width, height);
            FillCard(g, rect, 20);
            T(g, names[i].ToUpperInvariant(), name, ColorOf(i), new Rectangle(rect.X + 28, rect.Y + 12, rect.Width - 56, 30));
            int half = (rect.Width - 56) / 2;
            if (gpu?.Values[i] is { } load)
            {
                var bar = new Rectangle(rect.X + 28, rect.Y + 44, half - 20, 100);
                T(g, Num(load, 0) + "%", big, Theme.Text, new Rectangle(bar.X, bar.Y, bar.Width, 52));
                T(g, "Utilização da GPU", meta, Theme.TextMuted, new Rectangle(bar.X, bar.Y + 52, bar.Width, 26));
                var track = new Rectangle(bar.X, bar.Y + 86, bar.Width, 8);
                using (var path = UiDrawing.RoundedPath(track, 4)) using (var f = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillPath(f, path);
                // Load is clamped to 0–100 before it scales the track, and the bar is at least 6
                // px long.
                int len = Math.Max(6, (int)(track.Width * Math.Min(100, Math.Max(0, load)) / 100));
                // Load at or above 97% fills the bar red instead of the session colour; e.g. 98.4
                // shows "98%" with a red bar.
                using (var path = UiDrawing.RoundedPath(new Rectangle(track.X, track.Y, len, track.Height), 4))
                using (var f = new SolidBrush(load >= 97 ? Bad : ColorOf(i))) g.FillPath(f, path);
            }
            if (fps?.Values[i] is { } rate)
            {
                int col = rect.X + 28 + half + 20;
                T(g, Num(rate, 0), big, Theme.Text, new Rectangle(col, rect.Y + 44, half - 20, 52));
                T(g, "FPS médio", meta, Theme.TextMuted, new Rectangle(col, rect.Y + 96, half - 20, 26));
            }
        }
    }

    /// <summary>Rodapé com a variação do par: FPS e latência (PC ou exibição) contra a referência,
    /// no mesmo veredito por sentido já usado no resumo.</summary>
    private static void DrawVariationFooter(Graphics g, GameSessionTable t, int y)
    {
        // Meant for exactly two sessions: other is whichever index is not the reference.
        int other = t.ReferenceIndex == 0 ? 1 : 0;
        var fps = t.Rows.FirstOrDefault(r => r.Label == "FPS médio");
        // PC latency is preferred; display latency is used only when the PC median row is absent.
        var lat = t.Rows.FirstOrDefault(r => r.Label == "Latência do PC (mediana)") ?? t.Rows.FirstOrDefault(r => r.Label == "Latência de exibição (mediana)");
        var items = new List<(string Label, SessionRow Row)>();
        if (fps is not null) items.Add(("Variação de FPS", fps));
        if (lat is not null) items.Add((lat.Label.StartsWith("Latência do PC", StringComparison.Ordinal) ? "Variação de PC Latency" : "Variação da latência de exibição", lat));
        if (items.Count == 0) return;
        using var label = F(22);
        using var value = F(40, FontStyle.Bold);
        // The footer width is split evenly between however many items were found, one or two.
        int width = CW / items.Count;
        for (int k = 0; k < items.Count; k++)
        {
            var (caption, row) = items[k];
            // A delta is shown only when both sessions have the value; otherwise a muted dash.
            bool real = row.Values[other] is not null && row.Values[t.ReferenceIndex] is not null;
            string text = !real ? "–"
                : row.Verdicts[other] == BenchVerdict.Same ? "≈ igual"
                : Delta(row.Percents[other]);
            var rect = new Rectangle(M + k * width + 12, y, width - 24, 70);
            T(g, caption, label, Theme.TextMuted, new Rectangle(rect.X, rect.Y, rect.Width, 26));
            T(g, text, value, real ? VerdictColor(row.Verdicts[other], neutral: false) : Theme.TextMuted,
                new Rectangle(rect.X, rect.Y + 24, rect.Width, 46));
        }
    }

    /// <summary>
    /// Rows keep table order, not the order of ResponsivenessLabels, and there are at most seven
    /// because there are seven labels.
    /// </summary>
    private static List<PRow> ResponsivenessRows(GameSessionTable t) => t.Rows
        .Where(r => ResponsivenessLabels.Contains(r.Label)).Select(FromRow).Take(7).ToList();

    private static void DrawResponsivenessNote(Graphics g)
    {
        using var f = F(20);
        // Same fixed position as the hardware note, just above the footer.
        T(g, "Menos é melhor na latência. O tempo de CPU e de GPU por quadro é só informativo (mostra quem segura o jogo). Latência estimada pelo Windows.",
            f, Theme.TextMuted, new Rectangle(M, 978, CW, 30));
    }
}
