/*
 * Paints a clickable card row with a round icon badge, a title and subtitle, and a right chevron.
 * Hover or keyboard focus changes the card colour, and Enter or Space raise Click just like a
 * mouse click. TextFits measures against the same text-column width that OnPaint draws into, so
 * callers can find out whether the text would be cut off. When Done is set, the icon is replaced
 * by a check mark on an accent-tinted badge.
 */
namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// One row of the Home "Atalhos" card:
/// icon badge, bold title, muted subtitle, chevron; the whole row navigates.
///
/// Owner-drawn like every other pack control, so keyboard support is explicit:
/// it is a focusable control with a
/// push-button accessible role, and Enter/Space activate it.
/// </summary>
public sealed class ShortcutRow : Control
{
    private readonly Font _title = new(Theme.Family, 10f, FontStyle.Bold);
    private readonly Font _sub = new(Theme.Family, 8.5f, FontStyle.Regular);
    private string _subText = "";
    private bool _hover;
    private bool _done;

    public string IconKey { get; set; } = "optimize";

    /// <summary>
    /// The heading lives in Control.Text, so TextFits and OnPaint both read it through Text.
    /// </summary>
    public string Heading { get => Text; set { Text = value; Invalidate(); } }
    public string SubText { get => _subText; set { _subText = value; Invalidate(); } }
    public bool Done
    {
        get => _done;
        set { _done = value; Invalidate(); }
    }

    public ShortcutRow()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable
            | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        Height = 56;
        BackColor = Theme.Surface;
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    /// <summary>Whether title + subtitle fit the row's text column at the
    /// current width.</summary>
    public bool TextFits()
    {
        // Reserves 76px on the left and 40px on the right: a 300px row leaves a 184px text column.
        // This must stay equal to the width used in OnPaint, or the answer will not match what is
        // drawn.
        int textW = Width - 76 - 40;
        bool title = TextRenderer.MeasureText(Text, _title, new Size(textW, 100),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width <= textW;
        bool sub = TextRenderer.MeasureText(_subText, _sub, new Size(textW, 100),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width <= textW;
        return title && sub;
    }

    /// <summary>
    /// Marking Enter and Space as input keys lets them reach OnKeyDown instead of being handled as
    /// dialog navigation keys.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            // Routing through OnClick means handlers attached to Click run for keyboard activation
            // too.
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Focus changes the card fill in OnPaint, so gaining or losing it must trigger a repaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clear over the real parent surface so rounded corners blend.
        g.Clear(Parent?.BackColor ?? Theme.Surface);

        // The half-pixel offset and the one-pixel shrink keep the anti-aliased rounded edge inside
        // the control.
        using (var card = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12))
        using (var fill = new SolidBrush(_hover || Focused ? Theme.SurfaceHover : Theme.Mix(Theme.Surface, Theme.Background, 0.35f)))
            g.FillPath(fill, card);

        // A 36px badge at y=10 is vertically centred in the default 56px height, and the 18px icon
        // inset by 9 sits centred inside it.
        var badge = new Rectangle(14, 10, 36, 36);
        using (var bg = new SolidBrush(_done ? Theme.Mix(Theme.Surface, Theme.Accent, 0.22f) : Theme.IconBadge))
            g.FillEllipse(bg, badge);
        Icons.Draw(g, _done ? "check" : IconKey,
            new RectangleF(badge.X + 9, badge.Y + 9, 18, 18), _done ? Theme.Accent : Theme.Text, 1.6f);

        int textW = Width - 76 - 40;
        // Text starts at x=62, to the right of the badge, with the title on top at y=9 and the
        // subtitle at y=30.
        TextRenderer.DrawText(g, Text, _title, new Rectangle(62, 9, textW, 20), Theme.Text,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _subText, _sub, new Rectangle(62, 30, textW, 18), Theme.TextMuted,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

        using var chev = new Pen(Theme.TextMuted, 1.6f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // Draws a right-pointing chevron 6px wide and 10px tall, its tip 20px from the right edge
        // at mid-height.
        g.DrawLines(chev, new[]
        {
            new PointF(Width - 26, Height / 2f - 5),
            new PointF(Width - 20, Height / 2f),
            new PointF(Width - 26, Height / 2f + 5),
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _title.Dispose();
            _sub.Dispose();
        }
        base.Dispose(disposing);
    }
}
