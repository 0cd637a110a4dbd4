/*
 * Draws one component's card in a stress test, which moves through three states: waiting; running,
 * with live score, temperature, sparkline and progress bar; and done, with the result's level,
 * average value, maximum temperature and summary. The caller drives it with Reset or Begin, then
 * Tick for each progress report, then SetResult. Each of these replaces the shown state and calls
 * Invalidate, so OnPaint redraws from the properties alone. The level color, the level text and
 * the wrapping helper are static, so the verdict card reuses them.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Cartão de um componente: ao vivo (valor + temperatura + gráfico) e depois vereditito.</summary>
public sealed class StressPartCard : DashControl
{
    public enum CardState { Waiting, Running, Done }

    /// <summary>
    /// Numbers are formatted with the pt-BR culture, so 1234.4 shows as "1.234" with "N0" (GPU,
    /// disk) and as "1234,4" with "0.0" (the other parts).
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public StressPart Part { get; }
    public CardState State { get; private set; } = CardState.Waiting;
    /// <summary>
    /// Shown in the pill while waiting, and also when the state is Done but there is no Result.
    /// OnPaint compares it with "Aguardando" to pick the footnote, so any other value marks a
    /// component that never ran. Reset restores it, but Begin leaves it as it is.
    /// </summary>
    public string Idle { get; set; } = "Aguardando";

    public StressPartResult? Result { get; private set; }
    public double? Live { get; private set; }
    public double? Temp { get; private set; }
    /// <summary>
    /// Score samples appended by Tick. Reset and Begin replace it with a new empty list, and
    /// SetResult replaces it with a copy of the result's series.
    /// </summary>
    public List<double> Series { get; private set; } = new();
    public double Elapsed { get; private set; }
    public int Seconds { get; private set; }

    public StressPartCard(StressPart part)
    {
        Part = part;
        Height = 132;
    }

    public string Title => StressAnalysis.Title(Part);
    private string Unit => StressAnalysis.Unit(Part);

    /// <summary>Cor de uma leitura pelo nível.</summary>
    public static Color LevelColor(StressLevel l) => l switch
    {
        StressLevel.Stable => Theme.StatusOk,
        StressLevel.Warning => Theme.StatusWarning,
        StressLevel.Problem => Theme.StatusDanger,
        _ => Theme.TextMuted
    };

    public static string LevelText(StressLevel l) => l switch
    {
        StressLevel.Stable => "Estável",
        StressLevel.Warning => "Atenção",
        StressLevel.Problem => "Problema",
        _ => "Não rodou"
    };

    /// <summary>
    /// While running, Elapsed 12.6 with Seconds 30 reads "Testando… 13 de 30 s", because Elapsed is
    /// rounded to no decimals.
    /// </summary>
    public string StatusText => State switch
    {
        CardState.Waiting => Idle,
        CardState.Running => $"Testando… {Elapsed.ToString("0", Br)} de {Seconds} s",
        _ => Result == null ? Idle : LevelText(Result.Level)
    };

    /// <summary>Volta ao estado "aguardando" (início de um teste).</summary>
    public void Reset()
    {
        State = CardState.Waiting; Result = null;
        Live = null; Temp = null; Elapsed = 0; Series = new();
        Idle = "Aguardando";
        Invalidate();
    }

    public void Begin(int seconds)
    {
        State = CardState.Running; Result = null;
        // Seconds is set here so the running pill and the progress bar have a total before the
        // first Tick arrives.
        Live = null; Temp = null; Elapsed = 0; Seconds = seconds;
        Series = new List<double>();
        Invalidate();
    }

    public void Tick(StressProgress p)
    {
        Elapsed = p.ElapsedSeconds;
        Seconds = p.Seconds;
        // Only reports that carry a score add a point, so the sparkline has one point per scored
        // tick, not per second. Temp keeps its last value when a report has none.
        if (p.Score is double s) { Live = s; Series.Add(s); }
        if (p.Temp is double t) Temp = t;
        Invalidate();
    }

    public void SetResult(StressPartResult r)
    {
        Result = r; State = CardState.Done;
        // The graph collected live is replaced by the result's own series. Live becomes the
        // result's Score, which is painted with "(média)", and Temp becomes TempMax, which is
        // labelled "máxima".
        Series = r.Series.ToList();
        Live = r.Score; Temp = r.TempMax;
        Invalidate();
    }

    /// <summary>Valor mostrado: sem decimais para GPU e disco, com uma casa para os demais.</summary>
    public string ValueText => Live is not double v ? "—" : FormatValue(v);

    private string FormatValue(double v)
        => Part is StressPart.Gpu or StressPart.Disk ? v.ToString("N0", Br) : v.ToString("0.0", Br);

    private static string IconFor(StressPart p) => p switch
    {
        StressPart.Cpu => "cpu",
        StressPart.Gpu => "gpu",
        StressPart.Image => "image",
        StressPart.Ram => "ram",
        _ => "disk"
    };

    private static Color ColorFor(StressPart p) => p switch
    {
        StressPart.Cpu => Color.FromArgb(150, 85, 230),
        StressPart.Gpu => Color.FromArgb(34, 160, 90),
        StressPart.Image => Color.FromArgb(14, 150, 220),
        StressPart.Ram => Color.FromArgb(240, 120, 30),
        _ => Color.FromArgb(20, 170, 150)
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        // Clearing to the parent's background makes the corners outside the rounded card blend
        // into the parent.
        g.Clear(Parent?.BackColor ?? Theme.Background);

        bool running = State == CardState.Running;
        // The severity color is used only once the card is Done with a result; otherwise it is
        // muted gray. The border, the pill and the graph all take their color from it.
        var sev = State == CardState.Done && Result != null ? LevelColor(Result.Level) : Theme.TextMuted;

        using (var card = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), P(14)))
        {
            using (var fill = UiDrawing.CardBrush(card))
                g.FillPath(fill, card);
            // The border is the accent color while running. It is the border color mixed 0.6
            // toward the severity only for Warning or Problem results, and the plain border
            // otherwise.
            using (var pen = new Pen(running ? Theme.Accent : (State == CardState.Done && Result != null && Result.Level is StressLevel.Warning or StressLevel.Problem)
                                                ? Theme.Mix(Theme.Border, sev, 0.6f) : Theme.Border, 1f))
                g.DrawPath(pen, card);
        }

        // cabeçalho: badge + nome + status (pílula)
        var icon = new RectangleF(P(20), P(16), P(36), P(36));
        UiDrawing.IconBadge(g, icon);
        Icons.Draw(g, IconFor(Part), new RectangleF(icon.X + P(8), icon.Y + P(8), P(20), P(20)), Theme.Accent, 1.6f);
        using var titleFont = F(11f, FontStyle.Bold);
        using var smallFont = F(8.5f);
        using var pillFont = F(8f, FontStyle.Bold);
        Text(g, Title, titleFont, Theme.Text, new RectangleF(P(66), P(14), Width * 0.5f, P(22)));

        var status = StatusText;
        var sz = g.MeasureString(status, pillFont);
        // The pill is right-aligned: its width is the measured text plus 20 scaled units of
        // padding, and its right edge sits 20 units from the card's right edge.
        var pill = new RectangleF(Width - P(20) - sz.Width - P(20), P(18), sz.Width + P(20), P(24));
        var pillCol = running ? Theme.Accent : sev;
        // The pill fill mixes 18% of the pill color into the surface while running or when done
        // with a result, and only 8% otherwise.
        using (var path = UiDrawing.RoundedPath(pill, P(12)))
        using (var b = new SolidBrush(Theme.Mix(Theme.Surface, pillCol, running || (State == CardState.Done && Result != null) ? 0.18f : 0.08f)))
            g.FillPath(b, path);
        Text(g, status, pillFont, pillCol, pill, StringAlignment.Center, StringAlignment.Center);

        // valor + unidade (ou aguardando)
        using var bigFont = F(20f, FontStyle.Bold);
        // While waiting, or before any scored tick, a gray dash replaces the value and no unit is
        // drawn.
        if (State == CardState.Waiting || Live == null)
        {
            Text(g, "—", bigFont, Theme.Border, new RectangleF(P(66), P(38), P(190), P(34)));
        }
        else
        {
            Text(g, ValueText, bigFont, Theme.Text, new RectangleF(P(66), P(38), P(190), P(34)));
            Text(g, Unit + (State == CardState.Done ? " (média)" : ""), smallFont, Theme.TextMuted,
                new RectangleF(P(66), P(70), P(190), P(16)));
        }

        // temperatura
        if (Temp is double t)
        {
            // At 90 °C or above the temperature switches to the warning color.
            bool hot = t >= 90;
            using var tf = F(12f, FontStyle.Bold);
            Text(g, $"{t.ToString("0", Br)} °C", tf, hot ? Theme.StatusWarning : Theme.Text,
                new RectangleF(P(270), P(40), P(90), P(26)));
            Text(g, State == CardState.Done ? "máxima" : "agora", smallFont, Theme.TextMuted,
                new RectangleF(P(270), P(66), P(90), P(16)));
        }

        // gráfico (ao vivo: tudo que já passou; no fim: a série do resultado)
        var spark = new RectangleF(P(380), P(40), Math.Max(P(80), Width - P(380) - P(24)), P(46));
        DrawSpark(g, spark, running ? Theme.Accent : (sev == Theme.TextMuted ? Theme.TextMuted : sev));

        if (running)
        {
            // barra de progresso do teste
            float bw = Width - P(40);
            // Elapsed over Seconds, clamped to 0..1. For example, 15 of 60 s gives 0.25. A total
            // of zero or less gives 0 instead of dividing.
            float frac = Seconds <= 0 ? 0 : (float)Math.Clamp(Elapsed / Seconds, 0, 1);
            var track = new RectangleF(P(20), Height - P(26), bw, P(6));
            using (var path = UiDrawing.RoundedPath(track, P(3)))
            using (var b = new SolidBrush(Theme.Track))
                g.FillPath(b, path);
            // The fill is drawn only past 1%, and is at least 6 units wide so the 3-unit rounded
            // ends keep their shape.
            if (frac > 0.01f)
            {
                var fill = new RectangleF(track.X, track.Y, Math.Max(P(6), bw * frac), track.Height);
                using var path = UiDrawing.RoundedPath(fill, P(3));
                using var b = new SolidBrush(Theme.Accent);
                g.FillPath(b, path);
            }
        }
        else if (State == CardState.Done && Result != null)
        {
            Wrap(g, Result.Summary, smallFont, Result.Level == StressLevel.NotRun ? Theme.TextMuted : Theme.Text,
                new Rectangle((int)P(20), (int)P(92), (int)(Width - P(40)), (int)P(34)));
        }
        else if (State == CardState.Waiting)
        {
            // The footnote is chosen by comparing Idle with its default text.
            Text(g, Idle == "Aguardando" ? "Espera a vez de rodar." : "Este componente não chegou a rodar.", smallFont, Theme.TextMuted,
                new RectangleF(P(20), P(96), Width - P(40), P(20)));
        }
    }

    /// <summary>
    /// Uses TextRenderer with word break and end ellipsis, so long text wraps inside the rectangle
    /// and is cut with "…" where it overflows. StressVerdictCard uses it too.
    /// </summary>
    internal static void Wrap(Graphics g, string text, Font font, Color color, Rectangle r)
        => TextRenderer.DrawText(g, text, font, r, color, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.Top);

    /// <summary>Desenha a linha do gráfico: os pontos reais do teste, encaixados na escala dele.</summary>
    private void DrawSpark(Graphics g, RectangleF r, Color color)
    {
        using (var axis = new Pen(Theme.Border, 1f))
            g.DrawLine(axis, r.X, r.Bottom, r.Right, r.Bottom);

        // With fewer than two samples there is no line to draw, so only the baseline shows.
        if (Series.Count < 2) return;

        double hi = Series.Max();
        // The floor is at most zero, so a positive series is scaled from zero and not from its own
        // minimum. For example, samples 40, 50 and 80 give lo 0 and hi 80. An all-zero series
        // would make hi equal to lo, so hi is moved to lo + 1 to avoid dividing by zero.
        double lo = Math.Min(0, Series.Min());
        if (hi <= lo) hi = lo + 1;

        var pts = new List<PointF>();
        for (int i = 0; i < Series.Count; i++)
        {
            // Points are spread evenly from the left edge to the right edge; for example, five
            // points in a width of 100 fall every 25 units.
            float x = r.X + r.Width * i / Math.Max(1, Series.Count - 1);
            // Values are scaled to 92% of the height, so the peak (80 in the example) stays just
            // below the top edge.
            float y = r.Bottom - (float)((Series[i] - lo) / (hi - lo)) * r.Height * 0.92f;
            pts.Add(new PointF(x, y));
        }

        using var pen = new Pen(color, 2f) { LineJoin = LineJoin.Round };
        g.DrawLines(pen, pts.ToArray());
    }
}
