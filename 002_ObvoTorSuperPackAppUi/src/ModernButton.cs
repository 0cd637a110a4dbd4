/*
 * Paints a flat rounded button whose fill style depends on how FillColor compares with theme
 * colours. An accent fill gets a horizontal gradient. A panel-like fill is swapped for the shared
 * button colours with a vertical gradient and a theme border. Any other colour is painted solid
 * with BorderColor as outline. Mouse enter and leave flip the hover flag and repaint, and so does
 * a change in Enabled.
 */
namespace ObvoTor.SuperPack.App.Ui;

public sealed class ModernButton : Button
{
    private bool hovered;

    public int Radius { get; set; } = 10;
    public Color FillColor { get; set; }
    public Color HoverColor { get; set; }
    public Color BorderColor { get; set; }

    public ModernButton()
    {
        Radius = 10;
        FillColor = Color.FromArgb(24, 35, 43);
        HoverColor = Color.FromArgb(32, 46, 56);
        BorderColor = Color.FromArgb(42, 57, 68);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint,
            true);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Compares ARGB values because Color equality also compares names, so a known colour and
        // the same value built with FromArgb would not be equal.
        static bool Same(Color l, Color m) => l.ToArgb() == m.ToArgb();

        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        UiDrawing.PaintBackdrop(e.Graphics, this);

        // Buttons filled with a panel colour are drawn with the shared button tokens.
        bool usesAccent = Same(FillColor, Theme.Accent);
        // The constructor's default fill is in this list, so a button left at defaults is drawn
        // panel-like and its FillColor and HoverColor are not used for the fill.
        bool usesPanelish = !usesAccent
            && (Same(FillColor, Theme.Surface)
                || Same(FillColor, Theme.SurfaceHover)
                || Same(FillColor, Color.FromArgb(24, 35, 43)));

        var fill = !Enabled
            ? Theme.Mix(Theme.Surface, Theme.Background, 0.4f)
            : usesAccent
                ? (hovered ? HoverColor : FillColor)
                : usesPanelish
                    ? (hovered ? Theme.ButtonHover : Theme.ButtonFill)
                    : hovered ? HoverColor : FillColor;
        var border = Enabled ? BorderColor : Color.FromArgb(82, 98, 109);
        var fore = Enabled ? ForeColor : Color.FromArgb(82, 98, 109);

        // Insetting by half a pixel puts the 1 px outline on pixel centres, so anti-aliasing
        // neither blurs it nor cuts it at the edges.
        using var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1.0f, Height - 1.0f), Theme.R(Radius));

        // Gradient brushes need a non-empty rectangle, hence the size guard; a disabled accent
        // button falls through to the solid fill.
        if (Enabled && usesAccent && Width > 2 && Height > 2)
        {
            using var fillBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, Width, Height),
                fill,
                Theme.Mix(fill, Theme.Background, 0.30f),
                System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
            e.Graphics.FillPath(fillBrush, path);
        }
        else if (usesPanelish && Enabled && Width > 2 && Height > 2)
        {
            // Subtle raised gradient, faint top light / bottom shade.
            using var fillBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, Width, Height),
                Theme.Mix(fill, Theme.Text, 0.06f),
                Theme.Mix(fill, Theme.Background, 0.18f),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            e.Graphics.FillPath(fillBrush, path);
            using (var pen = new Pen(hovered ? Theme.Mix(Theme.Border, Theme.Accent, 0.35f) : Theme.Border, 1.0f))
            {
                e.Graphics.DrawPath(pen, path);
            }
        }
        else
        {
            using var brush = new SolidBrush(fill);
            e.Graphics.FillPath(brush, path);
        }

        // Accent and panel-like buttons get no BorderColor outline; the panel-like branch already
        // drew the theme border.
        if (Enabled && !usesAccent && !usesPanelish)
        {
            using var pen = new Pen(border, 1.0f);
            e.Graphics.DrawPath(pen, path);
        }

        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            ClientRectangle,
            fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
