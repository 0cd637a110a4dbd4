/*
 * Three standalone painted controls for showcase screens: a round power button, a grade badge and
 * a semicircular speed gauge. Each clears with its parent's background and redraws everything in
 * OnPaint from a few properties whose setters call Invalidate. SpeedGauge.NiceMax and
 * GradeBadge.ColorOf are exposed as static helpers for callers that pick a scale or a color.
 */
global using ObvoTor.SuperPack.App.Ui.Showpieces;
using System.Drawing.Drawing2D;

namespace ObvoTor.SuperPack.App.Ui.Showpieces;

/// <summary>Botão redondo de liga/desliga (o símbolo de energia), aceso no acento quando ligado.</summary>
public sealed class PowerButton : Control
{
    private bool _on, _hover;

    public PowerButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(120, 120);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Ligar";
    }

    /// <summary>
    /// Setting On only repaints; turning it on or off when clicked is left to the code that handles
    /// Click.
    /// </summary>
    public bool On { get => _on; set { _on = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        // The circle uses the shorter side minus 4 pixels and is centered, so a 120×120 control
        // draws a 116-pixel circle.
        var d = Math.Min(Width, Height) - 4f;
        var r = new RectangleF((Width - d) / 2, (Height - d) / 2, d, d);
        var tone = _on ? Theme.Accent : _hover ? Theme.Mix(Theme.TextMuted, Theme.Accent, 0.5f) : Theme.TextMuted;
        // On fills with 12% accent, hover uses the surface hover color, and off uses the badge
        // color.
        using (var fill = new SolidBrush(_on ? Theme.Mix(Theme.Surface, Theme.Accent, 0.12f) : _hover ? Theme.SurfaceHover : Theme.IconBadge))
            g.FillEllipse(fill, r);
        using (var ring = new Pen(tone, 2f)) g.DrawEllipse(ring, r);
        // The symbol's radius is 34% of the circle, about 39.4 pixels at d = 116; the pen is d/22
        // wide but at least 3 pixels.
        var s = d * 0.34f;
        var c = new PointF(Width / 2f, Height / 2f);
        using var pen = new Pen(tone, Math.Max(3f, d / 22f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Starting at -60 degrees and sweeping 300 leaves a 60-degree gap centered at the top.
        g.DrawArc(pen, c.X - s, c.Y - s, s * 2, s * 2, -60, 300);
        // The vertical stroke runs from above the arc down through that gap toward the center.
        g.DrawLine(pen, c.X, c.Y - s * 1.25f, c.X, c.Y - s * 0.2f);
    }
}

/// <summary>Selo da nota (A+ … F) com a cor da qualidade.</summary>
public sealed class GradeBadge : Control
{
    private string _grade = "—";

    public GradeBadge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(110, 110);
    }

    /// <summary>
    /// Null or empty shows the dash, which ColorOf maps to the muted color.
    /// </summary>
    public string Grade { get => _grade; set { _grade = string.IsNullOrEmpty(value) ? "—" : value; Invalidate(); } }

    /// <summary>A/A+ verde, B acento, C aviso, D/F perigo; sem nota, apagado.</summary>
    public static Color ColorOf(string grade) => grade.Length == 0 ? Theme.TextMuted : grade[0] switch
    {
        'A' => Theme.StatusOk,
        'B' => Theme.Mix(Theme.StatusOk, Theme.StatusWarning, 0.4f),
        'C' => Theme.StatusWarning,
        'D' or 'F' => Theme.StatusDanger,
        _ => Theme.TextMuted,
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        var color = ColorOf(_grade);
        var r = new RectangleF(2, 2, Width - 5, Height - 5);
        using (var path = UiDrawing.RoundedPath(r, Math.Min(Width, Height) / 4f))
        {
            using var fill = new SolidBrush(Theme.Mix(Theme.Surface, color, 0.14f));
            using var pen = new Pen(color, 2f);
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }
        // The text is 30% of the height and at least 8 points: 33 points at the default 110-pixel
        // height.
        using var font = new Font(Theme.Family, Math.Max(8f, Height * 0.3f), FontStyle.Bold);
        TextRenderer.DrawText(g, _grade, font, Rectangle.Round(r), color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// <summary>Velocímetro em arco (Mbps): escala 0..Max, ponteiro no valor.</summary>
public sealed class SpeedGauge : Control
{
    private double _value, _max = 100;

    public SpeedGauge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(300, 176);
    }

    public Color ArcColor { get; set; } = Theme.Accent;
    public double Value { get => _value; set { _value = Math.Max(0, value); Invalidate(); } }
    /// <summary>
    /// Max is at least 1, so the fraction in OnPaint never divides by zero.
    /// </summary>
    public double Max { get => _max; set { _max = Math.Max(1, value); Invalidate(); } }

    /// <summary>Fundo de escala "redondo" logo acima de <paramref name="v"/> (10, 25, 50, 100, 250, 500, 1000…).</summary>
    public static double NiceMax(double v)
    {
        // Returns the smallest 1, 2.5 or 5 times a power of ten, starting at 10, that is at least
        // 15% above v. Example: v = 90 needs 103.5; 100 falls short, so the result is 250. A v of
        // 0 gives 10.
        var step = 10.0;
        while (true)
        {
            foreach (var m in new[] { 1.0, 2.5, 5.0 })
                if (step * m >= v * 1.15) return step * m;
            step *= 10;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? BackColor);
        // The half circle needs only half its diameter in height, so d is limited by the width or
        // by twice the height: 300×176 gives min(280, 312) = 280.
        var d = Math.Min(Width - 20f, (Height - 20f) * 2f);
        if (d < 20) return;
        var r = new RectangleF((Width - d) / 2, 10, d, d);
        var thick = Math.Max(8f, d / 14f);
        var inner = RectangleF.Inflate(r, -thick / 2, -thick / 2);
        using (var track = new Pen(Theme.Track, thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(track, inner, 180, 180);
        // Values above Max pin the arc at the full half circle.
        var frac = (float)Math.Min(1, _value / _max);
        // Below 0.2% no arc is drawn, so a zero reading does not leave a dot from the round caps.
        if (frac > 0.002f)
            using (var arc = new Pen(ArcColor, thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(arc, inner, 180, 180 * frac);
        var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        using var big = new Font(Theme.Family, Math.Max(10f, d / 9f), FontStyle.Bold);
        using var small = new Font(Theme.Family, 9f);
        var cy = (int)(r.Y + d / 2);
        // From 100 up the reading drops its decimal; below 100 it shows one, with a pt-BR comma.
        TextRenderer.DrawText(g, _value.ToString(_value >= 100 ? "0" : "0.0", br), big,
            new Rectangle(0, cy - (int)(d / 5), Width, (int)(d / 6)), Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom);
        TextRenderer.DrawText(g, "Mbps", small, new Rectangle(0, cy - 2, Width, 18), Theme.TextMuted, TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(g, "0", small, new Rectangle((int)inner.X - 12, cy + 4, 30, 16), Theme.TextMuted, TextFormatFlags.HorizontalCenter);
        // The Max label sits under the right end of the arc, as the 0 label sits under the left
        // end.
        TextRenderer.DrawText(g, _max.ToString("0", br), small, new Rectangle((int)inner.Right - 24, cy + 4, 48, 16), Theme.TextMuted, TextFormatFlags.HorizontalCenter);
    }
}
