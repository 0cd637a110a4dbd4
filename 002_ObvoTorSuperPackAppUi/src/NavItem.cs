namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Sidebar entry. Inside an IHighlightRail it paints the part of the rail's sliding highlight that
/// overlaps it. Otherwise it paints its own slab while Active.
/// </summary>
public sealed class NavItem : Panel
{
    private bool hovered;
    private bool active;          // independent active state, used on the FIXED footer item
    private double _hoverT;        // 0..1 smooth hover progress
    private AnimHandle? _hoverAnim;
    private bool focused;         // keyboard focus is shown like hover

    public string Key { get; set; } = "";
    public string IconKey { get; set; } = "home";
    public bool IconOnly { get; set; }     // collapsed rail: show icon only, centered, no text
    public Color BadgeColor { get; set; } = Color.Empty;   // optional status dot on the icon

    /// <summary>Smooth 0..1 hover progress, exposed so the parent highlight can blend by overlap.</summary>
    public double HoverAmount => _hoverT;

    public bool Active
    {
        get => active;
        set
        {
            // The early return keeps the rail from being notified when the value does not change.
            if (active == value) return;
            active = value;
            (Parent as IHighlightRail)?.ItemActiveChanged(this, value);
            Invalidate();
        }
    }

    public NavItem()
    {
        Height = 42;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint
                | ControlStyles.Selectable,
            true);
    }

    /// <summary>
    /// Enter and Space are declared input keys so they reach OnKeyDown instead of being consumed by
    /// dialog key handling.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            e.Handled = true;
            // Keyboard activation raises the same Click that the mouse does.
            OnClick(EventArgs.Empty);
        }
    }

    private void AnimateHover(double to, int ms)
    {
        // The running animation is cancelled and the new one starts from the current _hoverT, so
        // reversing mid-way does not jump. Leaving at 0.6 animates 0.6 to 0 over 180 ms.
        _hoverAnim?.Cancel();
        double from = _hoverT;
        _hoverAnim = UiAnimator.Run(ms, t =>
        {
            _hoverT = UiAnimator.Lerp(from, to, t);
            // A tick can still arrive after disposal, so repaint only while the control is alive.
            if (!IsDisposed) Invalidate();
        });
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        AnimateHover(1.0, 120);
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = false;
        AnimateHover(focused ? 1.0 : 0.0, 180); // settle back to focus state if still focused
        base.OnMouseLeave(e);
    }

    // Focus mirrors hover, giving keyboard users the same visible feedback mouse users get.
    protected override void OnGotFocus(EventArgs e)
    {
        focused = true;
        AnimateHover(1.0, 120);
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        focused = false;
        AnimateHover(hovered ? 1.0 : 0.0, 180);
        base.OnLostFocus(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hoverAnim?.Cancel();   // stop the hover animation if still running
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Color.Black);

        // Resolve one combined active amount so the highlight, icon and text STOP at the same boundary.
        double hl = 0.0;   // 0..1 visible-overlap coverage used for tinting and text weight
        if (Parent is IHighlightRail rail && Enabled)
        {
            var hlInRail = rail.Highlight;
            if (rail.HighlightAlpha > 0 && hlInRail.Height > 0)
            {
                // measure the overlap of the rail-space highlight with this item's bounds
                float overlapH = RectangleF.Intersect(hlInRail, new RectangleF(Left, Top + 2, Width, Height - 4)).Height;
                // With Height 42 the band is 38px, so a highlight covering 19px of it at alpha 1
                // gives hl 0.5. The divisor never drops below 1, even for tiny heights.
                hl = Math.Clamp(overlapH / Math.Max(1f, Height - 4), 0f, 1f) * rail.HighlightAlpha;
                if (hl > 0.001)
                {
                    // The whole highlight rectangle is passed on, and PaintHighlight clips it to
                    // this item. A slab straddling two items therefore looks like one shape
                    // sliding between them.
                    PaintHighlight(g, hlInRail, rail.HighlightAlpha);
                }
            }
        }
        else if (Enabled && active)
        {
            // Fixed footer keeps its own self-activated slab.
            hl = 1.0;
            PaintHighlight(g, new RectangleF(Left, Top + 2, Width, Height - 4), 1.0f);
        }

        // Hover surface is suppressed where the active highlight owns the surface.
        double hoverPaint = Enabled ? (_hoverT * (1.0 - hl)) : 0.0;
        if (hoverPaint > 0.01)
        {
            using var path = UiDrawing.RoundedPath(new RectangleF(0, 2, Width, Height - 4), Theme.R(10));
            using var hover = new SolidBrush(Color.FromArgb((int)(255 * hoverPaint), Theme.SurfaceHover));
            g.FillPath(hover, path);
        }

        // Icon and label tint by the visible highlight coverage.
        var dimBase = Enabled ? Theme.TextMuted : Color.FromArgb(70, 82, 92);
        var iconColor = Enabled ? Theme.Mix(dimBase, Theme.Accent, (float)hl) : dimBase;
        // Resting text is 82% of the way to Theme.Text. It reaches full Theme.Text on hover or
        // under the highlight.
        var textColor = Enabled
            ? Theme.Mix(Theme.Mix(Theme.Mix(Theme.TextMuted, Theme.Text, 0.82f), Theme.Text, (float)_hoverT), Theme.Text, (float)hl)
            : dimBase;

        // The slide is at most 2px and is zero when fully highlighted.
        float tx = (float)(2.0 * _hoverT * (1.0 - hl)); // micro slide on hover, suppressed under the highlight
        var iconBox = IconOnly
            ? new RectangleF((Width - 22) / 2f, (Height - 22) / 2f, 22f, 22f)
            : new RectangleF(13f + tx, (Height - 24) / 2f, 24f, 24f);
        Icons.Draw(g, IconKey, iconBox, iconColor, 1.7f);

        // status dot on the icon
        if (BadgeColor != Color.Empty)
        {
            using var dot = new SolidBrush(BadgeColor);
            using var ring = new SolidBrush(Theme.Surface);
            // The ring is 10px and the dot is 7px, on the same centre, leaving a 1.5px
            // surface-coloured edge between the dot and the icon.
            g.FillEllipse(ring, iconBox.Right - 7, iconBox.Top - 2, 10, 10);
            g.FillEllipse(dot, iconBox.Right - 5.5f, iconBox.Top - 0.5f, 7, 7);
        }

        if (IconOnly) return;

        // Text starts 48px in, past the icon, and keeps an 8px right margin.
        var textRect = new Rectangle(48 + (int)Math.Round(tx), 0, Width - 48 - 8, Height);
        TextRenderer.DrawText(
            g,
            Text,
            Font,
            textRect,
            textColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }

    private void PaintHighlight(Graphics g, RectangleF hlInRail, float alpha)
    {
        // Translate to this item's local coordinates and clip to its bounds.
        var local = new RectangleF(hlInRail.X - Left, hlInRail.Y - Top, hlInRail.Width, hlInRail.Height);
        // Slivers under 4px are skipped, since the marker alone is 4px wide.
        if (local.Width < 4f || local.Height < 4f) return;

        var state = g.Save();
        g.SetClip(new Rectangle(0, 0, Width, Height));
        using var path = UiDrawing.RoundedPath(local, Theme.R(10));
        // The fill is a faint accent (at most 46 of 255), while the marker below uses full alpha.
        using var fill = new SolidBrush(Color.FromArgb((int)(46 * alpha), Theme.Accent));
        g.FillPath(fill, path);
        // marker width is fixed at 4px regardless of the sliding fill.
        g.SetClip(path, System.Drawing.Drawing2D.CombineMode.Intersect);
        using var rail = new SolidBrush(Color.FromArgb((int)(255 * alpha), Theme.Accent));
        g.FillRectangle(rail, local.X, local.Y, 4f, local.Height);
        g.Restore(state);
    }
}
