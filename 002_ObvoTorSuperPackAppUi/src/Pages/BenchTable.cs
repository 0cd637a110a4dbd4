/*
 * Paints a before/after benchmark comparison as a rounded card. The card holds a summary count
 * line, a header row, one row per metric with its change coloured by verdict, and then note,
 * warning and setting-change lines. SetComparison stores the data and picks a fallback hint when
 * there are no rows. It then resizes the control to PreferredHeight, repaints and raises
 * PreferredHeightChanged so a container can re-layout. PreferredHeight and OnPaint must advance y
 * by the same amounts, or the last lines get clipped.
 */
using System.Drawing.Drawing2D;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>The before/after grid drawn on screen.</summary>
internal sealed class BenchTable : Control
{
    private const int RowH = 30, HeadH = 40;

    public event EventHandler? PreferredHeightChanged;
    private BenchComparison? _cmp;
    private string? _hint;

    public BenchTable()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        Font = new Font(Theme.Family, 9.5f);
        BackColor = Theme.Surface;
    }

    public BenchComparison? Comparison => _cmp;

    public int PreferredHeight
    {
        get
        {
            // With no comparison or no rows, only the hint is drawn, in a fixed 90 px box.
            if (_cmp is null || _cmp.Rows.Count == 0) return 90;
            int eco = (_cmp.Warnings.Count + _cmp.ConfigChanges.Count) * 24
                + (_cmp.Before.Notes.Count + _cmp.After.Notes.Count) * 24;
            // 16 top margin, RowH summary, HeadH header, RowH per row, 12 px gap plus 24 per note
            // line, then 12 bottom. Example: 5 rows, 1 warning and 1 note give 16+30+40+150+72+12
            // = 320.
            return 16 + RowH + HeadH + _cmp.Rows.Count * RowH + (eco > 0 ? eco + 24 : 0) + 12;
        }
    }

    public void SetComparison(BenchComparison? cmp, string? hint)
    {
        _cmp = cmp;
        // An explicit hint wins. A null comparison without a hint leaves _hint null, and the empty
        // string is painted.
        _hint = hint ?? (cmp is not null && cmp.Rows.Count == 0
            ? "Nada em comum para comparar. Meça o PC (ou o FPS do mesmo jogo) dos dois lados."
            : null);
        Height = PreferredHeight;
        Invalidate();
        PreferredHeightChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing with the parent's colour makes the corners outside the rounded path blend in.
        g.Clear(Parent?.BackColor ?? Theme.Background);
        // Half-pixel offsets put the 1 px border on pixel centres.
        using (var p = UiDrawing.RoundedPath(new RectangleF(.5f, .5f, Width - 1, Height - 1), 14))
        using (var b = new SolidBrush(Theme.Surface))
        using (var pen = new Pen(Theme.Border))
        { g.FillPath(b, p); g.DrawPath(pen, p); }

        if (_cmp is null || _cmp.Rows.Count == 0)
        {
            TextRenderer.DrawText(g, _hint ?? "", Font, new Rectangle(16, 0, Width - 32, Height),
                Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }

        int left = 18, col = Width - 2 * left;
        // The last column takes the rounding remainder. Example: Width 600 gives col 564, split
        // 236/107/107/114.
        int w0 = (int)(col * 0.42), w1 = (int)(col * 0.19), w2 = (int)(col * 0.19), w3 = col - w0 - w1 - w2;
        int y = 16;
        using var headFont = new Font(Theme.Family, 9.5f, FontStyle.Bold);
        using var small = new Font(Theme.Family, 8, FontStyle.Bold);

        string summary = $"{_cmp.BetterCount} melhoraram · {_cmp.WorseCount} pioraram · "
                         + $"{_cmp.Rows.Count - _cmp.BetterCount - _cmp.WorseCount} sem mudança relevante";
        TextRenderer.DrawText(g, summary, headFont, new Rectangle(left, y, col, 24), Theme.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        y += RowH;

        // head and cell capture y, so each draws at the current y when it is called.
        void head(string t, Font f, Color c, int x, int cw, TextFormatFlags align, int h)
            => TextRenderer.DrawText(g, t, f, new Rectangle(x, y, cw, h), c,
                align | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

        head("MEDIDA", small, Theme.TextMuted, left, w0, TextFormatFlags.Left, HeadH);
        head("ANTES", small, Theme.TextMuted, left + w0, w1, TextFormatFlags.Right, HeadH);
        head("DEPOIS", small, Theme.TextMuted, left + w0 + w1, w2, TextFormatFlags.Right, HeadH);
        head("VARIAÇÃO", small, Theme.TextMuted, left + w0 + w1 + w2, w3, TextFormatFlags.Right, HeadH);
        y += HeadH;

        using var rule = new Pen(Theme.Border);
        foreach (var r in _cmp.Rows)
        {
            g.DrawLine(rule, left, y, left + col, y);
            Color vc = r.Verdict switch
            {
                BenchVerdict.Better => Theme.Accent,
                BenchVerdict.Worse => Color.FromArgb(0xFF, 0x6B, 0x6B),
                _ => Theme.TextMuted,
            };
            void cell(string t, Font f, Color c, int x, int cw, TextFormatFlags a)
                => TextRenderer.DrawText(g, t, f, new Rectangle(x, y, cw, RowH), c,
                    a | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            cell(r.Metric.Label, Font, Theme.Text, left, w0, TextFormatFlags.Left);
            cell(r.Metric.Format(r.Before), Font, Theme.TextMuted, left + w0, w1, TextFormatFlags.Right);
            cell(r.Metric.Format(r.After), Font, Theme.Text, left + w0 + w1, w2, TextFormatFlags.Right);
            cell(BenchReport.DeltaText(r), headFont, vc, left + w0 + w1 + w2, w3, TextFormatFlags.Right);
            y += RowH;
        }

        // This condition matches the note term in PreferredHeight, so the 12 px gap appears only
        // when the height reserved it.
        if (_cmp.Warnings.Count + _cmp.ConfigChanges.Count + _cmp.Before.Notes.Count + _cmp.After.Notes.Count > 0)
        {
            y += 12;
            // Before notes, after notes and warnings share the warning colour and icon, in that
            // order. Setting changes follow in muted text.
            foreach (var note in _cmp.Before.Notes.Select(x => "Antes: " + x)
                     .Concat(_cmp.After.Notes.Select(x => "Depois: " + x))
                     .Concat(_cmp.Warnings))
            {
                DrawNoteLine(g, Font, Theme.StatusWarning, left, y, col, "⚠ " + note);
                y += 24;
            }
            foreach (var c in _cmp.ConfigChanges)
            {
                DrawNoteLine(g, Font, Theme.TextMuted, left, y, col, "Ajuste mudou — " + c.Name + ": " + c.Before + " → " + c.After);
                y += 24;
            }
        }
    }

    /// <summary>
    /// Each note is clipped to one 24 px line with an ellipsis, so long text cannot push past the
    /// height reserved for it.
    /// </summary>
    private static void DrawNoteLine(Graphics g, Font f, Color c, int x, int y, int cw, string t)
        => TextRenderer.DrawText(g, t, f, new Rectangle(x, y, cw, 24), c,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
}
