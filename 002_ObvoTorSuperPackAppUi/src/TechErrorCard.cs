/*
 * Draws the Windows error-log report card: a title row with a check button, a coloured headline, a
 * muted sub-text, up to two sections of grouped error events and a list of advice. Callers put the
 * card into one of three states through SetIdle, SetStatus or Show. Each of these first empties
 * the lists, then fills the public properties, then calls Relayout, which moves the button,
 * repaints and raises ContentChanged. Flow holds the only layout logic: OnPaint runs it with a
 * Graphics to draw, and HeightFor runs it with null to measure, so the measured height and the
 * painted content come from the same steps.
 */
using System.Globalization;
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// The "Relatório de erros do Windows" plate – one plain-language report on
/// the page of what the Windows error log holds.
/// </summary>
public sealed class TechErrorCard : Control
{
    /// <summary>
    /// The "/" in the date patterns used by When is the culture's date separator, so this culture
    /// fixes how it prints.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The card owns these fonts and releases them in Dispose.
    /// </summary>
    private readonly Font _title = new(Theme.Family, 11f, FontStyle.Bold);
    private readonly Font _head = new(Theme.Family, 10f, FontStyle.Bold);
    private readonly Font _name = new(Theme.Family, 9.5f, FontStyle.Bold);
    private readonly Font _body = new(Theme.Family, 9f);
    private readonly Font _small = new(Theme.Family, 8.5f);

    public ModernButton CheckButton { get; }
    /// <summary>
    /// Raised when CheckButton is clicked; the card only forwards the click and leaves running the
    /// check to the host.
    /// </summary>
    public event Action? CheckClicked;

    /// <summary>Asks the host page to take the new height on layout.</summary>
    public event Action? ContentChanged;

    public string Headline { get; private set; } = "";
    public string Sub { get; private set; } = "";
    public TechVerdict Level { get; private set; }
    /// <summary>
    /// While Idle is true, LevelColor is grey whatever Level holds.
    /// </summary>
    public bool Idle { get; private set; } = true;

    /// <summary>
    /// Current, Earlier and Advice are emptied by Clear and refilled only by Show; the other state
    /// setters leave them empty.
    /// </summary>
    public List<TechErrorGroup> Current { get; } = new();
    public string CurrentHeading { get; private set; } = "";
    public List<TechErrorGroup> Earlier { get; } = new();
    public string EarlierHeading { get; private set; } = "";
    public List<string> Advice { get; } = new();

    /// <summary>
    /// Each section draws at most this many groups and adds a one-line count of the rest.
    /// </summary>
    private const int MaxGroupsPerSection = 6;

    public TechErrorCard()
    {
        // With UserPaint and double buffering the card draws itself without flicker, and
        // ResizeRedraw repaints on width changes because the text wraps to the width.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

        CheckButton = new ModernButton
        {
            Text = "Verificar erros do Windows",
            Name = "tech-wincheck",
            Radius = 10,
            Size = new Size(210, 32),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9f, FontStyle.Bold),
            FillColor = Theme.ButtonFill,
            HoverColor = Theme.ButtonHover,
            BorderColor = Theme.Border,
            ForeColor = Theme.Text,
        };
        // The lambda drops the sender and event args and raises the card's own parameterless
        // event.
        CheckButton.Click += (_, _) => CheckClicked?.Invoke();
        Controls.Add(CheckButton);

