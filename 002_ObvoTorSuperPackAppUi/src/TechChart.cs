/*
 * Draws a stacked live chart of stress-test samples, one panel per measured quantity, all sharing
 * one time axis. Add appends a sample and SetAll replaces the whole list. Both, like Clear,
 * trigger a repaint. OnPaint draws a panel only for series with at least one value, showing the
 * line, the current, minimum and maximum readings, and red marks where the error count rose.
 * WantedHeight lets the host size the control to fit the visible panels.
 */
namespace ObvoTor.SuperPack.App.Ui;

using ObvoTor.SuperPack.Core.Technician;

/// <summary>Gráfico de bancada do que está acontecendo agora: temperatura, clock, potência e tensão, na mesma
/// linha de tempo, com os erros marcados.</summary>
public sealed class TechChart : DashControl
{
    private const int PanelH = 78;
    private const int HeaderH = 38;
    private static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private readonly List<TechStressSample> _pts = [];

    public List<TechChartSeries> Series { get; } = new()
    {
        new() { Name = "Temperatura da CPU", Unit = "°C", Format = "0.0", Color = System.Drawing.Color.FromArgb(255, 120, 108), Pick = s => s.Temp },
        new() { Name = "Clock médio", Unit = "MHz", Format = "0", Color = Theme.StatusRunning, Pick = s => s.Clock },
        new() { Name = "Potência da CPU", Unit = "W", Format = "0.0", Color = Theme.StatusWarning, Pick = s => s.Power },
        new() { Name = "Tensão do núcleo", Unit = "V", Format = "0.000", Color = System.Drawing.Color.FromArgb(167, 139, 250), Pick = s => s.Volt },
        new() { Name = "Velocidade do teste (CPU)", Unit = "GFLOPS", Format = "0", Color = Theme.Accent, Pick = s => s.CpuGflops },
        new() { Name = "Velocidade do teste (memória)", Unit = "GB/s", Format = "0.0", Color = System.Drawing.Color.FromArgb(45, 212, 191), Pick = s => s.MemGBs },
    };

    public string Heading { get; set; } = "Ao vivo durante o teste";

    public TechChart() => Height = 362;

    /// <summary>Esvazia o gráfico, para cada nova bateria começar do zero na mesma tela.</summary>
    public void Clear()
    {
        _pts.Clear();
        Invalidate();
    }

    public int Count => _pts.Count;

    public void Add(TechStressSample s)
    {
        _pts.Add(s);
        // Keeps at most 14400 samples by dropping the oldest, so the first sample's time, and with
        // it the left edge of the axis, moves forward once the cap is reached.
        if (_pts.Count > 14400) _pts.RemoveAt(0);
        Invalidate();
    }

    /// <summary>Troca a série toda de uma vez (abrindo uma análise passada).</summary>
    public void SetAll(IEnumerable<TechStressSample> samples)
    {
        _pts.Clear();
        _pts.AddRange(samples);
        Invalidate();
    }

    /// <summary>Só as séries que têm dado; as que não têm nenhuma medição não são mostradas.</summary>
    public List<TechChartSeries> VisibleSeries() => Series.Where(s => _pts.Any(p => s.Pick(p).HasValue)).ToList();

