/*
 * Shows a nullable reading in one of two layouts chosen by Tile: a compact row with caption, bar,
 * value and optional Extra line, or a tall card with icon, caption, large value, bar and Extra. A
 * null Value shows "N/D" in muted text and draws no fill. Only the Value and Extra setters call
 * Invalidate; the other properties take effect on the next repaint.
 */
namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Headline gauge: CPU / memory. Null renders an honest "N/D" — the metric
/// is never invented. <see cref="Tile"/> switches to the hero tile
/// (icon + caption + big number + gradient fill) while keeping the same
/// Value/Unit/WarnAt API the memory view binds to.
/// </summary>
public sealed class UsageBar : Control
{
    private readonly Font _label = new(Theme.Family, 9.5f, FontStyle.Bold);
    private readonly Font _small = new(Theme.Family, 8.5f);

    public string Caption { get; set; } = "";
    private string _extra = "";

    /// <summary>
    /// A short line under the gauge (hero tile). Only ever the measured
    /// pressure level or reading source — never a number nothing backs.
    /// </summary>
    public string Extra
    {
        get => _extra;
        set { _extra = value; Invalidate(); }
    }

    public string Unit { get; set; } = "%";

    /// <summary>Heroicons key for the tile icon: paged "performance",
    /// process-list "activity". Empty draws none.</summary>
    public string IconKey { get; set; } = "";

    /// <summary>
    /// Reading level (percent) at which the hero tile warns.
    /// </summary>
    public double WarnAt { get; set; } = 90;

    private double? _value;

    /// <summary>
    /// Math.Round rounds halves to even by default, so 42.5 shows as "42%" and 43.5 as "44%".
    /// </summary>
    public string ValueText => _value is { } v ? $"{Math.Round(v)}{Unit}" : "N/D";

    public bool Tile { get; set; }

    public double? Value
    {
        get => _value;
        set { _value = value; Invalidate(); }
    }

    public UsageBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Height = 46;
        BackColor = Theme.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Surface);

        if (Tile)
        {
            PaintTile(g);
            return;
        }

        // The compact layout puts the caption in the left 60px and the value in the right 70px,
        // with the track running from x=64 to 78px short of the right edge.
        TextRenderer.DrawText(g, Caption, _label, new Rectangle(0, 0, 60, 20), Theme.Text,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, ValueText, _label, new Rectangle(Width - 70, 0, 70, 20),
            _value is null ? Theme.TextMuted : Theme.Text,
            TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

        var track = new Rectangle(64, 6, Width - 64 - 78, 8);
        using (var p = UiDrawing.RoundedPath(track, 4))
        using (var brush = new SolidBrush(Theme.Track))
            g.FillPath(brush, p);
        // Readings of 0.5 or less leave the track empty. Otherwise the fill is at least 8px so its
        // rounded ends stay visible: on a 200px track, 2% gives 4px, which is raised to 8, and
        // 150% is clamped to the full 200px.
        if (_value is { } pct && pct > 0.5)
        {
            int w = Math.Max(8, (int)(track.Width * Math.Clamp(pct, 0, 100) / 100.0));
            // The compact bar uses a fixed 90 as its warning level; WarnAt is read only by the
            // tile.
            var fillColor = pct >= 90 ? Theme.StatusWarning : Theme.Accent;
            using var p = UiDrawing.RoundedPath(new Rectangle(track.X, track.Y, w, track.Height), 4);
            using var brush = new SolidBrush(fillColor);
            g.FillPath(brush, p);
        }
        if (_extra.Length > 0)
            TextRenderer.DrawText(g, _extra, _small, new Rectangle(64, 22, Width - 64, 18), Theme.TextMuted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }

    private void PaintTile(Graphics g)
    {
        // A tile smaller than 60x90 draws nothing beyond the cleared background.
        if (Width < 60 || Height < 90)
            return;
        using var bg = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.R(10));
        using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, Width, Math.Max(2, Height)),
                   Theme.Mix(Theme.Surface, Theme.Text, 0.05f), Theme.Mix(Theme.Surface, Theme.Background, 0.35f), 90f))
            g.FillPath(fill, bg);
        using (var pen = new Pen(Theme.Border, 1f))
            g.DrawPath(pen, bg);

        // Warns when the reading is at or above WarnAt; a null reading never warns.
        bool warn = _value is { } w0 && w0 >= WarnAt;
        var accent = warn ? Theme.StatusWarning : Theme.Accent;
        // These fonts are created and disposed on every tile paint, unlike the fields released in
        // Dispose.
        using var capFont = new Font(Theme.Family, 11f, FontStyle.Bold);
        using var valueFont = new Font(Theme.Family, 30f, FontStyle.Bold);

        var capSize = TextRenderer.MeasureText(g, Caption, capFont, new Size(Width, 30),
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        int iconSize = IconKey.Length > 0 ? 22 : 0;
        int gap = iconSize > 0 ? 10 : 0;
        // Centres the icon, gap and caption as one group. At Width 200 with an 80px caption, the
        // group is 112px wide, so the icon starts at x=44 and the caption at x=76. With no
        // IconKey, only the caption is centred.
        int capLeft = (Width - (iconSize + gap + capSize.Width)) / 2;
        if (iconSize > 0)
            Icons.Draw(g, IconKey, new RectangleF(capLeft, 14, iconSize, iconSize), Theme.Accent, 1.9f);
        TextRenderer.DrawText(g, Caption, capFont, new Rectangle(capLeft + iconSize + gap, 16, capSize.Width + 4, 22),
            Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        var warnTextColor = _value is null ? Theme.TextMuted : (warn ? Theme.StatusWarning : Theme.Text);
        TextRenderer.DrawText(g, ValueText, valueFont, new Rectangle(8, 38, Width - 16, 46), warnTextColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The track is inset 20px on each side and sits 42px above the bottom, leaving room for
        // the Extra line under it.
        var track = new Rectangle(20, Height - 42, Width - 40, 9);
        using (var p = UiDrawing.RoundedPath(track, 4.5f))
        using (var brush = new SolidBrush(Theme.Track))
            g.FillPath(brush, p);
        if (_value is { } pct && pct > 0.5)
        {
            // The minimum width of 9 matches the track height, so a small reading still shows a
            // full round cap.
            int w = Math.Max(9, (int)(track.Width * Math.Clamp(pct, 0, 100) / 100.0));
            var rect = new Rectangle(track.X, track.Y, w, track.Height);
            // A wider, translucent stroke (alpha 70, 5px) is drawn before the fill, so it shows
            // only as a halo around the bar.
            using (var glow = new Pen(Color.FromArgb(70, accent), 5f))
            using (var p = UiDrawing.RoundedPath(new Rectangle(rect.X, rect.Y + 1, rect.Width, rect.Height - 2), 3))
                g.DrawPath(glow, p);
            using var p2 = UiDrawing.RoundedPath(rect, 4.5f);
            // An angle of 0 makes a left-to-right gradient that reaches the full accent colour at
            // the bar's right end.
            using var g2 = new System.Drawing.Drawing2D.LinearGradientBrush(rect,
                Theme.Mix(accent, Theme.Background, 0.18f), accent, 0f);
            g.FillPath(g2, p2);
        }
        // Extra is centred along the bottom of the tile and trimmed with an ellipsis when it is
        // too long.
        if (_extra.Length > 0)
            TextRenderer.DrawText(g, _extra, _small, new Rectangle(8, Height - 26, Width - 16, 18), Theme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _label.Dispose();
            _small.Dispose();
        }
        base.Dispose(disposing);
    }
}