        // A new card starts in the not-yet-checked state, so it has a headline and sub-text before
        // any report arrives.
        SetIdle();
    }

    public void SetIdle()
    {
        Clear();
        Idle = true;
        Headline = "Ainda não verificado.";
        Sub = "Durante cada teste o SuperPack olha o registro de erros do "
            + "Windows (erro de hardware do processador, tela azul, reinício "
            + "inesperado e placa de vídeo que travou) e explica o que achar, "
            + $"em palavras simples. Dá para verificar agora também: o botão "
            + $"olha os últimos {7} dias.";
        Relayout();
    }

    public void SetStatus(string headline, TechVerdict? level = null, string sub = "")
    {
        Clear();
        // A null level means no verdict yet, so the card counts as idle; Level then takes the enum
        // default, but LevelColor ignores it while Idle is set.
        Idle = level is null;
        Level = level.GetValueOrDefault();
        Headline = headline;
        Sub = sub;
        Relayout();
    }

    public void Show(TechErrorReport r, string sub)
    {
        Clear();
        Idle = false;
        Level = r.Verdict;
        Headline = r.Headline;
        Sub = sub;
        // A section is filled only when the report has events for it; the displayed groups come
        // from GroupsIn and GroupsBefore, not from the raw event lists.
        if (r.InWindow.Count > 0)
        {
            CurrentHeading = "O que o Windows registrou";
            Current.AddRange(r.GroupsIn());
        }
        if (r.Before.Count > 0)
        {
            // The "before that" wording is used when a current section sits above, or when the
            // window from From to To is under two days. Otherwise the plain "last 7 days" heading
            // is used: a three-day window with no events in it gets the plain heading, while a
            // one-hour window gets "Antes disso".
            EarlierHeading = r.InWindow.Count > 0 || r.To - r.From < TimeSpan.FromDays(2)
                ? $"Antes disso, nos últimos {7} dias"
                : $"Nos últimos {7} dias";
            Earlier.AddRange(r.GroupsBefore());
        }
        Advice.AddRange(r.Advice);
        Relayout();
    }

    /// <summary>
    /// Headline, Sub, Level and Idle are not reset here; each caller sets all four itself after
    /// calling Clear.
    /// </summary>
    private void Clear()
    {
        Current.Clear();
        Earlier.Clear();
        Advice.Clear();
        CurrentHeading = EarlierHeading = "";
    }

    /// <summary>
    /// Order matters: the button is placed and the card invalidated before ContentChanged, so a
    /// host that calls HeightFor in its handler measures the new content.
    /// </summary>
    private void Relayout()
    {
        OnResize(EventArgs.Empty);
        Invalidate();
        ContentChanged?.Invoke();
    }

    protected override void OnResize(EventArgs e)
    {
        // The button is right-aligned with an 18 px margin and clamped at x = 18. At width 200
        // with the 210 px button, 200 − 18 − 210 = −28, so it sits at 18 instead of off the left
        // edge.
        CheckButton.Location = new Point(
            Math.Max(18, Width - 18 - CheckButton.Width), 11);
        base.OnResize(e);
    }

    /// <summary>
    /// Problem maps to danger, Attention to warning, and any other verdict to OK.
    /// </summary>
    private Color LevelColor => Idle
        ? Theme.TextMuted
        : Level switch
        {
            TechVerdict.Problem => Theme.StatusDanger,
            TechVerdict.Attention => Theme.StatusWarning,
            _ => Theme.StatusOk,
        };

    /// <summary>The height the report needs at `width`, for the host page.</summary>
    public int HeightFor(int width) => Flow(null, width);

    /// <summary>
    /// One event shows "dd/MM HH:mm". A run on a single day shows the start and only the end time,
    /// as "03/05 10:00 → 14:30". A run spanning days shows only the two dates, as "03/05 → 05/05".
    /// </summary>
    private static string When(TechErrorGroup g)
    {
        if (g.Count <= 1) return g.First.ToString("dd/MM HH:mm", Br);
        return g.First.Date == g.Last.Date
            ? $"{g.First.ToString("dd/MM HH:mm", Br)} → {g.Last.ToString("HH:mm", Br)}"
            : $"{g.First.ToString("dd/MM", Br)} → {g.Last.ToString("dd/MM", Br)}";
    }

    /// <summary>Paints the report, or – with no graphics – only measures it.</summary>
    private int Flow(Graphics? g, int width)
    {
        // Content width leaves 18 px on each side but never falls below 200. Drawing starts at y =
        // 52, below the title row and the button, which is 32 px tall at y = 11.
        int inner = Math.Max(200, width - 36);
        int y = 52;

        // The title rectangle stops 12 px short of the button and ends in an ellipsis, so a narrow
        // card never draws text under it.
        if (g is not null)
            TextRenderer.DrawText(g, "Relatório de erros do Windows", _title,
                new Rectangle(18, 16, Math.Max(100, width - 36 - CheckButton.Width - 12), 24),
                Theme.Text,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);

        // Heights are measured on both passes and only the drawing depends on g, so measuring and
        // painting advance y by the same amounts.
        if (Headline.Length > 0)
        {
            // The headline is indented to x = 36 to make room for the 10 px level dot, which is
            // why it wraps at inner − 20.
            int h = ReportPaint.Height(Headline, _head, inner - 20);
            if (g is not null)
            {
                using var dot = new SolidBrush(LevelColor);
                g.FillEllipse(dot, 18, y + 5, 10, 10);
                ReportPaint.Wrap(g, Headline, _head, LevelColor,
                    new Rectangle(36, y, inner - 20, h));
            }
            y += h + 6;
        }

        if (Sub.Length > 0)
        {
            int h = ReportPaint.Height(Sub, _small, inner);
            if (g is not null)
                ReportPaint.Wrap(g, Sub, _small, Theme.TextMuted,
                    new Rectangle(18, y, inner, h));
            y += h + 8;
        }

        // Each Section call returns the y below what it laid out; an empty section returns y
        // unchanged.
        y = Section(g, width, y, CurrentHeading, Current);
        y = Section(g, width, y, EarlierHeading, Earlier);

        if (Advice.Count > 0)
        {
            // The advice block is set off by a faint white rule (alpha 34), with 4 px above it and
            // 10 px below it.
            y += 4;
            if (g is not null)
            {
                using var line = new Pen(Color.FromArgb(34, 255, 255, 255));
                g.DrawLine(line, 18, y, width - 18, y);
            }
            y += 10;
            foreach (string a in Advice)
            {
                int h = ReportPaint.Height(a, _body, inner - 16);
                if (g is not null)
                {
                    using (var dot = new SolidBrush(Theme.TextMuted))
                        g.FillEllipse(dot, 20, y + 6, 4, 4);
                    ReportPaint.Wrap(g, a, _body, Theme.Text,
                        new Rectangle(34, y, inner - 16, h));
                }
                y += h + 6;
            }
        }

        // The 12 px bottom padding is part of the height that HeightFor reports.
        return y + 12;
    }

    private int Section(Graphics? g, int width, int y, string heading,
        List<TechErrorGroup> groups)
    {
        // An empty group list adds no height, and its heading is skipped even if one is set.
        if (groups.Count == 0) return y;
        int inner = Math.Max(200, width - 36);
        y += 4;

        if (heading.Length > 0)
        {
            if (g is not null)
                TextRenderer.DrawText(g, heading.ToUpperInvariant(), _small,
                    new Rectangle(18, y, inner, 16), Theme.TextMuted,
                    TextFormatFlags.NoPadding);
            y += 22;
        }

        foreach (TechErrorGroup gr in groups.Take(MaxGroupsPerSection))
        {
            // Repeated events get a count suffix, as "  ×3"; a single event gets none.
            string title = gr.Title + (gr.Count > 1 ? $"  ×{gr.Count}" : "");
            // The time column is a fixed 150 px strip aligned to the right edge; the title
            // rectangle is narrowed by the same amount so the two never overlap.
            const int whenWidth = 150;
            int bWidth = inner - 16;
            // The explanation is measured at bWidth and drawn at inner − 16, the same value, so
            // the wrapped height matches the painted text.
            int h = ReportPaint.Height(gr.Explanation, _body, bWidth);

            if (g is not null)
            {
                Color dot = gr.Severity switch
                {
                    TechErrorSeverity.Critical => Theme.StatusDanger,
                    TechErrorSeverity.Warning => Theme.StatusWarning,
                    _ => Theme.TextMuted,
                };
                using (var br = new SolidBrush(dot))
                    g.FillEllipse(br, 18, y + 6, 8, 8);
                TextRenderer.DrawText(g, title, _name,
                    new Rectangle(34, y, inner - 16 - whenWidth, 20), Theme.Text,
                    TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, When(gr), _small,
                    new Rectangle(width - 18 - whenWidth, y + 2, whenWidth, 16),
                    Theme.TextMuted,
                    TextFormatFlags.NoPadding | TextFormatFlags.Right);
                ReportPaint.Wrap(g, gr.Explanation, _body, Theme.TextMuted,
                    new Rectangle(34, y + 22, inner - 16, h));
            }
            // Each row takes a 22 px title line, the explanation height and a 12 px gap.
            y += 22 + h + 12;
        }

        // With 9 groups, 6 are drawn and this line reads "(e mais 3 tipo(s) de aviso)".
        if (groups.Count > MaxGroupsPerSection)
        {
            if (g is not null)
                TextRenderer.DrawText(g,
                    $"(e mais {groups.Count - MaxGroupsPerSection} tipo(s) de aviso)",
                    _small, new Rectangle(34, y, inner - 16, 16), Theme.TextMuted,
                    TextFormatFlags.NoPadding);
            y += 22;
        }
        return y;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The whole client area is cleared to the parent's background (or the theme background
        // when there is no parent) before the card is drawn over it.
        g.Clear(Parent?.BackColor ?? Theme.Background);
        ReportPaint.Card(g, new Rectangle(0, 0, Width, Height));
        // Flow paints at the control's current width; the host sets the height from HeightFor at
        // that width.
        Flow(g, Width);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _title.Dispose();
            _head.Dispose();
            _name.Dispose();
            _body.Dispose();
            _small.Dispose();
        }
        base.Dispose(disposing);
    }
}
