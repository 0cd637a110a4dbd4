/*
 * Shows a titled horizontal row of PosterCards. Cards sit side by side in a strip panel inside a
 * viewport panel, and scrolling moves the strip left by _offset. The offset is always clamped
 * between 0 and the strip width minus the viewport width. One mouse-wheel notch over the viewport
 * or any card scrolls one card step, and each header arrow scrolls two. SetCards disposes the
 * previous cards, lays out the new ones and resets the scroll position.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Fileira horizontal de PosterCards com setinhas. Os cards vivem num strip que desliza
/// dentro de um viewport; rola pelas setas ou pela roda do mouse.
/// </summary>
public sealed class PosterRow : Control
{
    /// <summary>
    /// The viewport starts below this band; the title and both arrows are drawn inside it.
    /// </summary>
    private const int HeaderH = 44;
    /// <summary>
    /// Space between cards; with the card width it gives a step of 182 px.
    /// </summary>
    private const int Gap = 14;

    private readonly Font _title = new(Theme.Family, 14f, FontStyle.Bold);
    private readonly Panel _viewport = new() { BackColor = Theme.Background };
    private readonly Panel _strip = new() { BackColor = Theme.Background };
    /// <summary>
    /// How far the strip is shifted left, in pixels; kept within 0 to MaxOffset.
    /// </summary>
    private int _offset;
    private bool _hoverLeft, _hoverRight;

    public string RowTitle { get; set; } = "";
    public string EmptyText { get; set; } = "";
    /// <summary>Os cards atuais (na ordem em que estão no strip).</summary>
    public IReadOnlyList<PosterCard> Cards => _strip.Controls.OfType<PosterCard>().ToList();
    public int Offset => _offset;

    public PosterRow()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint, true);
        // Header plus one card plus 10 px; the viewport itself uses card height + 6.
        Height = HeaderH + PosterCard.CardH + 10;
        _viewport.Controls.Add(_strip);
        Controls.Add(_viewport);
        // Wheel up (positive delta) scrolls left and wheel down scrolls right, one card per event
        // whatever the delta size.
        _viewport.MouseWheel += (_, e) => ScrollBy(e.Delta > 0 ? -1 : 1);
        // A resize changes the viewport width, so the layout runs again and re-clamps the offset.
        Resize += (_, _) => LayoutRow();
    }

    public void SetCards(IEnumerable<PosterCard> cards)
    {
        // The children are snapshotted with ToList before removal; removed cards are disposed and
        // cannot be reused afterwards.
        foreach (var old in _strip.Controls.Cast<Control>().ToList())
        {
            _strip.Controls.Remove(old);
            old.Dispose();
        }
        var x = 0;
        foreach (var card in cards)
        {
            card.Location = new Point(x, 0);
            // Each card forwards its own wheel events, so scrolling works when a card, not the
            // viewport, receives them.
            card.MouseWheel += (_, e) => ScrollBy(e.Delta > 0 ? -1 : 1);
            _strip.Controls.Add(card);
            x += PosterCard.CardW + Gap;
        }
        // The strip ends at the last card's right edge: three cards give 3×168 + 2×14 = 532, and
        // no cards give 0.
        _strip.Width = Math.Max(0, x - Gap);
        _offset = 0;
        LayoutRow();
    }

    private int Step => PosterCard.CardW + Gap;
    /// <summary>
    /// Strip 532 in a 400 px viewport gives 132; a strip narrower than the viewport gives 0, so
    /// scrolling is disabled.
    /// </summary>
    private int MaxOffset => Math.Max(0, _strip.Width - _viewport.Width);

    public bool CanScrollLeft => _offset > 0;
    public bool CanScrollRight => _offset < MaxOffset;

    public void ScrollBy(int cards)
    {
        // The last step can be partial: from 0, ScrollBy(2) asks for 364 but stops at a MaxOffset
        // of 132.
        _offset = Math.Clamp(_offset + cards * Step, 0, MaxOffset);
        LayoutRow();
    }

    private void LayoutRow()
    {
        // The viewport spans the full width below the header.
        _viewport.SetBounds(0, HeaderH, Math.Max(0, Width), PosterCard.CardH + 6);
        _strip.SetBounds(-_offset, 0, _strip.Width, PosterCard.CardH + 6);
        // Widening the row shrinks MaxOffset, so an offset that was valid before is pulled back
        // here.
        if (_offset > MaxOffset) { _offset = MaxOffset; _strip.Left = -_offset; }
        Invalidate();
    }

    /// <summary>
    /// The two 32×32 arrows sit at the right end of the header, 6 px apart.
    /// </summary>
    private Rectangle LeftArrow => new(Width - 76, 6, 32, 32);
    private Rectangle RightArrow => new(Width - 38, 6, 32, 32);

    /// <summary>
    /// Performs the same two-card scroll as clicking an arrow.
    /// </summary>
    public void ClickArrow(bool right)
    {
        if (right) ScrollBy(2); else ScrollBy(-2);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var l = LeftArrow.Contains(e.Location);
        var r = RightArrow.Contains(e.Location);
        // Repaints and swaps the cursor only when the hover state of either arrow changes.
        if (l != _hoverLeft || r != _hoverRight)
        {
            _hoverLeft = l;
            _hoverRight = r;
            Cursor = (l || r) ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _hoverLeft = _hoverRight = false; Cursor = Cursors.Default; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // Clicks on a disabled arrow still call ScrollBy, but the clamp leaves the offset
            // unchanged.
            if (LeftArrow.Contains(e.Location)) ScrollBy(-2);
            else if (RightArrow.Contains(e.Location)) ScrollBy(2);
        }
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        // The title leaves 100 px on the right for the arrows.
        TextRenderer.DrawText(g, RowTitle, _title, new Rectangle(0, 4, Width - 100, 34), Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The enabled flags come from the current offset, so the arrows grey out at either end.
        DrawArrow(g, LeftArrow, false, _hoverLeft, CanScrollLeft);
        DrawArrow(g, RightArrow, true, _hoverRight, CanScrollRight);

        // The placeholder text appears only when the strip has no cards and EmptyText is set.
        if (_strip.Controls.Count == 0 && EmptyText.Length > 0)
            TextRenderer.DrawText(g, EmptyText, Theme.FontBody, new Rectangle(0, HeaderH + 20, Width, 60), Theme.TextMuted,
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak);
    }

    /// <summary>
    /// The sign of d flips the chevron; the hover highlight is applied only when the arrow is
    /// enabled.
    /// </summary>
    private static void DrawArrow(Graphics g, Rectangle r, bool right, bool hot, bool enabled)
    {
        using (var path = UiDrawing.RoundedPath(r, 16))
        using (var b = UiDrawing.CardBrush(path, hot && enabled))
        {
            g.FillPath(b, path);
            using var pen = new Pen(Theme.Border, 1f);
            g.DrawPath(pen, path);
        }
        using var arrow = new Pen(enabled ? Theme.Text : Theme.Track, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, d = right ? 1 : -1;
        g.DrawLines(arrow, new[] { new PointF(cx - 3 * d, cy - 6), new PointF(cx + 3 * d, cy), new PointF(cx - 3 * d, cy + 6) });
    }

    protected override void Dispose(bool disposing)
    {
        // Only the font is released here; the panels and cards are child controls, which base
        // disposal disposes.
        if (disposing) _title.Dispose();
        base.Dispose(disposing);
    }
}
