/*
 * Paints a dashboard temperature card with a title, subtitle, large reading, coloured status pill,
 * progress bar and footer. The bar runs from 30 °C up to Danger and has a tick at Warn. Colours
 * follow the TempLevel given by the caller, or a muted tone when there is no reading. All state
 * changes go through Set, which stores the values together and repaints once.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using ObvoTor.SuperPack.Core.Monitor;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Card de temperatura do painel inicial: número grande + estado
/// da leitura (Normal/Atenção/Perigo) colorido + barra de progresso até o perigo.
/// </summary>
public sealed class TempCard : DashControl
{
    /// <summary>
    /// Numbers are formatted with pt-BR conventions.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public string Title { get; set; } = "CPU";
    public string Subtitle { get; set; } = "";
    public double? Temp { get; private set; }
    public TempLevel Level { get; private set; }
    public int Warn { get; private set; } = 85;
    public int Danger { get; private set; } = 95;
    /// <summary>Rodapé (origem da leitura).</summary>
    public string Foot { get; private set; } = "";

    /// <summary>
    /// Rounded to whole degrees, e.g. 72.6 shows "73 °C"; no reading shows a dash.
    /// </summary>
    public string TempText => Temp is { } t ? t.ToString("0", Br) + " °C" : "—";
    /// <summary>
    /// A missing reading overrides any level.
    /// </summary>
    public string StatusText => Temp is null ? "Sem sensor" : Level switch { TempLevel.Warning => "Atenção", TempLevel.Danger => "Perigo", _ => "Normal" };

    /// <summary>
    /// The level is taken as given and never recomputed from temp against warn and danger.
    /// </summary>
    public void Set(double? temp, TempLevel level, int warn, int danger, string foot)
    {
        Temp = temp;
        Level = level;
        Warn = warn;
        Danger = danger;
        Foot = foot;
        Invalidate();
    }

    public static Color LevelColor(TempLevel l) => l switch
    {
        TempLevel.Danger => Color.FromArgb(0xFF, 0x6B, 0x6B),
        TempLevel.Warning => Theme.StatusWarning,
        _ => Theme.Accent
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        g.Clear(Parent?.BackColor ?? Theme.Background);
        var b = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        // Without a reading everything uses the muted tone, whatever Level says.
        var tone = Temp is null ? Theme.TextMuted : LevelColor(Level);
        using (var path = UiDrawing.RoundedPath(b, P(16)))
        {
            using (var fill = UiDrawing.CardBrush(path, false)) g.FillPath(fill, path);
            using var pen = new Pen(Level == TempLevel.Normal || Temp is null ? Theme.Border : tone, Level == TempLevel.Normal ? 1f : 1.6f);
            g.DrawPath(pen, path);
        }

        using var title = F(10, FontStyle.Bold);
        using var sub = F(8.5f);
        using var num = F(34, FontStyle.Bold);
        using var status = F(8f, FontStyle.Bold);
        Text(g, Title, title, Theme.Text, new RectangleF(P(20), P(14), Width / 2f, P(20)));
        Text(g, Subtitle, sub, Theme.TextMuted, new RectangleF(P(20), P(34), Width - P(150), P(18)));

        // pílula de estado (direita)
        var size = g.MeasureString(StatusText, status);
        // The status pill is right-aligned 20 units from the edge, with 10 units of padding on
        // each side of the measured text.
        var pill = new RectangleF(Width - P(20) - size.Width - P(20), P(16), size.Width + P(20), P(22));
        using (var p = UiDrawing.RoundedPath(pill, P(11)))
        using (var fill = new SolidBrush(Theme.Mix(Theme.Surface, tone, 0.18f))) { g.FillPath(fill, p); }
        Text(g, StatusText, status, tone, pill, StringAlignment.Center);

        Text(g, TempText, num, tone, new RectangleF(P(20), P(58), Width - P(40), P(56)));

        // barra de progresso até o perigo
        var bar = new RectangleF(P(20), P(124), Width - P(40), P(8));
        using (var path = UiDrawing.RoundedPath(bar, P(4)))
        using (var fill = new SolidBrush(Theme.Track)) g.FillPath(fill, path);
        // The bar covers 30 °C up to Danger, with the span floored at 10 so it never reaches zero
        // or goes negative; Danger 95 gives 65, and Danger 35 gives 10.
        var pct = Math.Max(10, Danger - 30);
        if (Temp is { } t)
        {
            // At 62 °C with Danger 95, (62 - 30) / 65 ≈ 0.49 fills about half. Readings at or
            // below 30 clamp to 0 and draw no fill. The fill is at least as wide as the bar is
            // tall, so its rounded ends stay intact.
            var frac = (float)Math.Clamp((t - 30) / pct, 0, 1);
            if (frac > 0.01f)
                using (var path = UiDrawing.RoundedPath(new RectangleF(bar.X, bar.Y, Math.Max(bar.Height, bar.Width * frac), bar.Height), P(4)))
                using (var fill = new SolidBrush(tone)) g.FillPath(fill, path);
        }
        // marcador de Atenção
        var wx = bar.X + bar.Width * (float)Math.Clamp((Warn - 30) / (double)pct, 0, 1);
        // The Warn tick uses the same scale: Warn 85 with Danger 95 lands at 55 / 65 ≈ 0.85 of the
        // bar.
        using (var pen = new Pen(Theme.TextMuted, 1.2f))
            g.DrawLine(pen, wx, bar.Y - P(3), wx, bar.Bottom + P(3));

        // rodapé (origem à esquerda, faixa à direita)
        Text(g, Foot, sub, Theme.TextMuted, new RectangleF(P(20), P(142), Width - P(40), P(18)));
        // The range text is right-aligned in the same rectangle as the left-aligned Foot text, so
        // both share one footer line.
        Text(g, $"Atenção {Warn} °C · Perigo {Danger} °C", sub, Theme.TextMuted, new RectangleF(P(20), P(142), Width - P(40), P(18)), StringAlignment.Far);
    }
}
