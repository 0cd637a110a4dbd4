/*
 * Draws one health area as a single row: the area name on the left, a rounded progress bar in the
 * middle and a "points/max" figure on the right, all read from the AreaScore held in Area.
 * Assigning Area invalidates the control, so each repaint reads the current score. Each paint
 * clears to the parent's background, draws both texts, then the grey track, then a colored fill
 * whose length and color come from the area's Score.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Health;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>"Por área": nome + barra + pontos. Sem caixa nem contorno cinza (regra: use cor, não bordas).</summary>
public sealed class HealthAreaBar : Control
{
    private readonly Font _name = new(Theme.Family, 9.2f);
    private readonly Font _pts = new(Theme.Family, 9f, FontStyle.Bold);
    private AreaScore? _area;

    public AreaScore? Area
    {
        get => _area;
        set
        {
            _area = value;
            Invalidate();
        }
    }

    public string NameText => _area?.Name ?? "";
    /// <summary>
    /// Points are rounded separately, so 11.6 of 20 shows as "12/20". A null or unavailable area
    /// shows an em dash.
    /// </summary>
    public string PointsText => _area is not null && _area.Available ? Math.Round(_area.Points) + "/" + Math.Round(_area.MaxPoints) : "—";

    public HealthAreaBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 26;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);

        // The name column is half the width minus 30, kept between 100 and 170 px. A 400-px
        // control gives 170, and a 200-px control gives 70, which is raised to 100.
        int nameW = Math.Min(170, Math.Max(100, Width / 2 - 30));
        TextRenderer.DrawText(g, NameText, _name, new Rectangle(0, 0, nameW, Height), Theme.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, PointsText, _pts, new Rectangle(Width - 56, 0, 56, Height), _area is { Available: true } ? Theme.Text : Theme.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPadding);

        // The bar starts 8 px after the name column and leaves 64 px on the right for the 56-px
        // points column plus a gap. It is never narrower than 20 px. At width 400: x = 178, width
        // = 400 - 170 - 8 - 64 = 158.
        Rectangle bar = new(nameW + 8, Height / 2 - 3, Math.Max(20, Width - nameW - 8 - 64), 6);
        using (GraphicsPath bg = UiDrawing.RoundedPath(bar, 3))
        using (var fillBg = new SolidBrush(Theme.Track))
        {
            g.FillPath(fillBg, bg);
        }

        if (_area is { Available: true } area && area.Score > 0.01)
        {
            // Score is clamped to 0..1 before scaling, and the fill is at least 6 px so a small
            // positive score stays visible. A 158-px bar at score 0.5 fills 79 px.
            int filled = Math.Max(6, (int)(bar.Width * Math.Clamp(area.Score, 0, 1)));
            using GraphicsPath fg = UiDrawing.RoundedPath(new Rectangle(bar.X, bar.Y, filled, bar.Height), 3);
            using var fill = new SolidBrush(HealthRing.ColorFor((int)Math.Round(area.Score * 100)));
            g.FillPath(fill, fg);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _name.Dispose();
            _pts.Dispose();
        }

        base.Dispose(disposing);
    }
}
