/*
 * Two custom-painted dashboard cards. ResourceChart takes three nullable percentage series through
 * SetData, keeps at most the last 120 samples of each, and repaints. Its OnPaint draws a rounded
 * gradient card, a header with a legend, and a 0–100% grid; each series then goes through Points,
 * which turns samples into plot coordinates, and DrawSeries, which draws a curve with an optional
 * gradient area. FpsTile stores the current FPS, the average and a note through SetData, then
 * paints them as a large centered number and a caption over a diagonal accent stripe. Both cards
 * take their colors, outline and icons from Theme, UiDrawing and Icons.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Tendência de carga: linhas CPU/GPU + área de RAM + grade, em Paint.</summary>
public sealed class ResourceChart : Control
{
    /// <summary>
    /// Number of samples that span the full plot width. Points spaces samples by Width/(Window-1),
    /// so a full window reaches from the left edge to the right edge.
    /// </summary>
    public const int Window = 120;
    private IReadOnlyList<double?> _cpu = Array.Empty<double?>();
    private IReadOnlyList<double?> _gpu = Array.Empty<double?>();
    private IReadOnlyList<double?> _ram = Array.Empty<double?>();

    public ResourceChart()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Height = 236;
    }

    /// <summary>Título do cartão (lado esquerdo do topo).</summary>
    public string Title { get; set; } = "Uso dos recursos";

    public int Samples => _cpu.Count;
    public double? LastCpu => _cpu.Count > 0 ? _cpu[^1] : null;
    public double? LastGpu => _gpu.Count > 0 ? _gpu[^1] : null;
    public double? LastRam => _ram.Count > 0 ? _ram[^1] : null;

    public void SetData(IReadOnlyList<double?> cpu, IReadOnlyList<double?> gpu, IReadOnlyList<double?> ram)
    {
        // Each series is trimmed on its own, so lists of different lengths stay aligned to the
        // right edge, not to each other.
        _cpu = Tail(cpu);
        _gpu = Tail(gpu);
        _ram = Tail(ram);
        Invalidate();
    }

    /// <summary>
    /// Longer lists are copied down to their last Window items. Shorter lists are kept as the same
    /// instance, not copied.
    /// </summary>
    private static IReadOnlyList<double?> Tail(IReadOnlyList<double?> l)
        => l.Count > Window ? l.Skip(l.Count - Window).ToList() : l;

    /// <summary>Pontos (x,y) de uma série percentual, distribuindo-pela-janela e alinhando-à-direita (a última amostra encosta na borda). Puro — testável.</summary>
    public static List<PointF> Points(IReadOnlyList<double?> v, RectangleF plot)
    {
        var pts = new List<PointF>();
        // With a 238-wide plot the step is 238/119 = 2, so three samples land at Right-4, Right-2
        // and Right.
        var step = plot.Width / (Window - 1);
        for (var i = 0; i < v.Count; i++)
        {
            // A null sample adds no point but still takes its slot, so the points after it keep
            // their positions and the curve bridges the gap.
            if (v[i] is not { } raw) continue;
            var x = plot.Right - (v.Count - 1 - i) * step;
            // Values are clamped to 0–100 before scaling. On a plot 100 high, a value of 75 gives
            // Bottom-75, and 130 is pinned to the top edge.
            var y = plot.Bottom - (float)(Math.Clamp(raw, 0, 100) / 100.0) * plot.Height;
            pts.Add(new PointF(x, y));
        }
        return pts;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing with the parent's color hides the corners that fall outside the rounded path.
        g.Clear(Parent?.BackColor ?? Theme.Background);
        using var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.R(10));
        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, Width, Math.Max(2, Height)), Theme.Mix(Theme.Surface, Theme.Text, 0.05f), Theme.Mix(Theme.Surface, Theme.Background, 0.35f), 90f))
            g.FillPath(bg, path);
        using (var b = new Pen(Theme.Border, 1f)) g.DrawPath(b, path);

        using var fb = new Font(Theme.Family, 12f, FontStyle.Bold);
        using var fn = new Font(Theme.Family, 9f);
        // Cabeçalho: título à esquerda, legenda à direita.
        Icons.Draw(g, "trend", new RectangleF(22, 18, 24, 24), Theme.Accent, 2f);
        TextRenderer.DrawText(g, Title, fb, new Rectangle(54, 18, Width / 2, 24), Theme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        var right = Width - 22;
        foreach (var (lab, col, thick) in new[] { ("RAM", Color.FromArgb(150, 150, 158), false), ("GPU", Color.FromArgb(236, 242, 246), false), ("CPU", Theme.Accent, true) })
        {
            var sz = TextRenderer.MeasureText(g, lab, fn, new Size(200, 20), TextFormatFlags.SingleLine);
            right -= sz.Width;
            TextRenderer.DrawText(g, lab, fn, new Rectangle(right, 21, sz.Width + 2, 18), Theme.TextMuted,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            right -= 30;
            using var sw = new Pen(col, thick ? 3f : 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(sw, right, 30, right + 22, 30);
            right -= 22;
        }

        // The left margin of 60 leaves room for the percent labels drawn at x 14–54, and the top
        // margin of 62 keeps the plot below the header.
        var plot = new RectangleF(60, 62, Width - 60 - 22, Height - 62 - 22);
        // The header is already painted at this point, so a card too small for a plot still shows
        // its title and legend.
        if (plot.Width < 40 || plot.Height < 40) return;
        using (var grid = new Pen(Color.FromArgb(40, 255, 255, 255), 1f))
            foreach (var p in new[] { 0, 25, 50, 75, 100 })
            {
                var y = plot.Bottom - p / 100f * plot.Height;
                g.DrawLine(grid, plot.Left, y, plot.Right, y);
                TextRenderer.DrawText(g, p + "%", fn, new Rectangle(14, (int)y - 9, 40, 18), Theme.TextMuted,
                    TextFormatFlags.NoPadding | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }

        // The placeholder shows only when no series has the two points a curve needs.
        if (_cpu.Count < 2 && _gpu.Count < 2 && _ram.Count < 2)
        {
            TextRenderer.DrawText(g, "Aguardando as primeiras leituras…", fn, Rectangle.Round(plot), Theme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        // The clip keeps the 0.35-tension curves, which can overshoot between points, inside the
        // plot. The draw order puts CPU on top, then GPU, then RAM.
        g.SetClip(plot);
        DrawSeries(g, Points(_ram, plot), plot, Color.FromArgb(150, 150, 158), 2f, 40);
        // An area alpha of 0 draws GPU as a line only.
        DrawSeries(g, Points(_gpu, plot), plot, Color.FromArgb(236, 242, 246), 2.5f, 0);
        DrawSeries(g, Points(_cpu, plot), plot, Theme.Accent, 3f, 150);
        g.ResetClip();
    }

    private static void DrawSeries(Graphics g, List<PointF> pts, RectangleF plot, Color color, float width, int areaAlpha)
    {
        // DrawCurve needs at least two points, so a series with one point is skipped.
        if (pts.Count < 2) return;
        var arr = pts.ToArray();
        if (areaAlpha > 0)
        {
            using var area = new GraphicsPath();
            // The area follows the same curve as the line, drops to the plot bottom at the last x,
            // runs back to the first x, and closes.
            area.AddCurve(arr, 0.35f);
            area.AddLine(arr[^1], new PointF(arr[^1].X, plot.Bottom));
            area.AddLine(new PointF(arr[^1].X, plot.Bottom), new PointF(arr[0].X, plot.Bottom));
            area.CloseFigure();
            // The vertical gradient fades from areaAlpha at the top of the plot to an alpha of 4
            // at its bottom.
            using var fill = new LinearGradientBrush(new RectangleF(plot.X, plot.Y, plot.Width, plot.Height + 1), Color.FromArgb(areaAlpha, color), Color.FromArgb(4, color), 90f);
            g.FillPath(fill, area);
        }
        using var pen = new Pen(color, width) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawCurve(pen, arr, 0.35f);
    }
}

/// <summary>Cartão de FPS estimado do jogo visível.</summary>
public sealed class FpsTile : Control
{
    /// <summary>
    /// A fixed culture keeps the number formatting the same whatever the system locale is.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private double? _fps;
    private double? _avg;
    private string _note = "";

    public FpsTile()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Height = 236;
    }

    public double? Fps => _fps;
    public double? Average => _avg;
    public string Note => _note;

    /// <summary>
    /// The value is rounded to a whole number, so 59.6 shows as "60". With no reading it shows a
    /// dash.
    /// </summary>
    public string ValueText => _fps is { } f ? Math.Round(f).ToString("0", Br) : "—";

    /// <summary>
    /// When there is no average, the caption shows the note instead.
    /// </summary>
    public string AverageText => _avg is { } a ? "Média da partida: " + Math.Round(a).ToString("0", Br) : _note;

    public void SetData(double? fps, double? average, string note)
    {
        _fps = fps;
        _avg = average;
        // A null note is stored as an empty string, so AverageText never returns null.
        _note = note ?? "";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        using var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.R(10));
        using (var bg = new LinearGradientBrush(new Rectangle(0, 0, Width, Math.Max(2, Height)), Theme.Mix(Theme.Surface, Theme.Text, 0.05f), Theme.Mix(Theme.Surface, Theme.Background, 0.35f), 90f))
            g.FillPath(bg, path);

        // Faixa diagonal de destaque no canto inferior direito.
        var st = g.Save();
        // The card state is saved before clipping to the rounded path, so the stripe stays inside
        // the corners. After the restore, the border is drawn on top of the stripe.
        g.SetClip(path);
        var w = Width;
        var h = Height;
        using var body = new GraphicsPath();
        // The solid band is 12 px wide. It runs diagonally from the right edge, 96–84 px above the
        // bottom, to the bottom edge, 96–84 px left of the right edge.
        body.AddPolygon(new PointF[] { new(w, h - 96), new(w, h - 84), new(w - 84, h), new(w - 96, h) });
        using (var glow = new SolidBrush(Color.FromArgb(40, Theme.Accent)))
        using (var nb = new SolidBrush(Theme.Accent))
        {
            // The translucent glow is a wider band, 130–60 px from the corner, painted underneath
            // the solid one.
            g.FillPolygon(glow, new PointF[] { new(w, h - 130), new(w, h - 60), new(w - 60, h), new(w - 130, h) });
            g.FillPath(nb, body);
        }
        g.Restore(st);
        using (var b = new Pen(Theme.Border, 1f)) g.DrawPath(b, path);

        using var fTitle = new Font(Theme.Family, 12f, FontStyle.Bold);
        using var fValue = new Font(Theme.Family, 58f, FontStyle.Bold);
        using var fNote = new Font(Theme.Family, 10f);
        Icons.Draw(g, "gamepad", new RectangleF(22, 18, 26, 26), Theme.Accent, 1.9f);
        TextRenderer.DrawText(g, "FPS", fTitle, new Rectangle(56, 18, 120, 26), Theme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        // With no FPS, the dash is drawn in the muted color.
        TextRenderer.DrawText(g, ValueText, fValue, new Rectangle(8, 56, Width - 16, 92), _fps is null ? Theme.TextMuted : Theme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, AverageText, fNote, new Rectangle(16, 156, Width - 32, 40), Theme.TextMuted,
            TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
    }
}