    /// <summary>
    /// Reserves room for at least four panels, plus header and a 12-unit margin. With two or fewer
    /// series this gives 38 + 78*4 + 12 = 362, the same as the constructor's default Height.
    /// </summary>
    public int WantedHeight => HeaderH + PanelH * Math.Max(4, VisibleSeries().Count) + 12;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        g.Clear(Parent?.BackColor ?? Theme.Background);
        using (var path = UiDrawing.RoundedPath(new RectangleF(.5f, .5f, Width - 1, Height - 1), P(14)))
        {
            using var b = UiDrawing.CardBrush(path, false);
            g.FillPath(b, path);
            using var pen = new Pen(Theme.Border);
            g.DrawPath(pen, path);
        }
        using var head = F(11, FontStyle.Bold);
        using var tiny = F(8.5f, FontStyle.Bold);
        using var sub = F(8, FontStyle.Regular);
        using var big = F(10.5f, FontStyle.Bold);
        Text(g, Heading, head, Theme.Text, new RectangleF(P(16), P(10), Width - P(32), P(22)));
        // Two samples are the minimum for a line. They also ensure any visible series has at least
        // one finite value, so Min, Max and finite[^1] below have data.
        if (_pts.Count < 2)
        {
            Text(g, "Os gráficos aparecem quando o teste começa.", sub, Theme.TextMuted,
                new RectangleF(P(16), P(HeaderH), Width - P(32), P(40)));
            return;
        }
        // The axis spans at least 5 seconds, so the x scaling never divides by zero, even if every
        // sample has the same T.
        double t0 = _pts[0].T, t1 = Math.Max(t0 + 5, _pts[^1].T);
        var series = VisibleSeries();
        float y = P(HeaderH);
        foreach (var s in series)
        {
            // The plot leaves 110 units on the right for the value labels and 20 at the top for
            // the series name.
            var area = new RectangleF(P(16), y + P(20), Width - P(32) - P(110), P(PanelH) - P(30));
            var vals = _pts.Select(p => s.Pick(p) ?? double.NaN).ToArray();
            var finite = vals.Where(x => !double.IsNaN(x)).ToArray();
            double min = finite.Min(), max = finite.Max();
            // Pads the vertical range by 15% of the spread. When all values are equal, it falls
            // back to 2% of the magnitude plus a tiny constant, so max - min is never zero. For
            // example, constant 50 gives a pad of about 1, plotting from 49 to 51.
            double pad = Math.Max((max - min) * 0.15, Math.Abs(max) * 0.02 + 1e-6);
            min -= pad; max += pad;
            Text(g, s.Name, tiny, Theme.TextMuted, new RectangleF(P(16), y + P(2), Width / 2f, P(18)));
            double last = finite[^1];
            Text(g, last.ToString(s.Format, Br) + " " + s.Unit, big, s.Color,
                new RectangleF(Width - P(16) - P(110), y + P(8), P(110), P(24)), StringAlignment.Far);
            // These labels use the unpadded minimum and maximum of the finite values, not the
            // padded plot bounds.
            Text(g, "mín " + finite.Min().ToString(s.Format, Br) + " · máx " + finite.Max().ToString(s.Format, Br),
                sub, Theme.TextMuted, new RectangleF(Width - P(16) - P(110), y + P(32), P(110), P(18)), StringAlignment.Far);
            // eixo
            using (var grid = new Pen(Color.FromArgb(30, 255, 255, 255)))
            {
                g.DrawLine(grid, area.Left, area.Bottom, area.Right, area.Bottom);
                g.DrawLine(grid, area.Left, area.Top, area.Right, area.Top);
            }
            using (var pen = new Pen(s.Color, 1.8f) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
            {
                var seg = new List<PointF>(); // um trecho por faixa de dado disponível (NaN quebra a linha)
                void Flush()
                {
                    if (seg.Count >= 2) g.DrawLines(pen, seg.ToArray());
                    seg.Clear();
                }
                for (int i = 0; i < _pts.Count; i++)
                {
                    // A missing value ends the current segment, so gaps show as breaks. An
                    // isolated single point between gaps is never drawn because a segment needs
                    // two points.
                    if (double.IsNaN(vals[i])) { Flush(); continue; }
                    float x = (float)(area.Left + area.Width * (_pts[i].T - t0) / (t1 - t0));
                    float yy = (float)(area.Bottom - area.Height * (vals[i] - min) / (max - min));
                    seg.Add(new PointF(x, yy));
                }
                Flush();
                // erros: uma linha vermelha nos instantes em que o total cresceu
                using var err = new Pen(Color.FromArgb(200, 255, 80, 80), 1.2f);
                // Compares each sample with the previous one, so the first sample can never be
                // marked and a falling count draws nothing.
                for (int i = 1; i < _pts.Count; i++)
                    if (_pts[i].Errors > _pts[i - 1].Errors)
                    {
                        float xx = (float)(area.Left + area.Width * (_pts[i].T - t0) / (t1 - t0));
                        g.DrawLine(err, xx, area.Top, xx, area.Bottom);
                    }
            }
            y += P(PanelH);
        }
        // a escala de tempo, embaixo
        Text(g, Clock(t0), sub, Theme.TextMuted, new RectangleF(P(16), y + P(0), P(80), P(16)));
        // The right-hand time label ends at the left edge of the 110-unit value column, aligning
        // with the plot area's right edge.
        Text(g, Clock(t1), sub, Theme.TextMuted,
            new RectangleF(Width - P(16) - P(110) - P(80), y + P(0), P(80), P(16)), StringAlignment.Far);
    }

    private static string Clock(double s)
    {
        var t = TimeSpan.FromSeconds(s);
        // Shows whole minutes, which can exceed 59, then two-digit seconds. For example, 125.7 s
        // gives "2:05" and 3725 s gives "62:05".
        return ((int)t.TotalMinutes) + ":" + t.Seconds.ToString("00");
    }
}
