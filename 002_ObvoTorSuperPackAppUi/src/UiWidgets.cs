/*
 * Two owner-drawn WinForms controls, both with double buffering and keyboard focus: a game card
 * and a selectable pill. Each one keeps its hover, selection and on/off state in fields, calls
 * Invalidate whenever that state changes, and draws everything in OnPaint. Enter and Space are
 * claimed as input keys and raised as Click, so the keyboard works the same as the mouse. Fonts
 * and the images given to the card belong to the control and are disposed with it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Cartão de jogo: capa a preencher o cartão (recortada ao centro) ou, sem capa, ícone sobre um
/// gradiente; nome em baixo e marca de optimizado.</summary>
public sealed class GameCard : Control
{
    /// <summary>
    /// Both images belong to the card: SetImages disposes the old ones and Dispose releases
    /// whatever is still held.
    /// </summary>
    private Image? _cover, _icon;
    private bool _hover;
    private bool _selected;
    private bool _optimized;

    public string GameName { get; }
    public object? Tag2 { get; set; }

    private readonly Font _nameFont = new(Theme.Family, 8.5f, FontStyle.Bold);

    public GameCard(string name)
    {
        GameName = name;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        Size = new Size(112, 160);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.ListItem;
        AccessibleName = name;
    }

    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }
    public bool Optimized
    {
        get => _optimized;
        set { _optimized = value; Invalidate(); }
    }

    /// <summary>
    /// Disposes the previous cover and icon before storing the new ones, so callers must not
    /// dispose or reuse images once they have passed them in.
    /// </summary>
    public void SetImages(Image? cover, Image? icon)
    {
        _cover?.Dispose();
        _icon?.Dispose();
        _cover = cover;
        _icon = icon;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    /// <summary>
    /// Without this, Enter and Space could be taken by dialog or button handling before OnKeyDown
    /// sees them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's colour makes the corners outside the rounded path blend into
        // the container.
        g.Clear(Parent?.BackColor ?? Theme.Background);
        // A 1px inset plus a width and height 3px smaller keeps the 2.4px selection border inside
        // the control's bounds.
        var rect = new RectangleF(1, 1, Width - 3, Height - 3);
        using var card = UiDrawing.RoundedPath(rect, 12);

        // The cover, the gradient and the bottom shade are clipped to the rounded card; Restore
        // lifts the clip so the name and border are drawn without it.
        var state = g.Save();
        g.SetClip(card);
        if (_cover != null) DrawCover(g, _cover, Rectangle.Round(rect));
        else
        {
            using (var grad = new LinearGradientBrush(Rectangle.Round(rect), Theme.Mix(Theme.Surface, Theme.Accent, 0.10f), Theme.Surface, 70f)) g.FillPath(grad, card);
            // A fixed 48px icon, centred horizontally, with its top at 26% of the height (41px on
            // the default 160px card).
            if (_icon is { } ic) { int s = 48; g.DrawImage(ic, new Rectangle((Width - s) / 2, (int)(Height * 0.26f), s, s)); }
        }

        // escurecimento de baixo e nome
        var barRect = new Rectangle(0, Height - 62, Width, 62);
        // The gradient runs at 90 degrees from transparent to alpha 215 over the bottom 62px, so
        // the white name stays readable on light covers.
        using (var shade = new LinearGradientBrush(barRect, Color.FromArgb(0, Color.Black), Color.FromArgb(215, Color.Black), 90f)) g.FillRectangle(shade, barRect);
        g.Restore(state);
        TextRenderer.DrawText(g, GameName, _nameFont, new Rectangle(8, Height - 40, Width - 16, 32), Color.White, TextFormatFlags.Bottom | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        // marca de optimizado e sinal de foco
        if (_optimized) DrawBolt(g, new Rectangle(Width - 30, 8, 22, 22));
        // Border priority: selected gives a thick accent border, hover a muted one, otherwise the
        // plain border colour.
        using (var pen = new Pen(_selected ? Theme.Accent : _hover ? Theme.TextMuted : Theme.Border, _selected ? 2.4f : 1f)) g.DrawPath(pen, card);
        // A dotted focus rectangle is drawn only when the card is not selected, because the
        // selection border already marks it.
        if (Focused && !_selected) ControlPaint.DrawFocusRectangle(g, new Rectangle(3, 3, Width - 7, Height - 7), Theme.TextMuted, Color.Transparent);
    }

    private static void DrawCover(Graphics g, Image img, Rectangle target)
    {
        // The larger scale fills the target and crops the overflow at the centre; a 300x400 cover
        // into 109x157 uses max(0.363, 0.3925) = 0.3925, giving 117.75x157 drawn from x = 1 -
        // 4.375.
        float scale = Math.Max(target.Width / (float)img.Width, target.Height / (float)img.Height);
        float w = img.Width * scale, h = img.Height * scale;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(img, target.X + (target.Width - w) / 2f, target.Y + (target.Height - h) / 2f, w, h);
    }

    private static void DrawBolt(Graphics g, Rectangle r)
    {
        using (var fill = new SolidBrush(Color.FromArgb(235, Theme.Accent))) g.FillEllipse(fill, r);
        // u scales a 22-unit design grid to the circle, so u is 1 for the default 22px mark and
        // the six polygon points outline the bolt.
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, u = r.Width / 22f;
        using var mark = new SolidBrush(Theme.OnAccent);
        g.FillPolygon(mark, [new PointF(cx + 1.5f * u, cy - 7f * u), new PointF(cx - 5f * u, cy + 1f * u), new PointF(cx - 0.5f * u, cy + 1f * u),
            new PointF(cx - 2f * u, cy + 7f * u), new PointF(cx + 5f * u, cy - 2f * u), new PointF(cx + 0.5f * u, cy - 2f * u)]);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _cover?.Dispose(); _icon?.Dispose(); _nameFont.Dispose(); }
        base.Dispose(disposing);
    }
}

/// <summary>Pill com estado On, activável por rato ou teclado (Enter/Espaço).</summary>
public sealed class Chip : Control
{
    private readonly Font _font = new(Theme.Family, 8.5f, FontStyle.Bold);
    private bool _on, _hover;

    public Chip(string text)
    {
        Text = text;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        Height = 28;
        // The width is the measured text plus 26px in total for the side padding around the label.
        Width = TextRenderer.MeasureText(text, _font).Width + 26;
        AccessibleRole = AccessibleRole.RadioButton;
    }

    /// <summary>
    /// On changes only when a caller sets it; clicking merely raises Click and leaves the state
    /// alone.
    /// </summary>
    public bool On { get => _on; set { _on = value; Invalidate(); } }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override bool IsInputKey(Keys keyData) =>
        keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        // A corner radius of half the height turns both ends into semicircles (radius 14 at the
        // default 28px).
        using var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), Height / 2f);
        // The unselected fill is a fixed dark colour rather than a theme value; hover swaps it for
        // the surface hover colour.
        using (var fill = new SolidBrush(_on ? Theme.Accent : _hover ? Theme.SurfaceHover : Color.FromArgb(24, 35, 43))) g.FillPath(fill, path);
        using (var pen = new Pen(_on ? Theme.Accent : (Focused ? Theme.TextMuted : Theme.Border), 1f)) g.DrawPath(pen, path);
        TextRenderer.DrawText(g, Text, _font, ClientRectangle, _on ? Theme.OnAccent : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _font.Dispose();
        base.Dispose(disposing);
    }
}
