/*
 * Paints a post-session technical report in WinForms: a header strip with title, date and wrapping
 * chips, a diagnosis banner, a stats grid card, a label/value rows card and an alerts history
 * card. Each control is owner-drawn, double-buffered and repainted on resize, clears to its
 * parent's background and then draws a rounded card through ReportPaint.Card. ReportPaint holds
 * the shared colors, the mapping from tone to color, and a wrap/measure pair that use matching
 * TextRenderer word-break settings, so a measured height agrees with the drawn one. Callers set
 * the public properties and size each control from MeasureHeight or WantedHeight; the property
 * setters do not invalidate or resize anything themselves.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Painters do boletim técnico pós-jogo: cabeçalho, banner de diagnóstico,
/// cards de estatísticas/resumo e histórico de alertas.</summary>
internal static class ReportPaint
{
    /// <summary>
    /// Cyan and Amber reuse the theme's running and warning status colors, so the CPU and RAM tiles
    /// share those hues; Purple is a fixed RGB value.
    /// </summary>
    public static readonly Color Cyan = Theme.StatusRunning;
    public static readonly Color Purple = Color.FromArgb(167, 139, 250);
    public static readonly Color Amber = Theme.StatusWarning;

    /// <summary>
    /// Only Ready and Warning have their own colors; any other tone gets the danger color.
    /// </summary>
    public static Color ToneColor(ReportTone t) => t switch
    {
        ReportTone.Ready => Theme.StatusOk,
        ReportTone.Warning => Theme.StatusWarning,
        _ => Theme.StatusDanger,
    };

    /// <summary>Card padrão de seção do boletim (fundo escuro + borda).</summary>
    public static void Card(Graphics g, Rectangle r, Color? border = null)
    {
        using GraphicsPath p = UiDrawing.RoundedPath(new RectangleF(.5f, .5f, r.Width - 1, r.Height - 1), 14f);
        using Brush fill = UiDrawing.CardBrush(p, false);
        using Pen outline = new(border ?? Theme.Border);
        // The path is built only from r's width and height, anchored at the origin and inset half
        // a pixel with one pixel trimmed, so the 1px outline lands inside the control; every
        // caller passes a rectangle at 0,0 covering the whole control.
        g.FillPath(fill, p);
        g.DrawPath(outline, p);
    }

    /// <summary>Texto com quebra de linha alinhado ao topo, no layout do GDI do WinForms:
    /// <b>mesma métrica</b> que o Height()/MeasureText do estimador — sem isso a seção
    /// calcula uma altura e desenha outra, e o texto sobra sobre a borda do card.</summary>
    public static void Wrap(Graphics g, string text, Font f, Color c, Rectangle r) =>
        TextRenderer.DrawText(g, text, f, r, c,
            TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

    /// <summary>
    /// Null or empty text measures as 0, so an empty summary adds no height. The width is clamped
    /// to at least 20 so a tiny or negative width still measures. A proposed height of 0 leaves the
    /// height unbounded, so the result is the full wrapped height.
    /// </summary>
    public static int Height(string text, Font f, int width) =>
        string.IsNullOrEmpty(text) ? 0 :
        TextRenderer.MeasureText(text, f, new Size(Math.Max(20, width), 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
}

/// <summary>Faixa do cabeçalho: título + data + chips (ícone + texto) que quebram em linhas.</summary>
public sealed class ReportHeader : Control
{
    /// <summary>
    /// Fixed pt-BR culture, so the month name in the date line does not depend on the machine's
    /// culture.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    public string Title { get; set; } = "";
    public DateTime When { get; set; }
    public List<(string Icon, string Text)> Chips { get; } = new();

    public ReportHeader()
    {
        // UserPaint with AllPaintingInWmPaint and double buffering means OnPaint draws everything
        // without flicker, and ResizeRedraw repaints the control whenever its size changes.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // 84px fits a single chip row: chips start at y=48 and are 28px tall, ending at 76, while
        // a wrapped second row at y=80 falls outside.
        Height = 84;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);

        using Font titleF = new(Theme.Family, 18f, FontStyle.Bold);
        using Font subF = new(Theme.Family, 9.5f);
        using Font chipF = new(Theme.Family, 9f, FontStyle.Bold);

        // The title box stops 250px from the right, leaving room for the date, which is
        // right-aligned in the last 260px.
        TextRenderer.DrawText(g, Title, titleF,
            new Rectangle(0, 2, Width - 250, 34), Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, When.ToString("dd 'de' MMMM 'de' yyyy 'às' HH:mm", Br), subF,
            new Rectangle(Width - 260, 10, 260, 20), Theme.TextMuted,
            TextFormatFlags.NoPadding | TextFormatFlags.Right);

        // x and y form the flow cursor for the chips, starting under the title band.
        int x = 0, y = 48;
        // chips fluem em quebra: cada um mede o texto dele
        foreach ((string icon, string text) in Chips)
        {
            int tw = TextRenderer.MeasureText(g, text, chipF, new Size(400, 24),
                TextFormatFlags.NoPadding).Width;
            // Chip width is the text width plus 46: a 10px inset, a 16px icon, text starting at
            // 34, and padding after it. For example, text 60px wide gives a chip 106px wide.
            Rectangle cr = new(x, y, tw + 46, 28);
            // When a chip would pass the right edge, it moves to x=0 on the next row, 32px lower
            // (28px chip plus 4px gap).
            if (cr.Right > Width) { x = 0; y += 32; cr = new Rectangle(x, y, tw + 46, 28); }
            using (GraphicsPath p = UiDrawing.RoundedPath(cr, 14f))
            using (SolidBrush fill = new(Theme.Surface))
            { g.FillPath(fill, p); using Pen border = new(Theme.Border); g.DrawPath(border, p); }
            Icons.Draw(g, icon, new RectangleF(cr.X + 10, cr.Y + 6, 16, 16), Theme.TextMuted, 1.4f);
            TextRenderer.DrawText(g, text, chipF, new Rectangle(cr.X + 34, cr.Y, tw + 8, cr.Height),
                Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            // The next chip starts 8px after this one's right edge.
            x = cr.Right + 8;
        }
    }
}

/// <summary>Banner de diagnóstico: cor do estado, tag e resumo quebrado em tantas
/// linhas quanto precisar.</summary>
public sealed class ReportBanner : Control
{
    public ReportTone Tone { get; set; }
    public string Tag { get; set; } = "";
    public string Summary { get; set; } = "";

    public ReportBanner() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                                      ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

    /// <summary>Altura pedida com o texto já quebrado em `width`.</summary>
    public int MeasureHeight(int width)
    {
        using Font f = new(Theme.Family, 9.5f);
        // Summary starts at y=82 and gets 18px below it. It is measured at width-48 to match the
        // 24px side margins OnPaint uses. If the summary measures 34px, the banner asks for 134px,
        // and OnPaint's summary box (Height-90) is then 44px.
        return 82 + ReportPaint.Height(Summary, f, width - 48) + 18;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        // This one tone color drives the border blend, the icon disc, the heading and the tag
        // pill.
        Color c = ReportPaint.ToneColor(Tone);

        ReportPaint.Card(g, new Rectangle(0, 0, Width, Height), Theme.Mix(Theme.Border, c, 0.7f));

        // ícone de estado num disco tonificado
        using (SolidBrush b = new(Theme.Mix(Theme.Surface, c, 0.9f))) g.FillEllipse(b, 20, 18, 22, 22);
        // Only Ready gets a check icon; every other tone shows the alert icon.
        Icons.Draw(g, Tone == ReportTone.Ready ? "check" : "alert", new RectangleF(24, 22, 14, 14), Theme.Background, 1.8f);

        using Font eyebrow = new(Theme.Family, 11.5f, FontStyle.Bold);
        using Font tagF = new("Consolas", 9f, FontStyle.Bold);
        using Font sumF = new(Theme.Family, 9.5f);
        TextRenderer.DrawText(g, "Resumo da Sessão", eyebrow, new Rectangle(52, 18, 300, 24), c,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);

        // tag em pílula
        int tw = TextRenderer.MeasureText(g, Tag, tagF, new Size(600, 20), TextFormatFlags.NoPadding).Width;
        // The pill is the tag's width plus 8px on each side. It spans y 50–72, just above the
        // summary at 82.
        Rectangle pill = new(24, 50, tw + 16, 22);
        using (GraphicsPath p = UiDrawing.RoundedPath(pill, 5f))
        using (SolidBrush fill = new(Theme.Mix(Theme.Surface, c, 0.16f)))
        { g.FillPath(fill, p); using Pen border = new(Theme.Mix(Theme.Border, c, 0.6f)); g.DrawPath(border, p); }
        TextRenderer.DrawText(g, Tag, tagF, pill, c, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // o resumo quebra em quantas linhas precisar — a altura do Control segue (MeasureHeight)
        ReportPaint.Wrap(g, Summary, sumF, Theme.Text, new Rectangle(24, 82, Width - 48, Height - 90));
    }
}

/// <summary>Grade 2×3 de médias da sessão (CPU/GPU/RAM sempre; VRAM/SSD quando existem).</summary>
public sealed class ReportStatsCard : Control
{
    public static readonly Color Teal = Color.FromArgb(45, 212, 191);
    public static readonly Color Rose = Color.FromArgb(244, 114, 182);

    public string Fps { get; set; } = "—";
    public string Cpu { get; set; } = "—";
    public string Gpu { get; set; } = "—";
    public string Ram { get; set; } = "—";
    public string Vram { get; set; } = "—";
    public string Disk { get; set; } = "—";
    public string Bottleneck { get; set; } = "";

    /// <summary>
    /// Four tiles are always present. VRAM and SSD are appended only when their value differs from
    /// the "—" placeholder, so there are 4 to 6 tiles, and list order decides the grid position.
    /// </summary>
    private (string label, string value, Color color)[] Tiles()
    {
        List<(string, string, Color)> t = new()
        {
            ("Méd. FPS", Fps, Theme.Text),
            ("Méd. CPU", Cpu, ReportPaint.Cyan),
            ("Méd. GPU", Gpu, ReportPaint.Purple),
            ("Méd. RAM", Ram, ReportPaint.Amber)
        };
        if (Vram != "—") t.Add(("Méd. VRAM", Vram, Teal));
        if (Disk != "—") t.Add(("Méd. SSD", Disk, Rose));
        return t.ToArray();
    }

    /// <summary>Altura natural dos cards (grade 2×N + explicação do gargalo).</summary>
    public int WantedHeight => 46 + (Tiles().Length + 1) / 2 * 80 + 4 + 60;
    public ReportStatsCard() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                                         ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        ReportPaint.Card(g, new Rectangle(0, 0, Width, Height));

        using Font title = new(Theme.Family, 11f, FontStyle.Bold);
        using Font lblF = new(Theme.Family, 8.5f);
        using Font valF = new(Theme.Family, 19f, FontStyle.Bold);
        TextRenderer.DrawText(g, "Estatísticas", title, new Rectangle(16, 12, Width - 32, 22),
            Theme.Text, TextFormatFlags.NoPadding);

        (string label, string value, Color color)[] t = Tiles();
        // Two columns share the width after 16px side margins and a 10px gutter; a 400px-wide card
        // gives colW 184. Tiles are 70px tall with 10px between rows, an 80px pitch.
        int colW = (Width - 32 - 10) / 2, rowH = 70;
        for (int i = 0; i < t.Length; i++)
        {
            // Even indexes go in the left column and odd ones on the right, with row i/2, so a
            // fifth tile sits alone at the left of row 3.
            int col = i % 2, row = i / 2;
            Rectangle r = new(16 + col * (colW + 10), 46 + row * (rowH + 10), colW, rowH);
            using (GraphicsPath p = UiDrawing.RoundedPath(r, 10f))
            using (SolidBrush fill = new(Theme.Background))
            { g.FillPath(fill, p); using Pen border = new(Theme.Border); g.DrawPath(border, p); }
            TextRenderer.DrawText(g, t[i].label, lblF, new Rectangle(r.X + 12, r.Y + 8, r.Width - 16, 16),
                Theme.TextMuted, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, t[i].value, valF, new Rectangle(r.X + 12, r.Y + 28, r.Width - 16, 34),
                t[i].color, TextFormatFlags.NoPadding);
        }

        // This repeats the grid part of WantedHeight. For 5 tiles, (5+1)/2 = 3 rows, giving
        // 46+240+4 = 290; WantedHeight adds 60px for the bottleneck text, for 350.
        int gridBottom = 46 + ((t.Length + 1) / 2) * (rowH + 10) + 4;
        // The bottleneck line is drawn only when there is text. It wraps into whatever height
        // remains under the grid, minus an 8px bottom margin.
        if (Bottleneck.Length > 0)
        {
            Icons.Draw(g, "compare", new RectangleF(18, gridBottom + 2, 16, 16), Theme.StatusWarning, 1.4f);
            ReportPaint.Wrap(g, Bottleneck, lblF, Theme.Text,
                new Rectangle(42, gridBottom, Width - 58, Height - gridBottom - 8));
        }
    }
}

/// <summary>Card de linhas "Resumo Completo": rótulo à esquerda, valor à direita.</summary>
public sealed class ReportRowsCard : Control
{
    public string Heading { get; set; } = "Resumo Completo";
    public List<ReportRow> Rows { get; } = new();

    public ReportRowsCard() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                                        ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

    /// <summary>Altura natural (cabeçalho + cada linha de 28px).</summary>
    public int WantedHeight => 54 + Rows.Count * 28 + 12;

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        ReportPaint.Card(g, new Rectangle(0, 0, Width, Height));

        using Font title = new(Theme.Family, 11f, FontStyle.Bold);
        using Font lblF = new(Theme.Family, 9.5f);
        using Font valF = new(Theme.Family, 9.5f, FontStyle.Bold);
        TextRenderer.DrawText(g, Heading, title, new Rectangle(18, 14, Width - 36, 22),
            Theme.Text, TextFormatFlags.NoPadding);

        // Rows start at 48 with a 28px pitch; WantedHeight (54 + 28 per row + 12) leaves room
        // below the last divider.
        int y = 48;
        using Pen divider = new(Color.FromArgb(34, 255, 255, 255));
        foreach (ReportRow row in Rows)
        {
            // The label gets the left half. The value box runs from Width/2-10 to about Width-18,
            // right-aligned with an ellipsis, so long values are cut off on the left side of the
            // box area rather than pushing past the card edge.
            TextRenderer.DrawText(g, row.Label, lblF, new Rectangle(18, y, Width / 2, 24),
                Theme.TextMuted, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, row.Value, valF, new Rectangle(Width / 2 - 10, y, Width / 2 - 8, 24),
                Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            y += 28;
            // A faint divider goes 2px above the next row's top, after every row including the
            // last one.
            g.DrawLine(divider, 18, y - 2, Width - 18, y - 2);
        }
    }
}

/// <summary>Card "Histórico de Alertas": cada alerta em 2 linhas (título + descrição,
/// que quebra).</summary>
public sealed class ReportAlertsCard : Control
{
    public List<SessionAlertRecord> Alerts { get; } = new();

    public string EmptyText => "Nenhum alerta durante a partida.";
    public ReportAlertsCard() => SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                                          ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

    /// <summary>
    /// Converts seconds to m:ss, truncating fractions and never rolling into hours: 3725.9 becomes
    /// "62:05".
    /// </summary>
    public static string At(double seconds) => $"{(int)seconds / 60}:{(int)seconds % 60:00}";

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        ReportPaint.Card(g, new Rectangle(0, 0, Width, Height));

        using Font title = new(Theme.Family, 11f, FontStyle.Bold);
        using Font msgF = new(Theme.Family, 9.5f, FontStyle.Bold);
        using Font descF = new(Theme.Family, 8.5f);
        TextRenderer.DrawText(g, "Histórico de Alertas", title, new Rectangle(16, 12, Width - 32, 22),
            Theme.Text, TextFormatFlags.NoPadding);

        // With no alerts, only the muted empty message is drawn under the title.
        if (Alerts.Count == 0)
        {
            TextRenderer.DrawText(g, EmptyText, descF, new Rectangle(16, 48, Width - 32, 20),
                Theme.TextMuted, TextFormatFlags.NoPadding);
            return;
        }

        int y = 46;
        int shown = 0;
        foreach (SessionAlertRecord a in Alerts)
        {
            // Each alert takes a 26px title band plus its wrapped description, capped at 30px,
            // plus 8px spacing. A description measuring 45px is capped at 30, making the row 64px.
            int titleH = 26;
            int maxDesc = 30;
            int descH = Math.Min(maxDesc, ReportPaint.Height(a.Message, descF, Width - 56));
            int rowH = titleH + descH + 8;
            // Rows stop once one would cross Height-24. That bottom 24px is kept for a count of
            // the alerts not drawn; with 5 alerts and 3 shown it reads "+2 alertas".
            if (y + rowH > Height - 24 && shown < Alerts.Count)
            {
                TextRenderer.DrawText(g, $"+{Alerts.Count - shown} alertas", descF,
                    new Rectangle(16, Height - 24, Width - 32, 18), Theme.TextMuted, TextFormatFlags.NoPadding);
                break;
            }

            // Level 2 or higher is danger, exactly 1 is warning, and anything lower uses the muted
            // color.
            Color tone = a.Level >= 2 ? Theme.StatusDanger : a.Level == 1 ? Theme.StatusWarning : Theme.TextMuted;
            using (SolidBrush dot = new(tone)) g.FillEllipse(dot, 18, y + 6, 8, 8);

            // The title leaves 64px at the right for the timestamp, which is right-aligned in a
            // 46px box.
            TextRenderer.DrawText(g, a.Title, msgF, new Rectangle(34, y, Width - 34 - 64, 20),
                Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, At(a.AtSeconds), descF, new Rectangle(Width - 62, y + 2, 46, 16),
                Theme.TextMuted, TextFormatFlags.NoPadding | TextFormatFlags.Right);
            // The message box is given the capped descH, so longer descriptions are cut to that
            // height with an ellipsis instead of running into the next alert.
            ReportPaint.Wrap(g, a.Message, descF, Theme.TextMuted, new Rectangle(34, y + 22, Width - 56, descH));

            y += rowH;
            shown++;
        }
    }
}
