/*
 * Shows the closing verdict of the stress test: a fixed "RESULTADO" label, a wrapped headline and
 * an optional footer, with the side bar and the border tinted by the level. Set stores all three
 * values and redraws. Clear restores the starting prompt and drops the level, so everything paints
 * in muted colors. It reuses StressPartCard's LevelColor and Wrap.
 */
using System.Drawing.Drawing2D;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Vereditito em destaque que fecha o teste.</summary>
public sealed class StressVerdictCard : DashControl
{
    public string Headline { get; private set; } =
        "Aperte \"Iniciar teste\" para ver o que o seu PC aguenta.";
    public StressLevel? Level { get; private set; }
    public string Footer { get; private set; } = "";

    public StressVerdictCard()
    {
        Height = 150;
    }

    public void Set(string headline, StressLevel level, string footer)
    {
        Headline = headline;
        Level = level;
        Footer = footer;
        Invalidate();
    }

    public void Clear()
    {
        Headline = "Aperte \"Iniciar teste\" para ver o que o seu PC aguenta.";
        Footer = ""; Level = null;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        g.Clear(Parent?.BackColor ?? Theme.Background);

        // With no level, that is before a test or after Clear, the bar and the headline use muted
        // gray.
        var sev = Level.HasValue ? StressPartCard.LevelColor(Level.Value) : Theme.TextMuted;

        using (var card = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), P(16)))
        {
            using (var fill = UiDrawing.CardBrush(card)) g.FillPath(fill, card);
            // Once a level is set, the border is mixed halfway toward the severity color.
            using (var pen = new Pen(Level.HasValue ? Theme.Mix(Theme.Border, sev, 0.5f) : Theme.Border, 1f))
                g.DrawPath(pen, card);
        }

        // The vertical bar spans the card's height minus a 16-unit margin at the top and at the
        // bottom.
        using (var bar = new SolidBrush(sev))
        using (var path = UiDrawing.RoundedPath(new RectangleF(P(14), P(16), P(5), Height - P(32)), P(2.5f)))
            g.FillPath(bar, path);

        using var small = F(8.5f, FontStyle.Bold);
        using var head = F(12f, FontStyle.Bold);
        using var foot = F(8.5f);
        Text(g, "RESULTADO", small, Theme.TextMuted, new RectangleF(P(34), P(14), Width - P(60), P(16)));
        // The headline box starts 34 units down and ends 34 units above the bottom, which leaves
        // room for the footer line.
        StressPartCard.Wrap(g, Headline, head, Level.HasValue ? Theme.Text : Theme.TextMuted,
            new Rectangle((int)P(34), (int)P(34), (int)(Width - P(60)), (int)(Height - P(34) - P(34))));
        // The footer is drawn only when it is non-empty; Clear sets it back to an empty string.
        if (Footer.Length > 0)
            Text(g, Footer, foot, Theme.TextMuted, new RectangleF(P(34), Height - P(30), Width - P(60), P(18)));
    }
}
