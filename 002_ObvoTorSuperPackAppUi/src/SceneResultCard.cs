/*
 * Paints one scene's benchmark result as a card. Without a result it shows the title, a dash and
 * EmptyHint. With one, it shows the score, the time and duration, a coloured verdict pill, and a
 * row of four metrics. SetResult is the only setter for Result and triggers a repaint. Highlight
 * switches the border and title to the accent colour and thickens the border.
 */
using System.Drawing.Drawing2D;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Cartão do resultado de uma das cenas (antes / depois) da comparação.</summary>
public sealed class SceneResultCard : DashControl
{
    /// <summary>
    /// Cached pt-BR culture, used to format the score, the timestamp and the FPS values.
    /// </summary>
    static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public string Title { get; set; } = "ANTES";
    public string EmptyHint { get; set; } = "Ainda não medido";
    public SceneResult? Result { get; private set; }
    public bool Highlight { get; set; }

    public void SetResult(SceneResult r) { Result = r; Invalidate(); }

    /// <summary>
    /// Only Fair and Good map to theme status colours. Every other verdict falls through to the
    /// fixed red, which is also used for a nonzero artifact count.
    /// </summary>
    public static Color VerdictColor(SceneVerdict v) => v switch
    {
        SceneVerdict.Fair => Theme.StatusWarning,
        SceneVerdict.Good => Theme.StatusOk,
        _ => Color.FromArgb(255, 107, 107),
    };

    /// <summary>
    /// N0 with pt-BR groups thousands with a dot and shows no decimals, so 12345 becomes "12.345".
    /// An em dash is shown when there is no result.
    /// </summary>
    public string ScoreText => Result is null ? "—" : Result.Score.ToString("N0", Br);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        g.Clear(Parent?.BackColor ?? Theme.Background);

        using (var p = UiDrawing.RoundedPath(new RectangleF(.5f, .5f, Width - 1, Height - 1), P(16)))
        {
            using (var b = UiDrawing.CardBrush(p)) g.FillPath(b, p);
            using var pn = new Pen(Highlight ? Theme.Accent : Theme.Border, Highlight ? 1.6f : 1f);
            g.DrawPath(pn, p);
        }

        using var titleF = F(9, FontStyle.Bold);
        using var lbl = F(8.5f);
        Text(g, Title, titleF, Highlight ? Theme.Accent : Theme.TextMuted,
            new RectangleF(P(20), P(14), Width / 2f, P(18)), h: StringAlignment.Near);

        // With no result, painting ends here after the placeholder dash and hint.
        if (Result is null)
        {
            using var f = F(26, FontStyle.Bold);
            Text(g, "—", f, Theme.Border, new RectangleF(P(20), P(40), Width - P(40), P(46)));
            Text(g, EmptyHint, lbl, Theme.TextMuted, new RectangleF(P(20), Height - P(34), Width - P(40), P(20)));
            return;
        }

        var r = Result;
        using var big = F(34, FontStyle.Bold);
        using var stxt = F(8, FontStyle.Bold);

        Color vc = VerdictColor(r.Verdict);
        Text(g, r.WhenLocal.ToString("dd/MM HH:mm", Br) + " · " + r.DurationSeconds + " s",
            lbl, Theme.TextMuted, new RectangleF(Width / 2f, P(14), Width / 2f - P(20), P(18)),
            h: StringAlignment.Far);
        Text(g, ScoreText, big, Theme.Text, new RectangleF(P(20), P(34), Width * .55f, P(54)));
        Text(g, "pontos", lbl, Theme.TextMuted, new RectangleF(P(22), P(86), P(120), P(16)));

        // The pill's width is the measured verdict text plus padding, and it is right-aligned
        // inside a 20-unit margin. The same text is measured twice with the same font, so x and
        // width agree.
        var verdictRect = new RectangleF(Width - P(20) - g.MeasureString(r.VerdictText, stxt).Width - P(20),
            P(48), g.MeasureString(r.VerdictText, stxt).Width + P(20), P(24));
        using (var vp = UiDrawing.RoundedPath(verdictRect, P(12)))
        using (var vb = new SolidBrush(Theme.Mix(Theme.Surface, vc, .18f))) g.FillPath(vb, vp);
        Text(g, r.VerdictText, stxt, vc, verdictRect,
            h: StringAlignment.Center);

        // linha de métricas: fps médio / low / travadas / artefatos
        float fy = P(112), colW = (Width - P(40)) / 4f;
        var items = new[] { ("FPS MÉDIO", r.AvgFps.ToString("0", Br)),
                            ("1% LOW", r.Low1Fps.ToString("0", Br)),
                            ("TRAVADAS", r.Stutters.ToString()),
                            ("ARTEFATOS", r.Artifacts.ToString()) };
        using var metaF = F(7.5f, FontStyle.Bold);
        using var metaV = F(13, FontStyle.Bold);
        for (int i = 0; i < items.Length; i++)
        {
            float x = P(20) + i * colW;
            Text(g, items[i].Item1, metaF, Theme.TextMuted, new RectangleF(x, fy, colW, P(14)));
            // Only the artifacts column (index 3) changes colour, turning red when any artifact
            // was counted.
            var vcol = (i == 3 && r.Artifacts > 0) ? VerdictColor(SceneVerdict.Bad) : Theme.Text;
            Text(g, items[i].Item2, metaV, vcol, new RectangleF(x, fy + P(14), colW, P(24)));
        }
    }
}
