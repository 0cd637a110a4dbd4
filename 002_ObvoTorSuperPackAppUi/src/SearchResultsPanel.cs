/*
 * Shows search hits as a flat list of header rows and hit rows, with one selected index that both
 * the keyboard (Move, ActivateSelected) and the mouse (hover, click) update. SetResults rebuilds
 * that list and sizes the control to fit it. RowAt and OnPaint walk the same row heights from the
 * same top padding, so the row found under the cursor is the row drawn there. A chosen hit reaches
 * callers only through the Activated event.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using ObvoTor.SuperPack.Core.Search;
namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Dropdown colado embaixo da search box do top bar. Headers de grupo e, em cada linha, ícone + título +
/// subtítulo. Hover e Enter compartilham a mesma seleção.
/// </summary>
public sealed class SearchResultsPanel : Control
{
    /// <summary>
    /// Raised with the hit picked by a left click or by ActivateSelected.
    /// </summary>
    public event Action<SearchHit>? Activated;

    /// <summary>
    /// SetResults sets exactly one of the two fields, so each row is either a hit or a group
    /// header.
    /// </summary>
    private sealed record Row(SearchHit? Hit, string? Header);
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Index into _rows, not into Hits, so it counts header rows too; it is -1 when there is no hit
    /// row.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// Holds the trimmed query that produced no hits, which feeds the empty-state message.
    /// </summary>
    private string _emptyFor = "";
    private const int RowH = 46, HeadH = 28, Pad = 6;

    /// <summary>
    /// Builds a new list from _rows on every read.
    /// </summary>
    public IReadOnlyList<SearchHit> Hits => _rows.Where(r => r.Hit != null).Select(r => r.Hit!).ToList();
    public IReadOnlyList<string> Headers => _rows.Where(r => r.Header != null).Select(r => r.Header!).ToList();
    public SearchHit? Selected => _selected >= 0 && _selected < _rows.Count ? _rows[_selected].Hit : null;
    /// <summary>Texto do estado vazio, ou vazio enquanto não há busca.</summary>
    public string EmptyText => _rows.Count == 0 && _emptyFor.Length > 0 ? "Nada encontrado para \"" + _emptyFor + "\"" : "";

    public SearchResultsPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Visible = false;
        BackColor = Theme.Surface;
    }

    public void SetResults(IReadOnlyList<SearchHit> hits, string query)
    {
        _rows.Clear();
        SearchKind? last = null;
        foreach (var h in hits)
        {
            // A header is added whenever the kind changes from the previous hit, so hits of one
            // kind that are not adjacent in the input get a second header.
            if (last != h.Entry.Kind) { _rows.Add(new(null, GlobalSearch.GroupName(h.Entry.Kind))); last = h.Entry.Kind; }
            _rows.Add(new(h, null));
        }
        _emptyFor = hits.Count == 0 ? query.Trim() : "";
        // Selects the first hit row, skipping the leading header; this is -1 when there are no
        // hits.
        _selected = _rows.FindIndex(r => r.Hit != null);
        // Example: one header and two hits give 6*2 + 28 + 46*2 = 132. An empty list gets 56
        // pixels for its message, and any height is capped at 460.
        int height = _rows.Count == 0 ? 56 : Pad * 2 + _rows.Sum(r => r.Hit != null ? RowH : HeadH);
        Height = Math.Min(height, 460);
        Invalidate();
    }

    /// <summary>Setas pulam os headers e dão a volta nas bordas da lista.</summary>
    public bool Move(int delta)
    {
        var idxs = Enumerable.Range(0, _rows.Count).Where(i => _rows[i].Hit != null).ToList();
        if (idxs.Count == 0) return false;
        // If _selected is not a hit row, IndexOf gives -1 and the step counts from the first hit.
        // Example: with 3 hits, position 0 and delta -1 give pos -1, and ((-1 % 3) + 3) % 3 = 2
        // wraps to the last hit.
        int pos = Math.Max(0, idxs.IndexOf(_selected)) + delta;
        _selected = idxs[((pos % idxs.Count) + idxs.Count) % idxs.Count];
        Invalidate();
        return true;
    }
    public bool ActivateSelected() { if (Selected is not { } h) return false; Activated?.Invoke(h); return true; }

    /// <summary>
    /// Returns -1 for the top padding or for anything below the last row.
    /// </summary>
    private int RowAt(int y)
    {
        int top = Pad;
        for (int i = 0; i < _rows.Count; i++)
        {
            int h = _rows[i].Hit != null ? RowH : HeadH;
            if (y >= top && y < top + h) return i;
            top += h;
        }
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = RowAt(e.Y);
        // Only hit rows take the selection on hover; a header leaves it as it was.
        if (i >= 0 && _rows[i].Hit != null && i != _selected) { _selected = i; Invalidate(); }
        Cursor = i >= 0 && _rows[i].Hit != null ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        int i = RowAt(e.Y);
        // The click moves the selection to the row before raising Activated.
        if (e.Button == MouseButtons.Left && i >= 0 && _rows[i].Hit is { } h) { _selected = i; Activated?.Invoke(h); }
    }

    /// <summary>
    /// The entry's own icon name is used when it is non-empty; otherwise the icon falls back by
    /// kind.
    /// </summary>
    private static string IconFor(SearchEntry e) => e.Icon.Length > 0 ? e.Icon : e.Kind switch
    {
        SearchKind.Tweak => "optimize",
        SearchKind.Boost => "boost",
        SearchKind.Game => "gamepad",
        _ => "home"
    };

    protected override void OnPaint(PaintEventArgs pev)
    {
        var g = pev.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Surface);
        using var pen = new Pen(Theme.Border);
        g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        using var headFont = new Font(Theme.Family, 8.0f, FontStyle.Bold);
        using var nameFont = new Font(Theme.Family, 9.5f, FontStyle.Bold);
        using var subFont = new Font(Theme.Family, 8.5f);

        if (_rows.Count == 0) // estado vazio: centralizado na vertical
        {
            // Before any search has found nothing, the prompt text is shown instead.
            TextRenderer.DrawText(g, EmptyText.Length > 0 ? EmptyText : "Digite para procurar", subFont, new Rectangle(16, 0, Width - 32, Height), Theme.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }

        int top = Pad;
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            if (row.Header is { } head)
            {
                TextRenderer.DrawText(g, head.ToUpperInvariant(), headFont, new Rectangle(14, top + 6, Width - HeadH, 18), Theme.TextMuted, TextFormatFlags.NoPadding);
                top += HeadH;
                continue;
            }
            var hit = row.Hit!;
            // RowH - 2 leaves a 2-pixel gap between the highlights of adjacent rows.
            var rc = new Rectangle(Pad, top, Width - Pad * 2, RowH - 2);
            if (i == _selected)
                using (var path = UiDrawing.RoundedPath(rc, Theme.R(8f))) using (var b = new SolidBrush(Theme.RowActive)) g.FillPath(b, path);
            // The 18-pixel icon is centred vertically in the row, and the selected row draws it in
            // the accent colour.
            Icons.Draw(g, IconFor(hit.Entry), new RectangleF(rc.X + 12, rc.Y + (rc.Height - 18) / 2f, 18, 18), i == _selected ? Theme.Accent : Theme.TextMuted, 1.7f);
            // Title and subtitle start 42 pixels in, past the icon, and are cut with an ellipsis
            // when too long.
            TextRenderer.DrawText(g, hit.Entry.Title, nameFont, new Rectangle(rc.X + 42, rc.Y + 5, rc.Width - 54, 18), Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, hit.Entry.Subtitle, subFont, new Rectangle(rc.X + 42, rc.Y + 23, rc.Width - 54, 16), Theme.TextMuted, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            top += RowH;
        }
    }
}
