/*
 * Draws a ring gauge as 36 short radial strokes spread over 240 degrees, lighting those whose
 * position lies within Fill and writing Center and Sub text in the middle. Every property except
 * Tint repaints through Invalidate when set.
 */
namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// A 240-degree segmented ring gauge. Each segment
/// is its own line so end caps stay rounded and the fill colour rides
/// the ramp; empty segments draw the track colour.
/// <see cref="Fill"/> is clamped to 0..1.
/// </summary>
public sealed class ArcGauge : Control
{
    private readonly Font _big = new(Theme.Family, 16f, FontStyle.Bold);
    private readonly Font _small = new(Theme.Family, 8f, FontStyle.Regular);
    private string _center = "";
    private string _sub = "";

    public Color Tint { get; set; } = Theme.Accent;
    private double _fill;
    public double Fill
    {
        get => _fill;
        set { _fill = Math.Clamp(value, 0, 1); Invalidate(); }
    }
    public string Center { get => _center; set { _center = value; Invalidate(); } }
    public string Sub { get => _sub; set { _sub = value; Invalidate(); } }

    public ArcGauge()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(150, 150);
        BackColor = Theme.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Painting over the parent's background makes the area outside the ring match the
        // container; Theme.Surface is used when there is no parent.
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        float cx = Width / 2f, cy = Height / 2f;
        // The 4px inset keeps the rounded stroke caps inside the control; at the default 150x150
        // size, r is 71 and rIn is 57.
        float r = Math.Min(Width, Height) / 2f - 4f;
        const int segments = 36;
        // GDI+ angles grow clockwise because y points down, so 150 degrees is lower left and the
        // sweep passes over the top to 390 (30) degrees at lower right, leaving a 120-degree gap
        // at the bottom.
        const float span = 240f, start = 150f;
        float rIn = r - 14f;
        for (int i = 0; i < segments; i++)
        {
            // Dividing by 35 puts the first segment at 0 and the last exactly at 1.
            double frac = i / (segments - 1.0);
            double angle = (start + span * frac) * Math.PI / 180.0;
            // With Fill 0.5, segments 0 to 17 light up (17/35 ≈ 0.486) and segment 18 (≈ 0.514)
            // does not. The `_fill > 0` test keeps segment 0 dark at Fill 0, and the 0.0001 slack
            // absorbs rounding when Fill equals a segment's fraction.
            bool on = frac <= _fill + 0.0001 && _fill > 0;
            // The weight passed to Theme.Mix runs from 0.35 at the first segment to 1.0 at the
            // last.
            var color = on ? Theme.Mix(Theme.Track, Tint, 0.35f + 0.65f * (float)frac) : Theme.Track;
            using var pen = new Pen(color, 3f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            g.DrawLine(pen, cx + (float)(rIn * Math.Cos(angle)), cy + (float)(rIn * Math.Sin(angle)), cx + (float)(r * Math.Cos(angle)), cy + (float)(r * Math.Sin(angle)));
        }
        TextRenderer.DrawText(g, _center, _big, new Rectangle(0, (int)cy - 20, Width, 28), Theme.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _sub, _small, new Rectangle(0, (int)cy + 8, Width, 16), Theme.TextMuted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _big.Dispose();
            _small.Dispose();
        }
        base.Dispose(disposing);
    }
}
