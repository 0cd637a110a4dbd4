/*
 * Paints a rounded card with a small caption, a large value in a caller-chosen tone and a muted
 * sub-line. Set updates all four fields and repaints in one call.
 */
using System.Drawing.Drawing2D;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Cartão de delta (antes → depois) no hub.</summary>
public sealed class DeltaTile : DashControl
{
    public string Caption { get; set; } = "";
    public string Value { get; set; } = "";
    public string Sub { get; set; } = "";
    public Color Tone { get; set; } = Theme.Text;

    /// <summary>
    /// Setting the properties one by one does not repaint. Set assigns all four and then calls
    /// Invalidate, so the next paint shows them together.
    /// </summary>
    public void Set(string caption, string value, string sub, Color tone)
    { Caption = caption; Value = value; Sub = sub; Tone = tone; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        // Clearing to the parent's background first fills the corners outside the rounded path,
        // which the card fill never covers.
        g.Clear(Parent?.BackColor ?? Theme.Background);
        using (var p = UiDrawing.RoundedPath(new RectangleF(.5f, .5f, Width - 1, Height - 1), P(14)))
        {
            using (var b = UiDrawing.CardBrush(p)) g.FillPath(b, p);
            using var pn = new Pen(Theme.Border, 1f);
            g.DrawPath(pn, p);
        }
        using var tF = F(8, FontStyle.Bold);
        using var vF = F(20, FontStyle.Bold);
        using var sF = F(8.5f);
        // Caption and Value are placed from the top, while Sub is placed from the bottom edge
        // through Height. A taller tile therefore adds space between the value and the sub-line.
        Text(g, Caption, tF, Theme.TextMuted, new RectangleF(P(16), P(12), Width - P(32), P(16)));
        Text(g, Value, vF, Tone, new RectangleF(P(16), P(30), Width - P(32), P(36)));
        Text(g, Sub, sF, Theme.TextMuted, new RectangleF(P(16), Height - P(26), Width - P(32), P(18)));
    }
}
