/*
 * Renders one HealthItem, fixed at construction, as a card row with a status dot, title, detail,
 * optional point loss and optional button. The row acts as a button only when the item has both
 * Button and Target text. In that case it takes focus, shows a hand cursor, highlights on hover
 * and turns Enter or Space into a Click. Painting lays out from right to left: the button first,
 * then the loss figure, and the title and detail get whatever width remains.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Health;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Critério individual na página Saúde do PC: bolinha + título/descrição + pontos + botão opcional.</summary>
public sealed class HealthDetailRow : Control
{
    private readonly Font _title = new(Theme.Family, 9.8f, FontStyle.Bold);
    private readonly Font _sub = new(Theme.Family, 8.8f);
    private readonly Font _btn = new(Theme.Family, 8.6f, FontStyle.Bold);
    private readonly HealthItem _item;
    private bool _hover;

    public HealthItem Item => _item;
    /// <summary>
    /// An action needs both a non-empty button caption and a non-empty target. If either is empty,
    /// the row is display-only.
    /// </summary>
    public bool HasAction => _item.Button.Length > 0 && _item.Target.Length > 0;

    public HealthDetailRow(HealthItem item)
    {
        _item = item;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Height = 58;
        // Focus, cursor and accessible role are decided once here, because _item is readonly and
        // HasAction cannot change afterwards.
        TabStop = HasAction;
        Cursor = HasAction ? Cursors.Hand : Cursors.Default;
        AccessibleRole = HasAction ? AccessibleRole.PushButton : AccessibleRole.StaticText;
        AccessibleName = item.Title + ". " + item.Detail;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        // Hover is only turned on for actionable rows, so display-only rows never get the hover
        // background.
        _hover = HasAction;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    /// <summary>
    /// Marks Enter and Space as input keys so they reach OnKeyDown instead of being treated as
    /// dialog keys by the form.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (HasAction && (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space))
        {
            // Raises the same Click event a mouse click does, so one Click handler covers both
            // mouse and keyboard activation.
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);

        // The card is inset by half a pixel and shrunk by one so the antialiased rounded edge is
        // not clipped at the control bounds.
        using (GraphicsPath path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12))
        using (var fill = new SolidBrush(_hover ? Theme.SurfaceHover : Theme.Mix(Theme.Surface, Theme.Background, 0.35f)))
        {
            g.FillPath(fill, path);
        }

        // An 18-px dot, vertically centered and 14 px from the left. At the default height of 58
        // its top is at y 20.
        Rectangle dotRect = new(14, Height / 2 - 9, 18, 18);
        // Status is checked in order: Ok gets an accent check mark, NoData gets a muted "?" ring,
        // and anything else gets a warning dot.
        if (_item.Ok)
        {
            using var soft = new SolidBrush(Color.FromArgb(46, Theme.Accent));
            g.FillEllipse(soft, dotRect);
            using var check = new Pen(Theme.Accent, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            g.DrawLines(check, new[] { new PointF(dotRect.X + 5, dotRect.Y + 9.5f), new PointF(dotRect.X + 8, dotRect.Y + 12.5f), new PointF(dotRect.X + 13.5f, dotRect.Y + 6) });
        }
        else if (_item.NoData)
        {
            using var ring = new Pen(Theme.TextMuted, 1.6f);
            g.DrawEllipse(ring, dotRect);
            TextRenderer.DrawText(g, "?", _btn, dotRect, Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        else
        {
            using var soft = new SolidBrush(Color.FromArgb(46, Theme.StatusWarning));
            g.FillEllipse(soft, dotRect);
            using var dot = new SolidBrush(Theme.StatusWarning);
            g.FillEllipse(dot, dotRect.X + 5, dotRect.Y + 5, 8, 8);
        }

        // right is a running right edge. It moves left as the button and the loss figure are
        // placed, and the text uses what is left.
        int right = Width - 14;
        if (HasAction)
        {
            var btnSize = TextRenderer.MeasureText(_item.Button, _btn, new Size(240, 30), TextFormatFlags.NoPadding);
            // The button is the caption width plus 22 px of padding and 26 px tall, vertically
            // centered: (58 - 26) / 2 = 16.
            Rectangle buttonRect = new(right - (btnSize.Width + 22), (Height - 26) / 2, btnSize.Width + 22, 26);
            using (GraphicsPath btn = UiDrawing.RoundedPath(buttonRect, 9))
            using (var fillBtn = new SolidBrush(_hover ? Theme.AccentHover : Theme.Accent))
            {
                g.FillPath(fillBtn, btn);
            }

            TextRenderer.DrawText(g, _item.Button, _btn, buttonRect, Theme.OnAccent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            right = buttonRect.Left - 10;
        }

        // The loss is shown only for failing items that have data and a positive rounded loss. A
        // loss of 5 draws "−5" in the warning color, and right then moves left by its width plus
        // 12.
        if (!_item.Ok && !_item.NoData && _item.LossRounded > 0)
        {
            string loss = "−" + _item.LossRounded;
            var lossSize = TextRenderer.MeasureText(loss, _title, new Size(100, 30), TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, loss, _title, new Rectangle(right - lossSize.Width, 0, lossSize.Width, Height), Theme.StatusWarning, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            right -= lossSize.Width + 12;
        }

        // Text starts at x 44, just past the dot. The value passed as width is right - 44, with a
        // minimum of 60. At width 600 with no button or loss, right is 586 and the text spans 44
        // to 586.
        int textRight = Math.Max(60, right - 44);
        TextRenderer.DrawText(g, _item.Title, _title, new Rectangle(44, 8, textRight, 20), Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        // The detail may wrap within its 22-px height. Its color is dimmer for items that are Ok
        // and brighter for items that are not.
        TextRenderer.DrawText(g, _item.Detail, _sub, new Rectangle(44, 29, textRight, 22), _item.Ok ? Theme.TextMuted : Color.FromArgb(190, 190, 200), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _title.Dispose();
            _sub.Dispose();
            _btn.Dispose();
        }

        base.Dispose(disposing);
    }
}
