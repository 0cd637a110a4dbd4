/*
 * Paints a card with a line chart of FPS samples for one or more series. The header holds a title
 * and a right-aligned legend of coloured dots, and the plot has a five-line horizontal grid with Y
 * labels and start and end labels on the X axis. SetLines replaces the series and repaints,
 * dropping any series that has no values. With no series left, a hint is drawn in place of the
 * axes.
 */
using System.Drawing.Drawing2D;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Gráfico de linhas do FPS ao longo do benchmark. Grade leve e legenda no topo.
/// </summary>
public sealed class FpsChart : DashControl
{
    public sealed class Series
    {
        public string Name { get; init; } = "";
        public Color Color { get; init; }
        public IReadOnlyList<double> Values { get; init; } = Array.Empty<double>();
    }

    public List<Series> Lines { get; } = new();

    public void SetLines(params Series[] lines)
    {
        Lines.Clear();
        // Dropping empty series here keeps the Values.Max() call in OnPaint from throwing on an
        // empty sequence.
        Lines.AddRange(lines.Where(l => l.Values.Count > 0));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        g.Clear(Parent?.BackColor ?? Theme.Background);
        using (var p = UiDrawing.RoundedPath(new RectangleF(.5f, .5f, Width - 1, Height - 1), P(16)))
        {
            using (var b = UiDrawing.CardBrush(p)) g.FillPath(b, p);
            using var pen = new Pen(Theme.Border, 1f);
            g.DrawPath(pen, p);
        }

        using var small = F(8);
        using var bold = F(9, FontStyle.Bold);

        // legenda
        float lx = Width - P(20);
        Text(g, "FPS ao longo do teste", bold, Theme.Text, new RectangleF(P(20), P(10), P(200), P(20)));
        // Legend entries are laid out from the right edge leftwards, so the series are walked in
        // reverse to read in list order from left to right. Each entry moves lx left by its text
        // width plus room for the dot, and then by another gap.
        foreach (var s in Lines.AsEnumerable().Reverse())
        {
            var sz = g.MeasureString(s.Name, bold);
            lx -= sz.Width + P(14);
            using (var b = new SolidBrush(s.Color)) g.FillEllipse(b, lx, P(15), P(9), P(9));
            Text(g, s.Name, bold, Theme.Text, new RectangleF(lx + P(14), P(10), sz.Width + P(6), P(20)));
            lx -= P(14);
        }

        var plot = new RectangleF(P(48), P(40), Width - P(48) - P(20), Height - P(40) - P(30));
        if (Lines.Count == 0)
        {
            Text(g, "Faça um teste para ver o gráfico.", small, Theme.TextMuted, plot,
                h: StringAlignment.Center, v: StringAlignment.Center);
            return;
        }

        // The Y scale tops out 15% above the highest sample, with a floor of 10. A peak of 120
        // gives 138, while a peak of 5 gives 10, so tiny values don't fill the whole plot.
        double max = Math.Max(10, Lines.Max(l => l.Values.Max()) * 1.15);

        // grade horizontal com valores do eixo Y
        using var gridPen = new Pen(Color.FromArgb(34, 255, 255, 255), 1);
        for (int i = 0; i <= 4; i++)
        {
            // For i from 0 to 4, the lines go from the bottom (0) to the top (max) in quarter
            // steps, and each one is labelled with max*i/4.
            float y = plot.Bottom - plot.Height * i / 4f;
            g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
            Text(g, (max * i / 4).ToString("0"), small, Theme.TextMuted,
                new RectangleF(0, y - P(9), P(42), P(18)), h: StringAlignment.Far);
        }
        // The X axis spans the longest series' sample count, and the end label shows that count
        // followed by " s".
        int n = Lines.Max(l => l.Values.Count);
        Text(g, "0 s", small, Theme.TextMuted, new RectangleF(plot.Left, plot.Bottom + P(4), P(60), P(16)));
        Text(g, (n) + " s", small, Theme.TextMuted, new RectangleF(plot.Right - P(60), plot.Bottom + P(4), P(60), P(16)), h: StringAlignment.Far);

        // séries
        foreach (var s in Lines)
        {
            // DrawLines needs at least two points, so a series with only one sample is not drawn.
            if (s.Values.Count < 2) continue;
            // The step comes from n, the longest series, and is shared by all series. A shorter
            // series ends partway across instead of being stretched. For example, a width of 400
            // with n = 61 gives a step of about 6.67.
            float step = plot.Width / Math.Max(1, n - 1);
            // Each value is clamped to 0..max so it stays inside the plot. Y grows downward, so
            // the scaled height is subtracted from Bottom.
            var pts = s.Values.Select((v, i) => new PointF(plot.Left + i * step,
                plot.Bottom - (float)(Math.Clamp(v, 0, max) / max * plot.Height))).ToArray();
            using var pen = new Pen(s.Color, P(2)) { LineJoin = LineJoin.Round };
            g.DrawLines(pen, pts);
        }
    }
}
