/*
 * Renders one tall image that compares the "before" and "after" benchmark snapshots of a
 * BenchComparison. Render creates a 1600×7000 scratch bitmap and calls Draw. Draw stacks the
 * sections from top to bottom. Each section method takes the current y, draws its section and
 * returns the y where the next one begins, so the call order in Draw fixes the page order. The
 * final y sets how far the image is cropped. Sections look up rows by metric key. When a section
 * lacks data, it is skipped, shrinks, or shows a placeholder text or dash. The static palette, the
 * layout constants and a lazily cached logo are shared by every render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Imagem única com o relatório completo do "Medir desempenho" para enviar ao cliente: a
/// pontuação geral primeiro, depois um bloco por componente, o jogo, os gráficos de tempo de
/// quadro e FPS por segundo, as oscilações e a lista de tudo que foi medido. Não há nome de
/// cliente nem de computador no relatório, de propósito, para poder ser encaminhado sem remoção manual.
/// </summary>
public static class BenchFullReport
{
    /// <summary>
    /// Canvas width in pixels. Every layout coordinate below assumes this fixed width.
    /// </summary>
    private const int W = 1600;
    /// <summary>
    /// Outer margin on both sides. Content starts at x = 48.
    /// </summary>
    private const int M = 48;
    /// <summary>
    /// Content width: 1600 − 2 × 48 = 1504. Two-column layouts split it as (1504 − 24) / 2 = 740
    /// per column. The three-column details split it as (1504 − 48) / 3 = 485.
    /// </summary>
    private const int CW = W - 2 * M;

    /// <summary>
    /// All numbers and dates in the report are formatted with pt-BR. Decimals use a comma and
    /// thousands a period, so 12345.6 with "N0" prints as "12.346".
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// "Better" verdicts and the "Depois" chart series share the theme accent. Improvements and the
    /// after line therefore look alike.
    /// </summary>
    private static readonly Color Good = Theme.Accent;
    /// <summary>
    /// Used for worse verdicts, severe stability items and an after FPS value that got worse.
    /// </summary>
    private static readonly Color Bad = Color.FromArgb(255, 107, 107);
    private static readonly Color Warn = Color.FromArgb(255, 190, 92);
    private static readonly Color Card = Theme.Surface;
    private static readonly Color CardLine = Theme.Border;
    /// <summary>
    /// Muted colour for every "before" value, so before figures stay visually secondary to after
    /// figures.
    /// </summary>
    private static readonly Color BeforeColor = Color.FromArgb(150, 168, 182);
    /// <summary>
    /// Loaded on the first header draw and kept for later renders. If loading returns null, the
    /// field stays null and the load is tried again on the next render.
    /// </summary>
    private static Image? _logo;

    /// <summary>
    /// Cada componente do relatório: a nota do componente (score_*), quando existe, e as métricas
    /// mostradas na tabela do bloco.
    /// </summary>
    private sealed record CardSpec(string Title, string? ScoreKey, string[] Keys);

    /// <summary>
    /// Order here is the order of the component blocks. DrawCenter takes them two per row, so these
    /// six entries give three rows. REDE has no ScoreKey, so its card shows the "sem pontuação
    /// própria" text instead of a score.
    /// </summary>
    private static readonly CardSpec[] Cards =
    [
        new("CPU", "score_cpu", ["cpu_single", "cpu_multi", "cpu_temp_avg", "cpu_temp_max", "cpu_clock_avg", "cpu_clock_max"]),
        new("GPU", "score_gpu", ["gpu_gflops", "gpu_membw", "gpu_temp_avg", "gpu_temp_max", "gpu_clock_avg", "gpu_clock_max"]),
        new("MEMÓRIA RAM", "score_ram", ["ram_total", "ram_bw", "ram_used", "ram_used_max", "ram_free_min"]),
        new("ARMAZENAMENTO", "score_disk", ["disk_read", "disk_write", "disk_lat", "disk_iops"]),
        new("RESPOSTA DO SISTEMA", "score_resp", ["processes", "services", "startup", "boot", "cpu_idle", "sys_jitter"]),
        new("REDE", null, ["ping", "net_jitter"]),
    ];

    // ---------------- gráficos ----------------

    private sealed record Series(string Name, Color Color, IReadOnlyList<(double T, double Value)> Points, bool Thin = false, bool Dashed = false);
    /// <summary>
    /// ZeroBase pins the y axis at 0 and adds 10% headroom. Without it, DrawLineChart pads the
    /// observed range by 15% on each side so small variations stay visible.
    /// </summary>
    private sealed record ChartSpec(string Title, string Subtitle, string Unit, bool ZeroBase, List<Series> Lines);

    /// <summary>
    /// Fonts are sized in pixels rather than points, so text size matches the fixed-width canvas
    /// whatever the screen DPI is.
    /// </summary>
    private static Font F(FontFamily family, float px, FontStyle style = FontStyle.Regular)
    {
        return new Font(family, px, style, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// The caller owns the returned bitmap. The scratch bitmap and its Graphics are disposed here.
    /// </summary>
    public static Bitmap Render(BenchComparison cmp)
    {
        // 7000 px is a hard upper bound on report height. Anything drawn below it is lost, because
        // the crop is clamped to this height.
        using var tmp = new Bitmap(W, 7000);
        int h;
        using (var g = Graphics.FromImage(tmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Draw returns the total height actually used, ending after the footer.
            h = Draw(g, cmp);
        }
        // Crops to the used height. Math.Min keeps the rectangle inside the scratch bitmap when
        // the content reaches past 7000 px.
        return tmp.Clone(new Rectangle(0, 0, W, Math.Min(h, tmp.Height)), PixelFormat.Format32bppArgb);
    }

    private static int Draw(Graphics g, BenchComparison cmp)
    {
        DrawBackground(g);
        // The header starts 40 px from the top. Each later section receives the y returned by the
        // one before it.
        int y = DrawHeader(g, cmp, 40);
        y = DrawTop(g, cmp, y);                    // pontuação geral
        y = DrawCenter(g, cmp, y);                 // um bloco por componente (CPU, GPU, RAM, disco, resposta, rede)
        y = DrawGame(g, cmp, y);                   // FPS médio, 1% low e estabilidade no jogo
        y = DrawCharts(g, cmp, y);                 // tempo de quadro, FPS por segundo, temperaturas, clocks e uso do PC
        y = DrawStability(g, cmp, y);              // travadinhas, erros, quedas
        y = DrawDetails(g, cmp, y);                // hardware, configurações e versões
        return DrawFooter(g, y);
    }

    // ---------------- base ----------------

    private static void DrawBackground(Graphics g)
    {
        using var bg = new SolidBrush(Theme.Background);
        // Fills the whole scratch height, not just the used part, so the background is correct
        // wherever the crop ends.
        g.FillRectangle(bg, 0, 0, W, 7000);
        using var path = new GraphicsPath();
        // The ellipse starts off-canvas at the top-left, so only part of the glow shows. The
        // gradient fades from a faint accent at its centre to fully transparent at its edge.
        path.AddEllipse(-400, -300, W, 700);
        using var glow = new PathGradientBrush(path)
        {
            CenterColor = Color.FromArgb(40, Theme.Accent),
            SurroundColors = [Color.FromArgb(0, Theme.Accent)],
        };
        g.FillPath(glow, path);
    }

    // ---------------- blocos ----------------

    private static int DrawHeader(Graphics g, BenchComparison cmp, int y)
    {
        using var small = F(Theme.Family, 22f, FontStyle.Bold);
        using var title = F(Theme.Family, 64f, FontStyle.Bold);
        using var mid = F(Theme.Family, 24f);

        // Lazy load. A null result is not remembered, so the load repeats on later renders until
        // it succeeds.
        if (_logo is null)
        {
            _logo = AppResources.LoadLogo();
        }
        if (_logo is not null)
        {
            // 150×150 logo at the top-right, inside the right margin, lifted 6 px above the
            // header's top.
            g.DrawImage(_logo, W - M - 150, y - 6, 150, 150);
        }

        T(g, "SUPERPACK ULTIMATE", small, Theme.Accent, new Rectangle(M, y, CW, 30));
        T(g, "RELATÓRIO DE DESEMPENHO", title, Theme.Text, new Rectangle(M, y + 30, CW, 84));

        // The hardware line uses the "after" snapshot only.
        BenchHardware d = cmp.After.Hardware;
        string hardware = $"{BenchReport.CleanCpu(d.Cpu)}   ·   {d.Gpu}   ·   {d.Ram}";
        T(g, hardware, mid, Theme.TextMuted, new Rectangle(M, y + 118, CW, 34));
        // The header occupies a fixed 176 px.
        return y + 176;
    }

    /// <summary>A pontuação geral em destaque, com as barras antes / depois lado a lado e o
    /// resumo do que melhorou, piorou e ficou igual entre todas as notas.</summary>
    private static int DrawTop(Graphics g, BenchComparison cmp, int y)
    {
        // Fixed 300 px band. Both the normal layout and the "no score" layout return band.Bottom +
        // 36, so later sections sit at the same place either way.
        var band = new Rectangle(M, y, CW, 300);
        // Larger radius and a semi-transparent accent border mark this as the headline card.
        FillCard(g, band, 28, Color.FromArgb(120, Theme.Accent));

        BenchRow? overall = cmp.Row("score_total");
        using var label = F(Theme.Family, 22f, FontStyle.Bold);
        using var huge = F(Theme.Family, 130f, FontStyle.Bold);
        using var big = F(Theme.Family, 54f, FontStyle.Bold);
        using var small = F(Theme.Family, 22f);
        using var badge = F(Theme.Family, 26f, FontStyle.Bold);

        T(g, "PONTUAÇÃO GERAL", label, Theme.TextMuted, new Rectangle(band.X + 40, band.Y + 26, 500, 30));

        // Without a score_total row, only the prompt to measure both sides is drawn. Bars and
        // summary are skipped.
        if (overall is null)
        {
            using var missing = F(Theme.Family, 30f);
            T(g, "Meça o PC dos dois lados (antes e depois) para ver a pontuação geral.", missing, Theme.TextMuted, new Rectangle(band.X + 40, band.Y + 90, band.Width - 80, 120), StringAlignment.Near, true);
            return band.Bottom + 36;
        }

        T(g, "ANTES", small, Theme.TextMuted, new Rectangle(band.X + 40, band.Y + 78, 200, 28));
        T(g, Num(overall.Before), big, BeforeColor, new Rectangle(band.X + 40, band.Y + 104, 240, 70));
        T(g, "→", big, Theme.TextMuted, new Rectangle(band.X + 270, band.Y + 104, 60, 70), StringAlignment.Center);
        T(g, "DEPOIS", small, Theme.Accent, new Rectangle(band.X + 392, band.Y + 78, 200, 28));
        Color bigColor = ColorOf(overall.Verdict);
        // ColorOf gives the muted colour for verdicts that are neither better nor worse. It is
        // replaced by the normal text colour here so the huge number stays readable.
        T(g, Num(overall.After), huge, bigColor == Theme.TextMuted ? Theme.Text : bigColor, new Rectangle(band.X + 382, band.Y + 96, 480, 150));
        Badge(g, new Rectangle(band.X + 40, band.Y + 204, 330, 52), overall, badge);
        T(g, "escala própria do SuperPack", small, Theme.TextMuted, new Rectangle(band.X + 270, band.Y + 26, 420, 30));

        // Barras antes / depois e resumo de quantas notas melhoraram, pioraram ou ficaram iguais.
        int x = band.X + 900;
        int w = band.Width - 900 - 40;
        // Both bars are scaled to the larger of the two values, so the larger one fills its track.
        // Example: before 800, after 1000 → the before bar fills 80%.
        double max = Math.Max(overall.Before, overall.After);
        DrawBar(g, new Rectangle(x, band.Y + 54, w, 46), "ANTES", overall.Before, max, BeforeColor);
        DrawBar(g, new Rectangle(x, band.Y + 116, w, 46), "DEPOIS", overall.After, max, Theme.Accent);

        // Rows in the "Pontuação" group are left out, so the summary counts measured metrics
        // rather than scores. "iguais" is the remainder, so every verdict other than Better or
        // Worse is counted as equal.
        var notes = cmp.AllRows.Where(r => r.Metric.Group != "Pontuação").ToList();
        int gained = notes.Count(r => r.Verdict == BenchVerdict.Better);
        int lost = notes.Count(r => r.Verdict == BenchVerdict.Worse);
        string summary = $"{gained} melhoraram  ·  {lost} pioraram  ·  {notes.Count - gained - lost} iguais";
        using var sumFont = F(Theme.Family, 26f, FontStyle.Bold);
        T(g, summary, sumFont, Theme.Text, new Rectangle(x, band.Y + 188, w, 40));

        string when = $"Antes: {cmp.Before.When.ToString("dd/MM/yyyy HH:mm", Br)}   ·   Depois: {cmp.After.When.ToString("dd/MM/yyyy HH:mm", Br)}";
        T(g, when, small, Theme.TextMuted, new Rectangle(x, band.Y + 232, w, 32));
        return band.Bottom + 36;
    }

    /// <summary>
    /// Layout inside r: 110 px for the label, then the track, then 130 px reserved for the value.
    /// With r.Width = 564 the track is 564 − 250 = 314 px.
    /// </summary>
    private static void DrawBar(Graphics g, Rectangle r, string name, double value, double max, Color color)
    {
        using var small = F(Theme.Family, 22f, FontStyle.Bold);
        T(g, name, small, Theme.TextMuted, new Rectangle(r.X, r.Y, 110, r.Height));
        int barX = r.X + 120;
        int barW = r.Width - 120 - 130;
        using (var track = new SolidBrush(Color.FromArgb(30, 44, 54)))
        {
            g.FillRectangle(track, barX, r.Y + 8, barW, r.Height - 16);
        }
        // A non-positive max gives an empty fill instead of a division by zero. Example: value 800
        // of max 1000 on a 314 px track → 251 px.
        int fillW = max <= 0 ? 0 : (int)Math.Round(barW * value / max);
        using (var fill = new SolidBrush(color))
        {
            // A fill of at least 2 px keeps a visible sliver even when the value is 0.
            g.FillRectangle(fill, barX, r.Y + 8, Math.Max(fillW, 2), r.Height - 16);
        }
        T(g, Num(value), small, color, new Rectangle(barX + barW + 10, r.Y, 120, r.Height), StringAlignment.Far);
    }

    /// <summary>
    /// Compact labels for the card tables. CPU and GPU share wording because the card title already
    /// names the component. Any other key falls back to the metric's own Label.
    /// </summary>
    private static string ShortLabel(BenchMetricDef d) => d.Key switch
    {
        "cpu_single" => "CPU, 1 núcleo",
        "cpu_multi" => "CPU, todos os núcleos",
        "cpu_temp_avg" or "gpu_temp_avg" => "Temperatura média",
        "cpu_temp_max" or "gpu_temp_max" => "Temperatura máxima",
        "cpu_clock_avg" or "gpu_clock_avg" => "Clock médio",
        "cpu_clock_max" or "gpu_clock_max" => "Clock máximo",
        "ram_used" => "RAM em uso (início do teste)",
        "ram_used_max" => "Uso máximo de RAM",
        "ram_free_min" => "RAM livre no pior momento",
        "ram_bw" => "Velocidade (cópia)",
        "disk_lat" => "Tempo de resposta (4K)",
        "disk_iops" => "Leituras 4K por segundo",
        "boot" => "Inicialização do Windows",
        "startup" => "Programas na inicialização",
        _ => d.Label,
    };

    /// <summary>Um bloco por componente, dois por linha: nota do componente (antes → depois +
    /// resultado) e a tabela com cada métrica.</summary>
    private static int DrawCenter(Graphics g, BenchComparison cmp, int y)
    {
        SectionTitle(g, "RESULTADOS POR COMPONENTE", y);
        y += 58;
        const int gap = 24;
        // Two cards per row: (1504 − 24) / 2 = 740 px each.
        int cardW = (CW - gap) / 2;

        for (int i = 0; i < Cards.Length; i += 2)
        {
            var row = Cards.Skip(i).Take(2).ToList();
            // Both cards in a pair get the height of whichever has more metrics present in the
            // comparison. Math.Max keeps room for one row when none are present. Example: CPU with
            // 6 rows → 124 + 6 × 38 + 22 = 374 px.
            int rows = row.Max(c => c.Keys.Count(k => cmp.Row(k) is not null));
            int cardH = 124 + Math.Max(rows, 1) * 38 + 22;
            // With an odd number of cards, the last row has one card, drawn in the left column.
            for (int j = 0; j < row.Count; j++)
            {
                DrawComponentCard(g, cmp, row[j], new Rectangle(M + j * (cardW + gap), y, cardW, cardH));
            }
            y += cardH + gap;
        }
        return y + 12;
    }

    private static void DrawComponentCard(Graphics g, BenchComparison cmp, CardSpec spec, Rectangle r)
    {
        FillCard(g, r);
        using var title = F(Theme.Family, 22f, FontStyle.Bold);
        using var big2 = F(Theme.Family, 44f, FontStyle.Bold);
        using var bigLabel = F(Theme.Family, 20f);
        using var rowFont = F(Theme.Family, 21f);
        using var rowFontStrong = F(Theme.Family, 21f, FontStyle.Bold);
        using var badge = F(Theme.Family, 20f, FontStyle.Bold);

        T(g, spec.Title, title, Theme.Accent, new Rectangle(r.X + 28, r.Y + 20, r.Width - 56, 30));

        // A null ScoreKey and a missing score row lead to different placeholder texts below: "no
        // own score" versus "no data from both sides".
        BenchRow? score = spec.ScoreKey is null ? null : cmp.Row(spec.ScoreKey);
        if (score is not null)
        {
            T(g, Num(score.Before), big2, BeforeColor, new Rectangle(r.X + 28, r.Y + 52, 150, 56));
            T(g, "→", big2, Theme.TextMuted, new Rectangle(r.X + 168, r.Y + 52, 50, 56), StringAlignment.Center);
            T(g, Num(score.After), big2, Theme.Text, new Rectangle(r.X + 214, r.Y + 52, 190, 56));
            Badge(g, new Rectangle(r.Right - 250, r.Y + 62, 222, 38), score, badge);
        }
        else
        {
            T(g, spec.ScoreKey is null ? "sem pontuação própria" : "sem dados dos dois lados", bigLabel, Theme.TextMuted, new Rectangle(r.X + 28, r.Y + 62, r.Width - 56, 36));
        }

        // Rows start 120 px down, below the title and score line. Each row is 38 px tall, matching
        // the height computed in DrawCenter.
        int rowY = r.Y + 120;
        using var divider = new Pen(Color.FromArgb(40, 255, 255, 255), 1f);
        int xName = r.X + 28;
        int xBefore = r.X + 290;
        int xAfter = r.X + 446;
        int xBadge = r.Right - 28;

        foreach (string key in spec.Keys)
        {
            // Metrics absent from the comparison are skipped entirely, with no dash row, so the
            // card height in DrawCenter counts only present keys.
            BenchRow? row = cmp.Row(key);
            if (row is null)
            {
                continue;
            }
            // The divider is drawn at the top of each row, so the first metric is separated from
            // the score line.
            g.DrawLine(divider, xName, rowY, xBadge, rowY);
            T(g, ShortLabel(row.Metric), rowFont, Theme.Text, new Rectangle(xName, rowY, 262, 38));
            T(g, row.Metric.Format(row.Before), rowFont, BeforeColor, new Rectangle(xBefore, rowY, 150, 38), StringAlignment.Far);
            T(g, row.Metric.Format(row.After), rowFontStrong, Theme.Text, new Rectangle(xAfter, rowY, 170, 38), StringAlignment.Far);
            // The delta is right-aligned against the card's right padding and coloured by verdict.
            T(g, Pct(row), rowFontStrong, ColorOf(row.Verdict), new Rectangle(xBadge - 110, rowY, 110, 38), StringAlignment.Far);
            rowY += 38;
        }
    }

    /// <summary>
    /// Bloco do jogo: FPS médio e 1% low lado a lado e, à direita, a estabilidade (tempo de
    /// quadro, travadas e quedas) antes e depois.
    /// </summary>
    private static int DrawGame(Graphics g, BenchComparison cmp, int y)
    {
        FpsResult? fb = cmp.Before.Fps;
        FpsResult? fa = cmp.After.Fps;
        // With no FPS result on either side, the whole game section is omitted and y is returned
        // unchanged.
        if (fb is null && fa is null)
        {
            return y;
        }
        // Heading data prefers the "after" result. The null-forgiving fallback to before holds
        // because at least one side is non-null here.
        FpsResult ok = fa ?? fb!;
        // With an empty game name, the process path is shown as its file name without extension.
        string name = ok.GameName.Length > 0 ? ok.GameName : Path.GetFileNameWithoutExtension(ok.Process);
        // Uses the after resolution when it is non-empty, otherwise the before one, otherwise an
        // empty string, which drops the resolution from the heading.
        string res = fa?.Resolution is { Length: > 0 } ra ? ra : fb?.Resolution ?? "";
        string quality = fa?.Quality is { Length: > 0 } qa ? qa : fb?.Quality ?? "";
        string heading = $"DESEMPENHO NO JOGO: {name.ToUpperInvariant()}";
        if (res.Length > 0)
        {
            heading += $"   ·   {res}";
        }
        // The quality part is always added, with "não informada" when neither side recorded one.
        heading += $"   ·   qualidade {(quality.Length > 0 ? quality : "não informada")}";
        SectionTitle(g, heading, y);
        y += 58;

        var band = new Rectangle(M, y, CW, 360);
        FillCard(g, band);

        BenchRow? fpsRow = cmp.Row("fps_avg");
        BenchRow? lowRow = cmp.Row("fps_low1");

        using var label = F(Theme.Family, 22f, FontStyle.Bold);
        using var big = F(Theme.Family, 76f, FontStyle.Bold);
        using var mid = F(Theme.Family, 36f, FontStyle.Bold);
        using var badge = F(Theme.Family, 22f, FontStyle.Bold);
        using var noteFont = F(Theme.Family, 20f);

        // Two 400 px tiles at offsets 28 and 448. The stability table starts at 884.
        DrawFpsTile(g, new Rectangle(band.X + 28, band.Y + 24, 400, 312), "FPS MÉDIO", fpsRow, fb?.AvgFps, fa?.AvgFps, label, big, mid, badge);
        DrawFpsTile(g, new Rectangle(band.X + 448, band.Y + 24, 400, 312), "1% LOW", lowRow, fb?.Low1Fps, fa?.Low1Fps, label, big, mid, badge);

        int sx = band.X + 884;
        T(g, "ESTABILIDADE", label, Theme.TextMuted, new Rectangle(sx, band.Y + 24, 600, 30));
        int yRow = band.Y + 64;
        using var rowFont = F(Theme.Family, 21f);
        using var rowFontStrong = F(Theme.Family, 21f, FontStyle.Bold);
        using var divider = new Pen(Color.FromArgb(40, 255, 255, 255), 1f);

        // Maps a stability key to the matching FpsResult field. Any other key, including
        // "fps_drops", falls to DropSeconds. A side without an FPS result gives null, which prints
        // as a dash.
        static double? Value(FpsResult? fps, string key) => fps is null ? null : key switch
        {
            "fps_p99frame" => fps.P99FrameMs,
            "fps_maxframe" => fps.MaxFrameMs,
            "fps_stutters" => fps.Stutters,
            "fps_hitches" => fps.Hitches,
            _ => fps.DropSeconds,
        };

        // All five stability rows are drawn even when only one side has FPS data. The percentage
        // column appears only when the comparison has a row for that key.
        foreach (string key in new[] { "fps_p99frame", "fps_maxframe", "fps_stutters", "fps_hitches", "fps_drops" })
        {
            BenchRow? row = cmp.Row(key);
            BenchMetricDef def = BenchMetrics.Find(key);
            double? t = Value(fb, key);
            double? h = Value(fa, key);
            g.DrawLine(divider, sx, yRow, band.Right - 28, yRow);
            T(g, StabilityLabel(def), rowFont, Theme.Text, new Rectangle(sx, yRow, 270, 44));
            T(g, t.HasValue ? def.Format(t.Value) : "—", rowFont, BeforeColor, new Rectangle(sx + 270, yRow, 90, 44), StringAlignment.Far);
            T(g, h.HasValue ? def.Format(h.Value) : "—", rowFontStrong, Theme.Text, new Rectangle(sx + 370, yRow, 90, 44), StringAlignment.Far);
            if (row is not null)
            {
                T(g, Pct(row), rowFontStrong, ColorOf(row.Verdict), new Rectangle(band.Right - 28 - 110, yRow, 110, 44), StringAlignment.Far);
            }
            yRow += 44;
        }

        // Quadros renderizados durante a medição.
        int frames = (fa ?? fb)!.Frames;
        string note = $"{frames.ToString("N0", Br)} quadros em {(fa ?? fb)!.Seconds.ToString("0", Br)} s (depois)";
        T(g, note, noteFont, Theme.TextMuted, new Rectangle(sx, band.Bottom - 54, 600, 30));

        return band.Bottom + 40;
    }

    /// <summary>
    /// The fallback covers "fps_drops", the only other key DrawGame passes.
    /// </summary>
    private static string StabilityLabel(BenchMetricDef d) => d.Key switch
    {
        "fps_p99frame" => "Tempo de quadro (p99)",
        "fps_maxframe" => "Maior tempo de quadro",
        "fps_stutters" => "Travadinhas",
        "fps_hitches" => "Travadas fortes (> 50 ms)",
        _ => "Segundos com queda de FPS",
    };

    private static void DrawFpsTile(Graphics g, Rectangle r, string title, BenchRow? row, double? before, double? after, Font label, Font big, Font mid, Font badge)
    {
        T(g, title, label, Theme.TextMuted, new Rectangle(r.X, r.Y, r.Width, 30));

        // Antes / depois em destaque, lado a lado.
        T(g, "ANTES", label, Theme.TextMuted, new Rectangle(r.X, r.Y + 52, 200, 26));
        T(g, before.HasValue ? Num(before.Value) : "—", mid, BeforeColor, new Rectangle(r.X, r.Y + 78, 200, 60));
        T(g, "DEPOIS", label, Theme.Accent, new Rectangle(r.X + 190, r.Y + 52, 200, 26));
        // The large after value turns red only on a Worse verdict. Better and same both use the
        // normal text colour, with the badge below carrying the good news.
        T(g, after.HasValue ? Num(after.Value) : "—", big, row is not null && row.Verdict == BenchVerdict.Worse ? Bad : Theme.Text, new Rectangle(r.X + 176, r.Y + 70, 224, 110));

        // No comparison row means only one side has this FPS metric, so a note replaces the badge.
        if (row is not null)
        {
            Badge(g, new Rectangle(r.X, r.Y + 214, 330, 48), row, badge);
        }
        else
        {
            T(g, "medido de um lado só", label, Theme.TextMuted, new Rectangle(r.X, r.Y + 214, r.Width, 48));
        }
        T(g, "FPS", label, Theme.TextMuted, new Rectangle(r.X, r.Y + 270, 200, 28));
    }

    // ---------------- gráficos ----------------

    private static int DrawCharts(Graphics g, BenchComparison cmp, int y)
    {
        List<ChartSpec> charts = BuildCharts(cmp);
        // With no chart having enough data, the section title is omitted too.
        if (charts.Count == 0)
        {
            return y;
        }
        SectionTitle(g, "GRÁFICOS DE DESEMPENHO", y);
        y += 58;
        const int gap = 24;
        int chartW = (CW - gap) / 2;
        const int chartH = 330;
        // Two charts per row, each 740 × 330. An odd count leaves the right slot of the last row
        // empty.
        for (int i = 0; i < charts.Count; i += 2)
        {
            for (int j = 0; j < 2 && i + j < charts.Count; j++)
            {
                DrawLineChart(g, new Rectangle(M + j * (chartW + gap), y, chartW, chartH), charts[i + j]);
            }
            y += chartH + gap;
        }
        return y + 12;
    }

    private static List<ChartSpec> BuildCharts(BenchComparison cmp)
    {
        var list = new List<ChartSpec>();
        FpsResult? fb = cmp.Before.Fps;
        FpsResult? fa = cmp.After.Fps;
        // A series needs at least two points to form a line. A chart is added only when at least
        // one series qualifies. Chart order: frametime, FPS, then the six sensor charts.
        bool both = fb is not null && fa is not null;

        var frametime = new List<Series>();
        if (fb is not null && fb.FrameAvgMs.Count > 1)
        {
            // Frametime points are spaced by the result's own SeriesStep in seconds.
            frametime.Add(new Series("Antes", BeforeColor, ToPoints(fb.FrameAvgMs, fb.SeriesStep)));
        }
        if (fa is not null && fa.FrameAvgMs.Count > 1)
        {
            frametime.Add(new Series("Depois", Good, ToPoints(fa.FrameAvgMs, fa.SeriesStep)));
        }
        if (frametime.Count > 0)
        {
            list.Add(new ChartSpec("Tempo de cada quadro (frametime)", "média a cada 0,25 s · quanto mais baixo e plano, melhor", "ms", true, frametime));
        }

        var fps = new List<Series>();
        if (fb is not null && fb.FpsPerSecond.Count > 1)
        {
            // FPS values are one per second, so step 1 makes T the second index.
            fps.Add(new Series("Antes", BeforeColor, ToPoints(fb.FpsPerSecond, 1)));
        }
        if (fa is not null && fa.FpsPerSecond.Count > 1)
        {
            fps.Add(new Series("Depois", Good, ToPoints(fa.FpsPerSecond, 1)));
        }
        if (fps.Count > 0)
        {
            list.Add(new ChartSpec("FPS ao longo do teste", "média de cada segundo · quanto mais alto, melhor", "FPS", true, fps));
        }

        // No jogo, os sensores acompanham a medição de FPS; sem jogo, a amostra própria do teste
        // de PC. Sem o dado, o gráfico é omitido.
        bool useGame = both && fb!.Samples.Count > 1 && fa!.Samples.Count > 1;
        IReadOnlyList<SensorSample> sb = useGame ? fb!.Samples : cmp.Before.PcSamples;
        IReadOnlyList<SensorSample> sa = useGame ? fa!.Samples : cmp.After.PcSamples;
        string when = useGame ? "durante o jogo" : "durante o teste do PC";
        // Local helper that reads sb, sa and when from the enclosing method and appends to list. A
        // chart whose sensor has fewer than two readings on both sides is not added.
        void Sensor(string title, string unit, bool zero, Func<SensorSample, double?> pick)
        {
            var lines = new List<Series>();
            var pb = Samples(sb, pick);
            var pa = Samples(sa, pick);
            if (pb.Count > 1)
            {
                lines.Add(new Series("Antes", BeforeColor, pb));
            }
            if (pa.Count > 1)
            {
                lines.Add(new Series("Depois", Good, pa));
            }
            if (lines.Count > 0)
            {
                list.Add(new ChartSpec(title, when, unit, zero, lines));
            }
        }
        // Temperatures and clocks are not zero-based, so the axis zooms in on their range. The two
        // load charts below start at 0.
        Sensor("Temperatura da CPU", "°C", false, s => s.CpuTemp);
        Sensor("Temperatura da GPU", "°C", false, s => s.GpuTemp);
        Sensor("Clock da CPU", "MHz", false, s => s.CpuClock);
        Sensor("Clock da GPU", "MHz", false, s => s.GpuClock);
        Sensor("Uso da CPU", "%", true, s => s.CpuLoad);
        Sensor("Uso da GPU", "%", true, s => s.GpuLoad);
        return list;
    }

    /// <summary>
    /// Drops samples whose picked value is null and keeps the sample's own time T. Gaps in sensor
    /// data therefore become straight segments rather than zeros.
    /// </summary>
    private static List<(double T, double Value)> Samples(IReadOnlyList<SensorSample> s, Func<SensorSample, double?> pick)
    {
        return s.Where(x => pick(x).HasValue).Select(x => (x.T, pick(x)!.Value)).ToList();
    }

    /// <summary>
    /// Index times step gives the time. Example: step 0.25, index 8 → point at T = 2.0 s.
    /// </summary>
    internal static List<(double T, double Value)> ToPoints(IReadOnlyList<float> v, double step) => v.Select((f, i) => (i * step, (double)f)).ToList();

    private static void DrawLineChart(Graphics g, Rectangle r, ChartSpec spec)
    {
        FillCard(g, r);
        using var title = F(Theme.Family, 22f, FontStyle.Bold);
        using var sub = F(Theme.Family, 17f);
        using var axis = F(Theme.Family, 17f);
        T(g, spec.Title, title, Theme.Text, new Rectangle(r.X + 24, r.Y + 14, r.Width - 260, 30));
        T(g, spec.Subtitle, sub, Theme.TextMuted, new Rectangle(r.X + 24, r.Y + 44, r.Width - 260, 24));

        // Legenda à direita, em ordem inversa para sair da direita para a esquerda.
        int x = r.Right - 24;
        // The legend is laid out right to left. Walking the series in reverse puts the first
        // series leftmost.
        foreach (Series s in Enumerable.Reverse(spec.Lines))
        {
            using var nfont = F(Theme.Family, 18f, FontStyle.Bold);
            var size = g.MeasureString(s.Name, nfont);
            // For each entry: step left by the text width plus 8, then 22 more for the dot, then
            // an 18 px gap before the next entry.
            x -= (int)size.Width + 8;
            T(g, s.Name, nfont, s.Color, new Rectangle(x, r.Y + 18, (int)size.Width + 8, 26));
            x -= 22;
            using var dot = new SolidBrush(s.Color);
            g.FillEllipse(dot, x, r.Y + 24, 14, 14);
            x -= 18;
        }

        // The plot area leaves 84 px on the left for y labels, 100 px on top for title and legend,
        // and 40 px at the bottom for x labels.
        var plot = new Rectangle(r.X + 84, r.Y + 100, r.Width - 84 - 28, r.Height - 100 - 40);
        // Max and Min need non-empty sequences. BuildCharts only builds a spec with at least one
        // series of two or more points.
        double xMax = spec.Lines.Max(s => s.Points.Max(p => p.T));
        double yMin = spec.ZeroBase ? 0 : spec.Lines.Min(s => s.Points.Min(p => p.Value));
        double yMax = spec.Lines.Max(s => s.Points.Max(p => p.Value));
        if (!spec.ZeroBase)
        {
            // Pads by 15% of the range, at least 1 unit, and never below 0. Example: temperatures
            // 60–80 → pad 3 → axis 57–83.
            double pad = Math.Max((yMax - yMin) * 0.15, 1);
            yMin = Math.Max(0, yMin - pad);
            yMax += pad;
        }
        else
        {
            // Zero-based charts get 10% headroom. Example: peak 144 FPS → axis top 158.4.
            yMax *= 1.1;
        }
        // A flat series, or all zeros on a zero-based chart, would give a zero range and divide by
        // zero in the point mapping. This forces a 1-unit span.
        if (yMax <= yMin)
        {
            yMax = yMin + 1;
        }
        // Likewise, a series whose times all equal 0 would make the x mapping divide by zero.
        if (xMax <= 0)
        {
            xMax = 1;
        }

        using var grid = new Pen(Color.FromArgb(34, 255, 255, 255), 1f);
        // Five gridlines at quarter steps from yMin to yMax. Labels of 100 and above use thousands
        // grouping; smaller ones show at most one decimal.
        for (int i = 0; i <= 4; i++)
        {
            int py = plot.Bottom - (int)(plot.Height * i / 4.0);
            g.DrawLine(grid, plot.Left, py, plot.Right, py);
            double v = yMin + (yMax - yMin) * i / 4.0;
            T(g, v.ToString(v >= 100 ? "N0" : "0.#", Br), axis, Theme.TextMuted, new Rectangle(r.X + 6, py - 12, 72, 24), StringAlignment.Far);
        }
        for (int i = 0; i <= 4; i++)
        {
            int px = plot.Left + (int)(plot.Width * i / 4.0);
            T(g, (xMax * i / 4.0).ToString("0", Br) + " s", axis, Theme.TextMuted, new Rectangle(px - 40, plot.Bottom + 8, 80, 24), StringAlignment.Center);
        }
        T(g, spec.Unit, axis, Theme.TextMuted, new Rectangle(r.X + 6, r.Y + 66, 72, 22), StringAlignment.Far);

        // Clipping keeps the 2.6 px strokes inside the plot rectangle. It is reset at the end so
        // later drawing is not clipped.
        g.SetClip(plot);
        foreach (Series s in spec.Lines)
        {
            PointF[] pts = s.Points
                .Select(p => new PointF(plot.Left + (float)(p.T / xMax * plot.Width), plot.Bottom - (float)((p.Value - yMin) / (yMax - yMin) * plot.Height)))
                .ToArray();
            // DrawLines needs at least two points.
            if (pts.Length < 2)
            {
                continue;
            }
            using var pen = new Pen(s.Color, 2.6f) { LineJoin = LineJoin.Round };
            g.DrawLines(pen, pts);
        }
        g.ResetClip();
    }

    // ---------------- oscilações, erros e quedas ----------------

    private static int DrawStability(Graphics g, BenchComparison cmp, int y)
    {
        var events = StabilityItems(cmp);

        SectionTitle(g, "OSCILAÇÕES, ERROS E QUEDAS DURANTE O TESTE", y);
        y += 58;
        using var text = F(Theme.Family, 22f);
        // The band grows 40 px per item. StabilityItems always returns at least one item, so the
        // band is at least 76 px tall.
        var band = new Rectangle(M, y, CW, 36 + events.Count * 40);
        FillCard(g, band);

        int ey = band.Y + 18;
        foreach (var (color, textItem) in events)
        {
            using var dot = new SolidBrush(color);
            g.FillEllipse(dot, band.X + 30, ey + 13, 14, 14);
            T(g, textItem, text, Theme.Text, new Rectangle(band.X + 58, ey, band.Width - 90, 40));
            ey += 40;
        }
        return band.Bottom + 44;
    }

    /// <summary>
    /// Lista das travadas, quedas, temperaturas altas e avisos registrados antes e depois, cada
    /// item com a cor de gravidade.
    /// </summary>
    public static List<(Color Color, string Text)> StabilityItems(BenchComparison cmp)
    {
        var items = new List<(Color Color, string Text)>();
        // Before is processed first, then After, and each item is prefixed with its side's label.
        foreach ((string label, BenchSnapshot snapshot) in new[] { ("Antes", cmp.Before), ("Depois", cmp.After) })
        {
            FpsResult? fps = snapshot.Fps;
            if (fps is not null)
            {
                // Hitches take precedence. Stutters are reported only when there are no hitches,
                // and a "no stutter" line only when there are neither, so each side with FPS data
                // gets exactly one of these three.
                if (fps.Hitches > 0)
                {
                    items.Add((Bad, $"{label}: {fps.Hitches} travada(s) forte(s) acima de 50 ms (a maior: {fps.MaxFrameMs.ToString("0", Br)} ms)."));
                }
                else if (fps.Stutters > 0)
                {
                    items.Add((Warn, $"{label}: {fps.Stutters} travadinha(s) (quadros 2,5 vezes mais lentos que o normal); a maior foi de {fps.MaxFrameMs.ToString("0", Br)} ms."));
                }
                else
                {
                    items.Add((Good, $"{label}: nenhuma travada registrada no jogo."));
                }
                if (fps.DropSeconds > 0)
                {
                    items.Add((Warn, $"{label}: o FPS caiu abaixo de 60% da média em {fps.DropSeconds} segundo(s)."));
                }
                foreach (string warning in fps.Warnings)
                {
                    items.Add((Warn, $"{label}: {warning}"));
                }
            }

            // Per side, game samples are used when that side has more than one, otherwise its PC
            // samples. This differs from the charts, which switch to game samples only when both
            // sides have them.
            BenchScoring.SensorStats pc = BenchScoring.Summarize(fps is not null && fps.Samples.Count > 1 ? fps.Samples : snapshot.PcSamples);
            // Nullable comparisons are false when the value is missing, so a side without CPU
            // temperature adds no line. At 90 °C or more the item is severe; from 85 up to but not
            // including 90 it is a warning.
            if (pc.CpuTempMax >= 90)
            {
                items.Add((Bad, $"{label}: a CPU chegou a {pc.CpuTempMax!.Value.ToString("0", Br)} °C (acima de 90 °C há risco de redução de desempenho)."));
            }
            else if (pc.CpuTempMax >= 85)
            {
                items.Add((Warn, $"{label}: a CPU chegou a {pc.CpuTempMax!.Value.ToString("0", Br)} °C (quente)."));
            }
            // A single GPU item from 85 °C, coloured severe from 90 °C.
            if (pc.GpuTempMax >= 85)
            {
                items.Add((pc.GpuTempMax >= 90 ? Bad : Warn, $"{label}: a GPU chegou a {pc.GpuTempMax!.Value.ToString("0", Br)} °C."));
            }
            // Warns when the average GPU clock is under 85% of the maximum while average load is
            // over 60%. Example: avg 1440, max 1800 → ratio 0.8 → "20% abaixo".
            if (pc.GpuClockAvg is { } gc && pc.GpuClockMax is { } gm && gm > 0 && gc < gm * 0.85 && pc.GpuLoadAvg > 60)
            {
                items.Add((Warn, $"{label}: o clock da GPU ficou {((1 - gc / gm) * 100).ToString("0", Br)}% abaixo do máximo com a GPU ocupada (possível limite de temperatura ou energia)."));
            }
            // Same check for the CPU with an 80% threshold. Example: avg 3200, max 4500 → ratio
            // 0.71 → "29% abaixo".
            if (pc.CpuClockAvg is { } cc && pc.CpuClockMax is { } cm2 && cm2 > 0 && cc < cm2 * 0.8 && pc.CpuLoadAvg > 60)
            {
                items.Add((Warn, $"{label}: o clock da CPU ficou {((1 - cc / cm2) * 100).ToString("0", Br)}% abaixo do máximo com a CPU ocupada."));
            }
            foreach (string note in snapshot.Notes)
            {
                items.Add((Warn, $"{label}: {note}"));
            }
        }
        // Comparison-wide warnings go last and carry no side label.
        foreach (string warning in cmp.Warnings)
        {
            items.Add((Warn, warning));
        }
        // Guarantees a non-empty list, so DrawStability always has at least one line.
        if (items.Count == 0)
        {
            items.Add((Good, "Nenhuma oscilação, erro ou queda foi registrada no teste."));
        }
        return items;
    }

    // ---------------- detalhes ----------------

    /// <summary>Três colunas: hardware, configurações do Windows (destacando o que mudou) e
    /// versões e condições do teste.</summary>
    private static int DrawDetails(Graphics g, BenchComparison cmp, int y)
    {
        SectionTitle(g, "DETALHES DO TESTE", y);
        y += 58;
        const int gap = 24;
        int colW = (CW - gap * 2) / 3;

        using var head = F(Theme.Family, 20f, FontStyle.Bold);
        using var body = F(Theme.Family, 19f);
        using var bold = F(Theme.Family, 19f, FontStyle.Bold);

        BenchHardware hw = cmp.After.Hardware;
        // Game details come from the "after" FPS result, falling back to "before".
        FpsResult? fps = cmp.After.Fps ?? cmp.Before.Fps;

        var hardwareLines = new List<(string Key, string Value)>
        {
            ("CPU", BenchReport.CleanCpu(hw.Cpu)),
            ("GPU", hw.Gpu + (hw.GpuDriver.Length > 0 ? $"  (driver {hw.GpuDriver})" : "")),
            ("Memória", hw.Ram),
            ("Armazenamento", hw.Storage.Length > 0 ? hw.Storage : "não identificado"),
            ("Windows", hw.Windows),
        };

        var versionLines = new List<(string Key, string Value)>
        {
            ("SuperPack (antes)", cmp.Before.AppVersion.Length > 0 ? "v" + cmp.Before.AppVersion : "não registrada"),
            ("SuperPack (depois)", cmp.After.AppVersion.Length > 0 ? "v" + cmp.After.AppVersion : "não registrada"),
            ("Medidor de FPS", PresentMonVersion()),
        };
        if (fps is not null)
        {
            versionLines.Add(("Jogo", fps.GameName.Length > 0 ? fps.GameName : fps.Process));
            versionLines.Add(("Resolução", fps.Resolution.Length > 0 ? fps.Resolution : "não lida"));
            versionLines.Add(("Qualidade gráfica", fps.Quality.Length > 0 ? fps.Quality : "não informada"));
            versionLines.Add(("Duração do teste de FPS", $"{fps.Seconds.ToString("0", Br)} s · {fps.Frames.ToString("N0", Br)} quadros"));
        }
        versionLines.Add(("Pontuação", "escala própria do SuperPack"));

        // Configurações: mostra "antes → depois" e destaca só o que mudou.
        var configLines = new List<(string Key, string Value, bool Highlight)>();
        // Only keys present in the "after" config are listed, and keys found only in "before" do
        // not appear. A key missing from "before" shows its after value unhighlighted.
        foreach (var kv in cmp.After.Config)
        {
            _ = cmp.Before.Config.TryGetValue(kv.Key, out string? before);
            bool changed = before is not null && before != kv.Value;
            configLines.Add((kv.Key, changed ? before + " → " + kv.Value : kv.Value, changed));
        }

        // All three cards take the height of the longest list, at 62 px per line. Example: 9 lines
        // → 70 + 558 + 10 = 638 px.
        int rows = Math.Max(hardwareLines.Count, Math.Max(versionLines.Count, configLines.Count));
        int blockH = 70 + rows * 62 + 10;

        for (int col = 0; col < 3; col++)
        {
            var card = new Rectangle(M + col * (colW + gap), y, colW, blockH);
            FillCard(g, card);
            string heading = col switch
            {
                0 => "HARDWARE",
                1 => "CONFIGURAÇÕES DO WINDOWS",
                _ => "VERSÕES E CONDIÇÕES",
            };
            T(g, heading, head, Theme.Accent, new Rectangle(card.X + 24, card.Y + 18, card.Width - 48, 30));
            int yy = card.Y + 62;
            if (col == 0)
            {
                foreach ((string k, string v) in hardwareLines)
                {
                    DetailLine(g, k, v, bold, body, card, ref yy);
                }
            }
            else if (col == 1)
            {
                foreach ((string k, string v, bool changed) in configLines)
                {
                    DetailLine(g, k, v, bold, body, card, ref yy, changed ? Theme.Accent : Theme.Text);
                }
            }
            else
            {
                foreach ((string k, string v) in versionLines)
                {
                    DetailLine(g, k, v, bold, body, card, ref yy);
                }
            }
        }

        return y + blockH + 40;
    }

    /// <summary>
    /// The key is drawn muted in vf and the value below it in kf. Callers pass the regular font as
    /// vf and the bold one as kf, so values come out bold. Each line consumes 62 px through the ref
    /// y.
    /// </summary>
    private static void DetailLine(Graphics g, string key, string value, Font kf, Font vf, Rectangle card, ref int y, Color? valueColor = null)
    {
        T(g, key, vf, Theme.TextMuted, new Rectangle(card.X + 24, y, card.Width - 48, 26));
        T(g, value, kf, valueColor ?? Theme.Text, new Rectangle(card.X + 24, y + 26, card.Width - 48, 30));
        y += 62;
    }

    /// <summary>Nome e versão do medidor de FPS, lidos do executável no momento da geração do
    /// relatório; sem ele, fica só o nome.</summary>
    private static string PresentMonVersion()
    {
        try
        {
            // Any exception while locating the tool or reading its version info leads to the plain
            // name below. The report never fails because of this lookup.
            string tool = ToolLocator.FindPresentMon();
            if (!string.IsNullOrEmpty(tool) && File.Exists(tool))
            {
                string? ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(tool).FileVersion;
                if (!string.IsNullOrWhiteSpace(ver))
                {
                    return "PresentMon " + ver.Trim() + " (Intel)";
                }
            }
        }
        catch
        {
            // Versão indisponível: fica o nome básico.
        }
        return "PresentMon (Intel)";
    }

    private static int DrawFooter(Graphics g, int y)
    {
        using var small = F(Theme.Family, 18f);
        using var contact = F(Theme.Family, 20f, FontStyle.Bold);
        // Wrapped disclaimer in a 52 px box. Wrapping uses NoClip, so overflowing text is not cut
        // at the box edge.
        T(g, "Pontuação em escala própria do SuperPack (cada nota é 1.000 x resultado / referência fixa do app): serve para comparar o mesmo PC antes e depois e não é comparável com 3DMark ou PassMark.",
            small, Theme.TextMuted, new Rectangle(M, y, CW, 52), StringAlignment.Near, true);
        // The right-aligned text and the left-aligned note below share the same 30 px row.
        T(g, "app-site.example", contact, Theme.Accent, new Rectangle(M, y + 56, CW, 30), StringAlignment.Far);
        T(g, "Sem nome de cliente nem do computador neste relatório.", small, Theme.TextMuted, new Rectangle(M, y + 56, 700, 30));
        // The footer adds 110 px, and this return value becomes the crop height used by Render.
        return y + 110;
    }

    // ---------------- helpers ----------------

    private static void FillCard(Graphics g, Rectangle r, int radius = 22, Color? border = null)
    {
        using GraphicsPath path = UiDrawing.RoundedPath(r, radius);
        // Default radius 22 and the theme border colour. DrawTop overrides both for the headline
        // card.
        using var fill = new SolidBrush(Card);
        using var pen = new Pen(border ?? CardLine, 2f);
        g.FillPath(fill, path);
        g.DrawPath(pen, path);
    }

    private static void SectionTitle(Graphics g, string text, int y)
    {
        using var font = F(Theme.Family, 22f, FontStyle.Bold);
        using var rule = new Pen(CardLine, 2f);
        T(g, text, font, Theme.TextMuted, new Rectangle(M, y, CW, 32));
        // The rule sits 38 px below the title text. Every caller advances y by 58 after calling
        // this method.
        g.DrawLine(rule, M, y + 38, W - M, y + 38);
    }

    /// <summary>
    /// Any verdict other than Better or Worse maps to the muted colour.
    /// </summary>
    private static Color ColorOf(BenchVerdict v) => v switch
    {
        BenchVerdict.Better => Good,
        BenchVerdict.Worse => Bad,
        _ => Theme.TextMuted,
    };

    private static string Num(double v, string unit = "", int decimals = 0)
    {
        // "N" formatting with pt-BR grouping. Example: Num(1234.4) → "1.234". A non-empty unit is
        // appended after a space.
        string s = v.ToString("N" + decimals, Br);
        return unit.Length == 0 ? s : s + " " + unit;
    }

    /// <summary>
    /// A Same verdict shows "≈ igual" instead of the numeric delta from BenchReport.DeltaText.
    /// </summary>
    private static string Pct(BenchRow r) => r.Verdict == BenchVerdict.Same ? "≈ igual" : BenchReport.DeltaText(r);

    /// <summary>Selo de diferença + veredito (▲/▼ + porcentagem + melhor/pior).</summary>
    private static void Badge(Graphics g, Rectangle r, BenchRow row, Font font)
    {
        // The pill has fully rounded ends (radius = half its height). Its fill is slightly fainter
        // for unchanged rows.
        Color c = ColorOf(row.Verdict);
        using (GraphicsPath p = UiDrawing.RoundedPath(r, r.Height / 2f))
        using (var fill = new SolidBrush(Color.FromArgb(row.Verdict == BenchVerdict.Same ? 40 : 55, c)))
        using (var pen = new Pen(Color.FromArgb(150, c), 2f))
        {
            g.FillPath(fill, p);
            g.DrawPath(pen, p);
        }
        // The arrow follows the direction the number moved, so an improvement on a lower-is-better
        // metric shows ▼. The delta's leading sign is trimmed because the arrow and the words
        // carry the direction.
        string text = row.Verdict switch
        {
            BenchVerdict.Better => (row.Metric.LowerIsBetter ? "▼ " : "▲ ") + Pct(row).TrimStart('+', '−') + " melhor",
            BenchVerdict.Worse => (row.Metric.LowerIsBetter ? "▲ " : "▼ ") + Pct(row).TrimStart('+', '−') + " pior",
            _ => "sem mudança relevante",
        };
        T(g, text, font, c, r, StringAlignment.Center);
    }

    /// <summary>
    /// Non-wrapping text is a single line centred vertically, unless middle is false, and trimmed
    /// with an ellipsis. Wrapping text is aligned to the top and may flow past the rectangle
    /// because of NoClip.
    /// </summary>
    private static void T(Graphics g, string text, Font font, Color color, Rectangle r, StringAlignment align = StringAlignment.Near, bool wrap = false, bool middle = true)
    {
        using var fm = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = align,
            LineAlignment = wrap || !middle ? StringAlignment.Near : StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = wrap ? StringFormatFlags.NoClip : StringFormatFlags.NoWrap,
        };
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, r, fm);
    }
}
