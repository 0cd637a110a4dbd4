/*
 * Draws a fixed-size game card: a rounded poster area on top, then a one-line name, a colored
 * source badge, and either a tag pill or a favorite star in the footer. SetImages hands the card a
 * cover and an icon. Without a cover, the poster shows a gradient with the icon and the title's
 * initials. Mouse and keyboard input raise Activated or FavoriteToggled. Hover, star-hover, focus
 * and selection state only call Invalidate, and OnPaint reads that state on the next repaint.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Capa de jogo 168×292, com nome embaixo, origem (badge com a letra da loja),
/// marca de otimizado e a estrelinha de favorito.
/// </summary>
public sealed class PosterCard : Control
{
    public const int CardW = 168;
    public const int CardH = 292;
    /// <summary>
    /// The poster takes the top 224 px, leaving 68 px of the 292 px card for the name row and the
    /// badge/star row.
    /// </summary>
    public const int PosterH = 224;

    /// <summary>
    /// The card owns these images: it disposes them when they are replaced and in Dispose, so
    /// callers must not dispose or reuse what they pass in.
    /// </summary>
    private Image? _cover;
    private Image? _icon;
    private bool _hover;
    /// <summary>
    /// Tracked separately from _hover so that mouse moves repaint only when the pointer crosses the
    /// star's edge.
    /// </summary>
    private bool _overStar;
    private bool _favorite;
    private bool _optimized;
    private bool _selected;
    private readonly Font _nameFont = new(Theme.Family, 10f, FontStyle.Bold);
    private readonly Font _tagFont = new(Theme.Family, 8f, FontStyle.Bold);

    public string Title { get; }
    public object? Item { get; set; }
    /// <summary>Origem: "Steam", "Epic", "GOG", "Xbox", "EA", "Riot", "PC", "Manual".</summary>
    public string Source { get; set; } = "";
    /// <summary>Tag avulsa no canto inferior direito (no lugar da estrela).</summary>
    public string Tag { get; set; } = "";
    public bool ShowStar { get; set; } = true;

    public event EventHandler? Activated;
    public event EventHandler? FavoriteToggled;

    public PosterCard(string title)
    {
        Title = title;
        Text = title;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        // Selectable plus TabStop lets the card take keyboard focus, so Enter and Space can
        // activate it.
        TabStop = true;
        Size = new Size(CardW, CardH);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.ListItem;
        AccessibleName = title;
    }

    public bool Favorite { get => _favorite; set { _favorite = value; Invalidate(); } }
    public bool Optimized { get => _optimized; set { _optimized = value; Invalidate(); } }
    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }
    public bool HasCover => _cover is not null;

    /// <summary>Troca as imagens (capa e ícone) e descarta as anteriores.</summary>
    public void SetImages(Image? cover, Image? icon)
    {
        _cover?.Dispose();
        _icon?.Dispose();
        _cover = cover;
        _icon = icon;
        Invalidate();
    }

    /// <summary>
    /// Sits in the footer at y 262 (PosterH + 38), level with the tag pill; on a 168 px card it
    /// spans x 138 to 160.
    /// </summary>
    private Rectangle StarRect => new(Width - 30, 262, 22, 22);

    /// <summary>Alterna o favorito (dispara FavoriteToggled) — só se o card mostrar estrela.</summary>
    public void ClickStar()
    {
        if (ShowStar) FavoriteToggled?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Clearing _overStar here stops the star staying highlighted after the pointer leaves through
    /// it.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _overStar = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        var over = ShowStar && StarRect.Contains(e.Location);
        if (over != _overStar) { _overStar = over; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        if (e.Button == MouseButtons.Left)
        {
            // The hit area is the star inflated by 4 px on every side (30×30). It only counts when
            // no Tag is set, because a Tag is painted in place of the star. Any other left click
            // activates the card, and other buttons only take focus.
            if (ShowStar && Tag.Length == 0 && StarRect.Inflated(4).Contains(e.Location)) FavoriteToggled?.Invoke(this, EventArgs.Empty);
            else Activated?.Invoke(this, EventArgs.Empty);
        }
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Marking Enter and Space as input keys lets them reach OnKeyDown instead of being handled as
    /// dialog keys by the form.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
        {
            Activated?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Repaint on focus changes because the border color depends on Focused.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// <summary>
    /// Sources without a case, including "PC" and "Manual", get the neutral gray.
    /// </summary>
    public static Color SourceColor(string source) => source switch
    {
        "Steam" => Color.FromArgb(52, 86, 120),
        "Epic" => Color.FromArgb(70, 70, 76),
        "GOG" => Color.FromArgb(96, 56, 140),
        "EA" => Color.FromArgb(200, 60, 60),
        "Xbox" => Color.FromArgb(40, 120, 60),
        "Riot" => Color.FromArgb(190, 50, 60),
        _ => Color.FromArgb(58, 64, 70)
    };

    /// <summary>
    /// Unlisted sources show their first character in upper case, so "uplay" becomes "U".
    /// </summary>
    public static string SourceLetter(string source) => source switch
    {
        "" => "",
        "PC" => "PC",
        "Manual" => "+",
        "Steam" => "S",
        "Epic" => "E",
        "GOG" => "G",
        "EA" => "EA",
        "Xbox" => "X",
        "Riot" => "R",
        _ => source.Length > 0 ? source[..1].ToUpperInvariant() : ""
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's background makes the area outside the rounded corners blend in.
        g.Clear(Parent?.BackColor ?? Theme.Background);

        // Inset by 1 px and narrowed by 3 so the border stroke stays inside the control; a 168 px
        // card gives a 165×222 poster.
        var cover = new RectangleF(1, 1, Width - 3, PosterH - 2);
        using (var path = UiDrawing.RoundedPath(cover, 14f))
        {
            // Saving and restoring the state limits the clip to the poster fill, so the border
            // that follows is drawn unclipped.
            var state = g.Save();
            g.SetClip(path);
            if (_cover is not null)
                DrawFill(g, _cover, Rectangle.Round(cover));
            else
            {
                using var placeholder = new LinearGradientBrush(Rectangle.Round(cover),
                    Theme.Mix(Theme.Surface, Theme.Accent, 0.16f), Theme.Surface, 70f);
                g.FillRectangle(placeholder, cover);
                // The icon is 56 px wide, centered horizontally at y 70; the initials go in the
                // band from y 132 to 176 below it.
                if (_icon is not null) g.DrawImage(_icon, new Rectangle((Width - 56) / 2, 70, 56, 56));
                var initials = Initials(Title);
                using var f = new Font(Theme.Family, 20f, FontStyle.Bold);
                TextRenderer.DrawText(g, initials, f, new Rectangle(0, 132, Width, 44),
                    Color.FromArgb(120, Theme.Text),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            if (_hover) using (var veil = new SolidBrush(Color.FromArgb(28, 255, 255, 255))) g.FillRectangle(veil, cover);
            g.Restore(state);

            // Selection wins with a 2.4 px accent border; otherwise hover or focus gives a muted 1
            // px border, and the plain border is used last.
            using var border = new Pen(_selected ? Theme.Accent : (_hover || Focused ? Theme.TextMuted : Theme.Border),
                _selected ? 2.4f : 1f);
            g.DrawPath(border, path);
        }

        if (_optimized) DrawBolt(g, new Rectangle(Width - 34, 10, 24, 24));

        // nome (uma linha)
        TextRenderer.DrawText(g, Title, _nameFont, new Rectangle(4, PosterH + 8, Width - 8, 24), Theme.Text,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        // badge de origem + tag no rodapé
        if (Source.Length > 0)
        {
            var badge = new Rectangle(4, PosterH + 36, 26, 26);
            using (var p = UiDrawing.RoundedPath(badge, 7f))
            using (var fill = new SolidBrush(SourceColor(Source))) g.FillPath(fill, p);
            TextRenderer.DrawText(g, SourceLetter(Source), _tagFont, badge, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        if (Tag.Length > 0)
        {
            // Measures the tag text, bounded by 200×20, to size the pill around it.
            var w = TextRenderer.MeasureText(Tag, _tagFont, new Size(200, 20), TextFormatFlags.NoPadding).Width;
            // Right-aligns the pill 2 px from the edge with 10 px padding on each side; for a 40
            // px tag on a 168 px card, x is 106 and the width is 60.
            var pill = new Rectangle(Width - w - 20 - 2, PosterH + 38, w + 20, 22);
            using (var p = UiDrawing.RoundedPath(pill, 11))
            using (var fill = new SolidBrush(Theme.Mix(Theme.Surface, Theme.Accent, 0.2f))) g.FillPath(fill, p);
            TextRenderer.DrawText(g, Tag, _tagFont, pill, Theme.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        else if (ShowStar) DrawStar(g, StarRect, _favorite, _overStar);
    }

    /// <summary>
    /// Takes the first letter of the first two words, splitting on space, colon and hyphen:
    /// "Half-Life: Alyx" gives "HL". A title with no words gives an empty string.
    /// </summary>
    private static string Initials(string name) => new(name.Split(new[] { ' ', ':', '-' }, StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(x => char.ToUpperInvariant(x[0])).ToArray());

    private static void DrawFill(Graphics g, Image img, Rectangle target)
    {
        // Cover fit: the larger scale fills the target and the overflow is centered and cropped by
        // the clip. For example, a 600×900 image in 165×222 scales by 0.275 to 165×247.5, so it
        // starts 12.75 px above the target's top.
        float scale = Math.Max(target.Width / (float)img.Width, target.Height / (float)img.Height);
        float w = img.Width * scale, h = img.Height * scale;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(img, target.X + (target.Width - w) / 2f, target.Y + (target.Height - h) / 2f, w, h);
    }

    private static void DrawStar(Graphics g, Rectangle r, bool on, bool hot)
    {
        var pts = new PointF[10];
        // The center is moved 1 px below the rectangle's middle.
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f + 1f;
        float outer = r.Width / 2f, inner = outer * 0.42f;
        for (int i = 0; i < 10; i++)
        {
            // Starts at −90° (the top tip) and steps 36°: even indices are outer tips and odd ones
            // inner notches at 0.42 of the radius, giving five points.
            double a = -Math.PI / 2 + i * Math.PI / 5;
            float rad = i % 2 == 0 ? outer : inner;
            pts[i] = new PointF(cx + (float)(rad * Math.Cos(a)), cy + (float)(rad * Math.Sin(a)));
        }
        // A favorite is filled and outlined in the warning color; otherwise only an outline is
        // drawn, brighter while the pointer is over it.
        if (on) using (var fill = new SolidBrush(Theme.StatusWarning)) g.FillPolygon(fill, pts);
        using var pen = new Pen(on ? Theme.StatusWarning : (hot ? Theme.Text : Theme.TextMuted), 1.5f) { LineJoin = LineJoin.Round };
        g.DrawPolygon(pen, pts);
    }

    private static void DrawBolt(Graphics g, Rectangle r)
    {
        using (var c = new SolidBrush(Color.FromArgb(235, Theme.Accent))) g.FillEllipse(c, r);
        // The bolt's coordinates are laid out for a 22 px circle, and s rescales them, to about
        // 1.09 for the 24 px circle used here.
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, s = r.Width / 22f;
        using var p = new SolidBrush(Theme.OnAccent);
        g.FillPolygon(p, new[]
        {
            new PointF(cx + 1.5f * s, cy - 7f * s), new PointF(cx - 5f * s, cy + 1f * s), new PointF(cx - 0.5f * s, cy + 1f * s),
            new PointF(cx - 2f * s, cy + 7f * s), new PointF(cx + 5f * s, cy - 2f * s), new PointF(cx + 0.5f * s, cy - 2f * s)
        });
    }

    protected override void Dispose(bool disposing)
    {
        // Images and fonts are released only on explicit disposal, not from a finalizer pass.
        if (disposing) { _cover?.Dispose(); _icon?.Dispose(); _nameFont.Dispose(); _tagFont.Dispose(); }
        base.Dispose(disposing);
    }
}

internal static class RectExtensions
{
    /// <summary>
    /// Rectangle is a struct, so Inflate changes the local copy, which is returned and leaves the
    /// caller's value untouched.
    /// </summary>
    public static Rectangle Inflated(this Rectangle r, int by) { r.Inflate(by, by); return r; }
}
