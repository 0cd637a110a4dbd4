/*
 * Shows one HealthIssue as a clickable card with a warning dot, title, detail, point loss and a
 * button. The issue is assigned through Issue, and each assignment triggers a repaint. Unlike the
 * detail row, this row is always focusable, shows a hand cursor and turns Enter or Space into a
 * Click, whatever the issue contains. Painting positions the button against the right edge, places
 * the loss to its left and fits the two text lines into the remaining width.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Health;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>"O que afeta agora": bolinha + título/descrição + pontos + botão.</summary>
public sealed class HealthIssueRow : Control
{
    private readonly Font _title = new(Theme.Family, 9.6f, FontStyle.Bold);
    private readonly Font _sub = new(Theme.Family, 8.5f);
    private readonly Font _btn = new(Theme.Family, 8.6f, FontStyle.Bold);
    private HealthIssue? _issue;
    private bool _hover;

    /// <summary>
    /// Setting this invalidates the control, so the row redraws with the new issue on the next
    /// paint.
    /// </summary>
    public HealthIssue? Issue
    {
        get => _issue;
        set
        {
            _issue = value;
            Invalidate();
        }
    }

    /// <summary>
    /// The row is always a tab stop and announced as a push button, even when Issue is null.
    /// </summary>
    public HealthIssueRow()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Height = 56;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        // Hover changes both the card fill and the button color on the next paint.
        _hover = true;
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
    /// Enter and Space are marked as input keys so OnKeyDown receives them rather than the form's
    /// dialog handling.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
        {
            // Keyboard activation raises the same Click event as the mouse.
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

        using (GraphicsPath path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12))
        using (var fill = new SolidBrush(_hover ? Theme.SurfaceHover : Theme.Mix(Theme.Surface, Theme.Background, 0.35f)))
        {
            g.FillPath(fill, path);
        }

        // With no issue, only the empty card background is drawn.
        if (_issue is null)
        {
            return;
        }

        // The loss is always shown once an issue is set, including "−0" when LossRounded is zero.
        string loss = "−" + _issue.LossRounded;
        var lossSize = TextRenderer.MeasureText(loss, _title, new Size(100, 30), TextFormatFlags.NoPadding);
        var btnSize = TextRenderer.MeasureText(_issue.Button, _btn, new Size(200, 30), TextFormatFlags.NoPadding);
        // The button is right-aligned with a 14-px margin, with a width of caption plus 22 and a
        // height of 26, centered: (56 - 26) / 2 = 15.
        Rectangle buttonRect = new(Width - 14 - (btnSize.Width + 22), (Height - 26) / 2, btnSize.Width + 22, 26);
        using (GraphicsPath btn = UiDrawing.RoundedPath(buttonRect, 9))
        using (var fillBtn = new SolidBrush(_hover ? Theme.AccentHover : Theme.Accent))
        {
            g.FillPath(fillBtn, btn);
        }

        TextRenderer.DrawText(g, _issue.Button, _btn, buttonRect, Theme.OnAccent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The loss text ends 12 px before the button.
        int lossRight = buttonRect.Left - 12;
        Rectangle lossRect = new(lossRight - lossSize.Width, 0, lossSize.Width, Height);
        TextRenderer.DrawText(g, loss, _title, lossRect, Theme.StatusWarning, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        using (var dot = new SolidBrush(Theme.StatusWarning))
        {
            // An 8-px warning dot at x 14, vertically centered: 56 / 2 - 4 = 24.
            g.FillEllipse(dot, 14, Height / 2 - 4, 8, 8);
        }

        // Text runs from x 32 to 12 px before the loss, with a minimum width of 40. At width 600
        // with a 60-px caption, the button starts at 504, the loss ends at 492 and a 20-px loss
        // starts at 472, giving 472 - 12 - 32 = 428.
        int textWidth = Math.Max(40, lossRect.Left - 12 - 32);
        TextRenderer.DrawText(
            g,
            _issue.Title,
            _title,
            new Rectangle(32, 9, textWidth, 20),
            Theme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        // The detail is kept to one ellipsized line here, unlike the detail row, which wraps.
        TextRenderer.DrawText(
            g,
            _issue.Detail,
            _sub,
            new Rectangle(32, 29, textWidth, 18),
            Theme.TextMuted,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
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
