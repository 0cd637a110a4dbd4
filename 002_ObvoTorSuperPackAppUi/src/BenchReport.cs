/*
 * Draws a before-and-after benchmark comparison as a single bitmap at a fixed pixel size. Render
 * hands the Full format to BenchFullReport and lays out the other formats itself. Its layout is a
 * background, a header, headline cards, a table, a hardware card and a footer, each placed in
 * hard-coded pixel rectangles that differ between portrait and landscape. HeroRows decides which
 * rows become headline cards, and the table gets the remaining rows. All text goes through Text
 * and all cards through FillCard, with fonts sized in pixels so the numbers map straight onto the
 * canvas. The caller owns the returned bitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

public static class BenchReport
{
    /// <summary>
    /// Culture used for the numbers in DeltaText and the date in DrawFooter, so decimals print with
    /// a comma, e.g. 12.5 becomes "12,5".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Only Vertical gets the 1080x1920 portrait canvas; every other format, Full included, gets
    /// 1920x1080 landscape.
    /// </summary>
    public static Size SizeOf(ReportFormat f) => f == ReportFormat.Vertical ? new Size(1080, 1920) : new Size(1920, 1080);

    /// <summary>
    /// GraphicsUnit.Pixel makes px a pixel height on the bitmap regardless of screen DPI; callers
    /// must dispose the returned font, which they do with using.
    /// </summary>
    private static Font F(FontFamily family, float px, FontStyle style = FontStyle.Regular) => new(family, px, style, GraphicsUnit.Pixel);

    // ---- entry ----

    public static Bitmap Render(BenchComparison cmp, ReportFormat format)
    {
        // Full is drawn entirely elsewhere, so none of the layout below applies to it.
        if (format == ReportFormat.Full) return BenchFullReport.Render(cmp);
        var size = SizeOf(format);
        var vertical = format == ReportFormat.Vertical;
        var bmp = new Bitmap(size.Width, size.Height);
        // The Graphics is disposed at method end, but the bitmap itself is returned undisposed to
        // the caller.
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

        DrawBackground(g, size);

        var hero = HeroRows(cmp);
        // When FPS rows are the headline they are dropped from the table so they are not shown
        // twice. When the headline is instead the top percentage gains, the table still lists
        // every row, those included.
        var rest = hero.Any(IsFps) ? cmp.Rows.Where(r => !IsFps(r)).ToList() : cmp.Rows.ToList();

        // O subtítulo só cita o FPS medido com PresentMon quando as duas medições
        // (antes e depois) trouxeram FPS.
        var hasFpsReal = cmp.After.Fps != null && cmp.Before.Fps != null;
        var subtitle = hasFpsReal
            ? GameTitle(cmp.After.Fps!) + "  ·  FPS medido com PresentMon (Intel)"
            : "Medido no próprio PC, antes e depois da otimização";

        // Portrait stacks everything top to bottom: header 64–314, headline cards 330–780 (y then
        // becomes 816, the 450 card plus a 36 gap), table down to 1480, hardware 1508–1798 and
        // footer 1820–1892.
        if (vertical)
        {
            DrawHeader(g, new Rectangle(64, 64, size.Width - 128, 250), 100, subtitle);
            var y = 330;
            if (hero.Count > 0) { DrawHero(g, new Rectangle(64, y, size.Width - 128, 450), hero, stackSideBySide: true); y += 486; }
            // The table absorbs the leftover height: 1150 px starting at 330 without headline
            // cards, or 664 px starting at 816 with them.
            var tableBottom = size.Height - 440;
            DrawTable(g, new Rectangle(64, y, size.Width - 128, tableBottom - y), rest, 31);
            DrawHardware(g, new Rectangle(64, tableBottom + 28, size.Width - 128, 290), cmp.After.Hardware, stacked: true);
            DrawFooter(g, new Rectangle(64, size.Height - 100, size.Width - 128, 72), cmp, twoLines: true);
        }
        else
        {
            // Landscape puts an 800 px headline column on the left and gives the table the rest.
            // For example, tableX = 900 and width 1920 − 64 − 900 = 956, or the full 1792 from x
            // 64 when there is no headline. Both share the band 244–844, i.e. 600 px tall.
            var heroW = hero.Count > 0 ? 800 : 0;
            DrawHeader(g, new Rectangle(64, 44, size.Width - 128, 190), 78, subtitle);
            int top = 244;
            int bottom = size.Height - 236;
            // Passing stackSideBySide false makes two headline cards stack vertically in the
            // narrow left column.
            if (hero.Count > 0) DrawHero(g, new Rectangle(64, top, heroW, bottom - top), hero, stackSideBySide: false);
            var tableX = hero.Count > 0 ? 64 + heroW + 36 : 64;
            DrawTable(g, new Rectangle(tableX, top, size.Width - 64 - tableX, bottom - top), rest, 27);
            DrawHardware(g, new Rectangle(64, bottom + 22, size.Width - 128, 140), cmp.After.Hardware, stacked: false);
            DrawFooter(g, new Rectangle(64, size.Height - 58, size.Width - 128, 36), cmp, twoLines: false);
        }
        return bmp;
    }

    /// <summary>
    /// FPS rows are recognised only by these two metric keys.
    /// </summary>
    private static bool IsFps(BenchRow r) => r.Metric.Key is "fps_avg" or "fps_low1";

    /// <summary>
    /// Os números principais do anúncio. Se a medição trouxe FPS, o FPS é a manchete.
    /// Senão, entram as duas maiores melhoras em porcentagem.
    /// </summary>
    private static List<BenchRow> HeroRows(BenchComparison cmp)
    {
        // All FPS rows become headlines regardless of verdict. The fallback keeps only Better
        // rows, largest absolute percentage first, at most two, and can be empty, in which case
        // both layouts skip the headline area.
        var fps = cmp.Rows.Where(IsFps).ToList();
        if (fps.Count > 0) return fps;
        return cmp.Rows.Where(r => r.Verdict == BenchVerdict.Better)
            .OrderByDescending(r => Math.Abs(r.Percent))
            .Take(2)
            .ToList();
    }

    /// <summary>
    /// Called only after a non-null FPS result is confirmed. A blank game name falls back to the
    /// process file name without extension, e.g. "game.exe" gives "game".
    /// </summary>
    private static string GameTitle(FpsResult f) =>
        string.IsNullOrWhiteSpace(f.GameName) ? Path.GetFileNameWithoutExtension(f.Process) : f.GameName;

    public static string CleanCpu(string cpu)
    {
        // Each match is replaced by a space: (R), (TM), the words CPU and Processor, "N-Core"
        // tokens, and everything from "@" to the end. For example, "Brand(R) Model(TM) X5 8-Core
        // Processor @ 3.40GHz" becomes "Brand Model X5" after spaces are collapsed and trimmed.
        // Null is treated as empty.
        var s = System.Text.RegularExpressions.Regex.Replace(cpu ?? "", @"\(R\)|\(TM\)|\bCPU\b|\bProcessor\b|\b\d+-Core\b|@.*$",
            " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
    }

    // ---- cenário ----

    private static void DrawBackground(Graphics g, Size s)
    {
        // A top-to-bottom gradient from the background to the background mixed 7% toward the
        // accent.
        using var bg = new LinearGradientBrush(new Rectangle(0, 0, s.Width, s.Height), Theme.Background,
            Theme.Mix(Theme.Background, Theme.Accent, 0.07f), 90f);
        g.FillRectangle(bg, 0, 0, s.Width, s.Height);
        using var path = new GraphicsPath();
        // The ellipse starts beyond the left and top edges, so only its lower-right part shows.
        // The radial brush fades from alpha 46 at the centre to fully transparent at the rim,
        // giving a soft glow in the upper left.
        path.AddEllipse(-s.Width * 0.30f, -s.Height * 0.25f, s.Width * 1.2f, s.Height * 0.7f);
        using var glow = new PathGradientBrush(path) { CenterColor = Color.FromArgb(46, Theme.Accent), SurroundColors = [Color.FromArgb(0, Theme.Accent)] };
        g.FillPath(glow, path);
    }

    /// <summary>Marca do programa.</summary>
    private static Image? _logo;

    private static void DrawLogo(Graphics g, Rectangle r, int size)
    {
        // The logo is loaded once and cached in the static field. If loading returns null, ??=
        // tries again on the next call and this call draws no logo.
        _logo ??= AppResources.LoadLogo();
        if (_logo is null) return;
        g.DrawImage(_logo, r.Right - size, r.Y, size, size);
    }

    private static void DrawHeader(Graphics g, Rectangle r, int titleSize, string subtitle)
    {
        // The logo is a square 1.1 × titleSize drawn at the top-right corner of the header
        // rectangle.
        DrawLogo(g, r, (int)(titleSize * 1.1));
        using var brand = F(Theme.Family, titleSize * 0.36f, FontStyle.Bold);
        using var title = F(Theme.Family, titleSize, FontStyle.Bold);
        using var sub = F(Theme.Family, titleSize * 0.38f);
        // Line positions scale with titleSize: brand 0–0.5, title 0.5–1.7, subtitle from 1.72. In
        // portrait (titleSize 100) the subtitle ends at 227, inside the 250 px header.
        Text(g, "SUPERPACK ULTIMATE", brand, Theme.Accent, new Rectangle(r.X, r.Y, r.Width, (int)(titleSize * 0.5)), StringAlignment.Near);
        Text(g, "ANTES E DEPOIS", title, Theme.Text, new Rectangle(r.X, r.Y + (int)(titleSize * 0.5), r.Width, (int)(titleSize * 1.2)), StringAlignment.Near);
        Text(g, subtitle, sub, Theme.TextMuted, new Rectangle(r.X, r.Y + (int)(titleSize * 1.72), r.Width, (int)(titleSize * 0.55)), StringAlignment.Near);
    }

    // ---- manchetes ----

    /// <summary>Cores do resultado: destaque para melhora, vermelho para queda.</summary>
    private static readonly Color Good = Theme.Accent;

    private static readonly Color Bad = Color.FromArgb(255, 107, 107);
    private static readonly Color Card = Theme.Surface;
    private static readonly Color CardLine = Theme.Border;
    private static readonly Color Soft = Color.FromArgb(190, 205, 215);

    private static void DrawHero(Graphics g, Rectangle area, List<BenchRow> rows, bool stackSideBySide)
    {
        var count = rows.Count;
        for (var i = 0; i < count; i++)
        {
            Rectangle r;
            if (count == 1 || stackSideBySide)
            {
                // Side-by-side cards split the width minus 24 px gaps. For example, portrait with
                // two cards gives (952 − 24) / 2 = 464 px each. A single card always takes the
                // whole area.
                var w = (area.Width - 24 * (count - 1)) / count;
                r = new Rectangle(area.X + i * (w + 24), area.Y, w, area.Height);
            }
            else
            {
                var h = (area.Height - 24 * (count - 1)) / count;
                r = new Rectangle(area.X, area.Y + i * (h + 24), area.Width, h);
            }
            DrawHeroCard(g, r, rows[i]);
        }
    }

    /// <summary>O tamanho dos textos acompanha o tamanho do cartão.</summary>
    private static void DrawHeroCard(Graphics g, Rectangle r, BenchRow row)
    {
        // Improved rows get a translucent accent border; every other verdict gets the neutral card
        // border.
        FillCard(g, r, row.Verdict == BenchVerdict.Better ? Color.FromArgb(120, Theme.Accent) : CardLine);
        // A card counts as wide when its width exceeds 1.5 × its height. The unit u is then 1.25%
        // of the height, otherwise 0.95% of the width, and every font and offset below is a
        // multiple of u. For example, a 464x450 portrait card is not wide: u = 4.408, pad = 22 and
        // the large number is about 88 px. An 800x288 landscape card is wide: u = 3.6.
        var wide = r.Width > r.Height * 1.5;
        var u = wide ? r.Height / 100f * 1.25f : r.Width / 100f * 0.95f;
        var pad = (int)(u * 5f);

        using var label = F(Theme.Family, u * 5.4f, FontStyle.Bold);
        using var smallLabel = F(Theme.Family, u * 4.6f);
        using var number = F(Theme.Family, u * 11f, FontStyle.Bold);
        using var bigNumber = F(Theme.Family, u * (wide ? 17f : 20f), FontStyle.Bold);
        using var badgeFont = F(Theme.Family, u * 6f, FontStyle.Bold);

        var valueColor = row.Verdict == BenchVerdict.Worse ? Bad : row.Verdict == BenchVerdict.Better ? Good : Theme.Text;

        Text(g, row.Metric.Label.ToUpperInvariant(), label, Theme.TextMuted, new Rectangle(r.X + pad, r.Y + pad, r.Width - 2 * pad, (int)(u * 8f)));

        // Wide cards put before and after in two half-width columns; narrow cards stack them.
        if (wide)
        {
            var half = (r.Width - 2 * pad) / 2;
            var top = r.Y + pad + (int)(u * 11f);
            Text(g, "ANTES", smallLabel, Theme.TextMuted, new Rectangle(r.X + pad, top, half, (int)(u * 6f)));
            DrawNumber(g, row, row.Before, number, smallLabel, Soft, new Rectangle(r.X + pad, top + (int)(u * 6f), half, (int)(u * 15f)));

            Text(g, "DEPOIS", smallLabel, Theme.TextMuted, new Rectangle(r.X + pad + half, top, half, (int)(u * 6f)));
            DrawNumber(g, row, row.After, bigNumber, smallLabel, valueColor, new Rectangle(r.X + pad + half, top + (int)(u * 6f), half, (int)(u * 22f)));

            var badgeH = (int)(u * 11f);
            DrawBadge(g, new Rectangle(r.X + pad, r.Bottom - pad - badgeH, r.Width - 2 * pad, badgeH), row, badgeFont);
        }
        else
        {
            var top = r.Y + pad + (int)(u * 9f);
            Text(g, "ANTES", smallLabel, Theme.TextMuted, new Rectangle(r.X + pad, top, r.Width - 2 * pad, (int)(u * 6f)));
            DrawNumber(g, row, row.Before, number, smallLabel, Soft, new Rectangle(r.X + pad, top + (int)(u * 6f), r.Width - 2 * pad, (int)(u * 15f)));

            // The after block starts 24u below the before label, which clears its 6u label and 15u
            // number with a 3u gap.
            var afterTop = top + (int)(u * 24f);
            Text(g, "DEPOIS", smallLabel, Theme.TextMuted, new Rectangle(r.X + pad, afterTop, r.Width - 2 * pad, (int)(u * 6f)));
            DrawNumber(g, row, row.After, bigNumber, smallLabel, valueColor, new Rectangle(r.X + pad, afterTop + (int)(u * 6f), r.Width - 2 * pad, (int)(u * 26f)));

            var badgeH = (int)(u * 11f);
            DrawBadge(g, new Rectangle(r.X + pad, r.Bottom - pad - badgeH, r.Width - 2 * pad, badgeH), row, badgeFont);
        }
    }

    private static void DrawNumber(Graphics g, BenchRow row, double value, Font big, Font unitFont, Color color, Rectangle r)
    {
        // The number is measured with the same typographic format it is drawn with, so the unit
        // can start exactly 10 px after its right edge.
        var text = row.Metric.FormatNumber(value);
        using var fmtM = new StringFormat(StringFormat.GenericTypographic) { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
        var size = g.MeasureString(text, big, int.MaxValue, fmtM);
        using (var b = new SolidBrush(color)) g.DrawString(text, big, b, new RectangleF(r.X, r.Y, r.Width, r.Height), fmtM);

        // The unit box starts 22% down and is bottom-aligned so the unit sits low beside the large
        // number. Its width never drops below 10 px even when the number fills the box.
        if (row.Metric.Unit.Length > 0)
            Text(g, row.Metric.Unit, unitFont, Theme.TextMuted, new Rectangle(r.X + (int)size.Width + 10, r.Y + (int)(r.Height * 0.22f), Math.Max(10, r.Width - (int)size.Width - 10), (int)(r.Height * 0.78f)), StringAlignment.Near, bottom: true);
    }

    // ---- tabela ----

    private static void DrawTable(Graphics g, Rectangle area, List<BenchRow> rows, int fontPx)
    {
        FillCard(g, area, CardLine);

        // With nothing to list, the card shows a centred placeholder message instead of headers.
        if (rows.Count == 0)
        {
            using var empty = F(Theme.Family, fontPx);
            Text(g, "Nada para comparar ainda", empty, Theme.TextMuted, area, StringAlignment.Center);
            return;
        }

        const int padX = 28;
        // The header row is 1.7 × font tall. Data rows are at most 2.3 × font but shrink so that
        // all rows fit under the header and padding. For example, at 27 px in a 600 px area the
        // header is 45 and rows are 62, or 52 with ten rows: (600 − 45 − 28) / 10.
        var rowH = (int)(fontPx * 1.7);
        var h = Math.Min((int)(fontPx * 2.3), (area.Height - rowH - padX) / Math.Max(1, rows.Count));
        using var head = F(Theme.Family, fontPx * 0.62f, FontStyle.Bold);
        using var body = F(Theme.Family, fontPx * 0.86f);
        using var bodyRight = F(Theme.Family, fontPx * 0.86f);
        using var delta = F(Theme.Family, fontPx * 0.86f, FontStyle.Bold);

        // Larguras das colunas; a variação fica com o que sobra.
        var x = area.X + padX;
        var w = area.Width - 2 * padX;
        var metricW = (int)(w * 0.43);
        var beforeW = (int)(w * 0.19);
        var afterW = (int)(w * 0.19);
        // The change column takes the remainder, so integer truncation of the other three widths
        // never leaves a gap at the right edge.
        var deltaW = w - metricW - beforeW - afterW;
        var y = area.Y + padX / 2;
        Text(g, "MEDIDA", head, Theme.TextMuted, new Rectangle(x, y, metricW, rowH));
        Text(g, "ANTES", head, Theme.TextMuted, new Rectangle(x + metricW, y, beforeW, rowH), StringAlignment.Far);
        Text(g, "DEPOIS", head, Theme.TextMuted, new Rectangle(x + metricW + beforeW, y, afterW, rowH), StringAlignment.Far);
        Text(g, "VARIAÇÃO", head, Theme.TextMuted, new Rectangle(x + metricW + beforeW + afterW, y, deltaW, rowH), StringAlignment.Far);
        y += rowH;

        using var sepPen = new Pen(CardLine, 1.5f);
        foreach (var r in rows)
        {
            // The separator is drawn above each row, so the header is divided from the first row
            // and no line follows the last row.
            g.DrawLine(sepPen, x, y, x + w, y);

            var color = ColorOf(r.Verdict);
            Text(g, r.Metric.Label, body, Theme.Text, new Rectangle(x, y, metricW, h));
            Text(g, r.Metric.Format(r.Before), bodyRight, Soft, new Rectangle(x + metricW, y, beforeW, h), StringAlignment.Far);
            Text(g, r.Metric.Format(r.After), bodyRight, Theme.Text, new Rectangle(x + metricW + beforeW, y, afterW, h), StringAlignment.Far);
            Text(g, DeltaText(r), delta, color, new Rectangle(x + metricW + beforeW + afterW, y, deltaW, h), StringAlignment.Far);
            y += h;
        }
    }

    /// <summary>
    /// Equal and any other verdict fall back to the muted text colour.
    /// </summary>
    private static Color ColorOf(BenchVerdict v) => v switch { BenchVerdict.Better => Good, BenchVerdict.Worse => Bad, _ => Theme.TextMuted };

    /// <summary>A variação mostrada ao usuário. Quando o valor de antes é 0, mostra a diferença simples.</summary>
    public static string DeltaText(BenchRow r)
    {
        // The sign comes from Delta, not Percent, and uses the typographic minus (U+2212), which
        // DrawBadge later strips.
        if (r.Verdict == BenchVerdict.Equal) return "≈ igual";
        var sign = r.Delta > 0 ? "+" : "−";
        // A percentage is undefined when the before value is 0, so the raw difference is shown
        // instead, e.g. Delta −3.456 gives "−3,46". Otherwise Percent 12.34 gives "+12,3%".
        if (r.Before == 0) return sign + Math.Abs(r.Delta).ToString("0.##", Br);
        return sign + Math.Abs(r.Percent).ToString("0.#", Br) + "%";
    }

    private static void DrawBadge(Graphics g, Rectangle r, BenchRow row, Font font)
    {
        var color = ColorOf(row.Verdict);
        // The pill shape uses half the height as its corner radius; Equal badges get a slightly
        // fainter fill (alpha 40 instead of 55).
        using (var path = UiDrawing.RoundedPath(r, r.Height / 2f))
        using (var fill = new SolidBrush(Color.FromArgb(row.Verdict == BenchVerdict.Equal ? 40 : 55, color)))
        using (var border = new Pen(Color.FromArgb(150, color), 2f))
        {
            g.FillPath(fill, path);
            g.DrawPath(border, path);
        }

        // The arrow follows the raw value's direction, so an improved lower-is-better metric shows
        // ▼. The sign is trimmed because the arrow and the word already give the direction.
        var text = row.Verdict switch
        {
            BenchVerdict.Better => (row.Metric.LowerIsBetter ? "▼ " : "▲ ") + DeltaText(row).TrimStart('+', '−') + " melhor",
            BenchVerdict.Worse => (row.Metric.LowerIsBetter ? "▲ " : "▼ ") + DeltaText(row).TrimStart('+', '−') + " pior",
            _ => "sem mudança relevante",
        };
        Text(g, text, font, color, r, StringAlignment.Center);
    }

    // ---- rodapé ----

    private static void DrawHardware(Graphics g, Rectangle r, BenchHardware hw, bool stacked)
    {
        FillCard(g, r, CardLine);
        var cells = new (string label, string value)[]
        {
            ("PROCESSADOR", CleanCpu(hw.Cpu)),
            ("PLACA DE VÍDEO", hw.Gpu),
            ("MEMÓRIA", hw.Ram),
            ("WINDOWS", hw.Windows)
        };
        var pad = 28;
        // Cell i goes to column i % cols and row i / cols. Stacked is a 2x2 grid; for example,
        // 952x290 gives cells of 448 by (290 − 56 + 8) / 2 = 121. Landscape is one row of four.
        var cols = stacked ? 2 : 4;
        var rows = stacked ? 2 : 1;
        var cw = (r.Width - 2 * pad) / cols;
        var ch = (r.Height - 2 * pad + 8) / rows;
        var size = stacked ? 29f : 24f;
        using var small = F(Theme.Family, size * 0.72f, FontStyle.Bold);
        using var body = F(Theme.Family, size);
        for (var i = 0; i < cells.Length; i++)
        {
            var cell = new Rectangle(r.X + pad + (i % cols) * cw, r.Y + pad - 4 + (i / cols) * ch, cw - 18, ch);
            Text(g, cells[i].label, small, Theme.Accent, new Rectangle(cell.X, cell.Y, cell.Width, (int)(size * 1.2)));
            // Blank values are shown as an em dash. Values wrap and are top-aligned, so long names
            // use extra lines instead of an ellipsis.
            Text(g, string.IsNullOrWhiteSpace(cells[i].value) ? "—" : cells[i].value, body, Theme.Text, new Rectangle(cell.X, cell.Y + (int)(size * 1.3), cell.Width, ch - (int)(size * 1.5)), wrap: true);
        }
    }

    private static void DrawFooter(Graphics g, Rectangle r, BenchComparison cmp, bool twoLines)
    {
        // The date comes from the after measurement, formatted day/month/year.
        var when = cmp.After.When.ToString("dd/MM/yyyy", Br);
        var meta = $"Medições feitas no próprio PC · {when} · os resultados podem variar em outros PCs";
        // Two-line mode gives each line half the height. Single-line mode gives the text the left
        // 74% and right-aligns the address in the right 30%.
        if (twoLines)
        {
            using var metaFont = F(Theme.Family, 24f);
            using var urlFont = F(Theme.Family, 30f, FontStyle.Bold);
            var half = r.Height / 2;
            Text(g, meta, metaFont, Theme.TextMuted, new Rectangle(r.X, r.Y, r.Width, half));
            Text(g, "otimizador.example", urlFont, Theme.Accent, new Rectangle(r.X, r.Y + half, r.Width, half));
        }
        else
        {
            using var metaFont = F(Theme.Family, 21f);
            using var urlFont = F(Theme.Family, 26f, FontStyle.Bold);
            Text(g, meta, metaFont, Theme.TextMuted, new Rectangle(r.X, r.Y, (int)(r.Width * 0.74), r.Height));
            Text(g, "otimizador.example", urlFont, Theme.Accent, new Rectangle(r.X + (int)(r.Width * 0.7), r.Y, (int)(r.Width * 0.3), r.Height), StringAlignment.Far);
        }
    }

    // ---- primitivas ----

    private static void FillCard(Graphics g, Rectangle r, Color border)
    {
        // Every card shares the 26 px corner radius and surface fill; only the 2 px border colour
        // varies.
        using var path = UiDrawing.RoundedPath(r, 26);
        using var fill = new SolidBrush(Card);
        using var pen = new Pen(border, 2f);
        g.FillPath(fill, path);
        g.DrawPath(pen, path);
    }

    private static void Text(Graphics g, string text, Font font, Color color, Rectangle r, StringAlignment align = StringAlignment.Near, bool wrap = false, bool bottom = false)
    {
        // Wrapped text is top-aligned and unclipped, and wrap takes precedence over bottom.
        // Otherwise the text is a single line, bottom- or centre-aligned, and cut with an ellipsis
        // when it overflows.
        using var fmt = new StringFormat(StringFormat.GenericTypographic) { Alignment = align, LineAlignment = wrap ? StringAlignment.Near : bottom ? StringAlignment.Far : StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = wrap ? StringFormatFlags.NoClip : StringFormatFlags.NoWrap };
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, r, fmt);
    }
}
