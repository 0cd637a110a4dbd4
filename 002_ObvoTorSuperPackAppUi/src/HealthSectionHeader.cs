/*
 * Draws the header for one area, which is fixed at construction. The area name sits on the left, a
 * "X de Y pontos" text on the right in the area's tier color, and a thin progress bar runs along
 * the bottom. The header is not focusable, and its accessible name combines the name with the
 * points text. The points text is measured first so the name takes only the remaining width.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Health;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Cabeçalho de área na página Saúde do PC: nome + "pontos de X" + barra de progresso.</summary>
public sealed class HealthSectionHeader : Control
{
    private readonly Font _name = new(Theme.Family, 11f, FontStyle.Bold);
    private readonly Font _pts = new(Theme.Family, 9.5f, FontStyle.Bold);
    private readonly AreaScore _area;

    public string AreaName => _area.Name;
    /// <summary>
    /// Points are rounded separately, so 11.6 of 20 reads "12 de 20 pontos". An unavailable area
    /// reads "ainda sem dados".
    /// </summary>
    public string PointsText => _area.Available ? Math.Round(_area.Points) + " de " + Math.Round(_area.MaxPoints) + " pontos" : "ainda sem dados";

    public HealthSectionHeader(AreaScore area)
    {
        _area = area;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 40;
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        AccessibleName = _area.Name + ", " + PointsText;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);

        // Height - 6 keeps both texts above the bar. The name's width excludes the measured points
        // text plus 24 px of margins and gap.
        var ptsSize = TextRenderer.MeasureText(PointsText, _pts, new Size(300, 30), TextFormatFlags.NoPadding);
        TextRenderer.DrawText(
            g,
            _area.Name,
            _name,
            new Rectangle(4, 0, Width - ptsSize.Width - 24, Height - 6),
            Theme.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(
            g,
            PointsText,
            _pts,
            new Rectangle(Width - ptsSize.Width - 4, 0, ptsSize.Width, Height - 6),
            _area.Available ? HealthRing.ColorFor((int)Math.Round(_area.Score * 100)) : Theme.TextMuted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

        // A 4-px bar with 4-px side margins. At the default height of 40 it sits at y 32.
        Rectangle barRect = new(4, Height - 8, Width - 8, 4);
        using (GraphicsPath bg = UiDrawing.RoundedPath(barRect, 2))
        using (var fillBg = new SolidBrush(Theme.Track))
        {
            g.FillPath(fillBg, bg);
        }

        if (_area.Available && _area.Score > 0.01)
        {
            // The fill is at least 4 px so small positive scores remain visible. Scores at or
            // below 0.01 draw only the track. A 392-px bar at 0.25 fills 98 px.
            int filled = Math.Max(4, (int)(barRect.Width * _area.Score));
            using GraphicsPath fg = UiDrawing.RoundedPath(new Rectangle(barRect.X, barRect.Y, filled, barRect.Height), 2);
            using var fill = new SolidBrush(HealthRing.ColorFor((int)Math.Round(_area.Score * 100)));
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
