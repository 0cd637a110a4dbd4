/*
 * A clickable settings row painted by hand: a rounded card with the title in bold, a muted
 * description under it and a › arrow at the right. The hover state, set on mouse enter and leave,
 * changes the card fill and the arrow color. The control raises no events of its own, so callers
 * react through Click.
 */
namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Linha clicável das Configurações: título, explicação e a seta de "abrir".</summary>
public sealed class SettingLink : Control
{
    private readonly Font _titleFont = new(Theme.Family, 10.5f, FontStyle.Bold);
    private readonly Font _descFont = new(Theme.Family, 8.5f);
    private bool _hover;

    /// <summary>
    /// The title is stored in the control's Text, and setting it through Title repaints.
    /// </summary>
    public string Title { get => Text; set { Text = value; Invalidate(); } }
    public string Description { get; set; } = "";

    public SettingLink()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 56;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.Link;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clearing with the parent's color hides the corners that fall outside the rounded card.
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        // Offset by half a pixel and shrunk by one, so the one-pixel border lands inside the
        // control.
        using (var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 10))
        {
            using var fill = new SolidBrush(_hover ? Theme.SurfaceHover : Theme.Mix(Theme.Surface, Theme.Text, 0.03f));
            using var pen = new Pen(Theme.Border);
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }
        // Both text lines stop 60 pixels short of the right edge, leaving room for the arrow drawn
        // at Width - 36.
        TextRenderer.DrawText(g, Title, _titleFont, new Rectangle(16, 9, Width - 60, 20), Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, Description, _descFont, new Rectangle(16, 31, Width - 60, 18), Theme.TextMuted, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, "›", _titleFont, new Rectangle(Width - 36, 0, 24, Height), _hover ? Theme.Accent : Theme.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }

    protected override void Dispose(bool disposing)
    {
        // The two fonts belong to this instance and are released here.
        if (disposing) { _titleFont.Dispose(); _descFont.Dispose(); }
        base.Dispose(disposing);
    }
}
