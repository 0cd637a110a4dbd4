/*
 * A full-size overlay control that paints a dimmed snapshot of the UI behind it and a centered
 * card. The card shows a masked key, an expiry headline colored by ExpiryLevel, a detail line, an
 * optional status line, and optional refresh and sign-out buttons. ShowCard sets all state, takes
 * the backdrop bitmap, and shows and focuses the control. UpdateCard and SetStatus change content
 * while it stays open, and Dismiss hides it and raises Closed. Painting and mouse handling use the
 * same computed rectangles, which depend on the control's size and on which button texts are set.
 * Those rectangles therefore move whenever the size or texts change.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Licensing;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Cartão da chave aplicada (estilo modal da plataforma): ícone de chave + cabeçalho,
/// a chave mascarada e a contagem "EXPIRA EM" em destaque. A UI por trás do cartão
/// escurece como num modal. Clique no fundo ou no X fecha; Esc também.
/// </summary>
public sealed class KeyOverlay : Control
{
    private const int CardW = 440;
    /// <summary>
    /// Card height is 330 when a refresh button is shown, 300 with only a sign-out button, and 250
    /// otherwise. Card and all button rectangles derive from it.
    /// </summary>
    private int CardH => RefreshText.Length > 0 ? 330 : SignOutText.Length > 0 ? 300 : 250;
    private Bitmap? _backdrop;
    /// <summary>
    /// Hover flags set in OnMouseMove. OnPaint reads them to draw hover fills and the close-icon
    /// color.
    /// </summary>
    private bool _overClose, _overSignOut, _overRefresh;
    private readonly Font _small = new(Theme.Family, 8.5f, FontStyle.Bold);
    private readonly Font _key = new("Consolas", 20f, FontStyle.Bold);
    private readonly Font _big = new(Theme.Family, 17f, FontStyle.Bold);
    private readonly Font _body = new(Theme.Family, 9.5f);

    public string MaskedKey { get; private set; } = "";
    public string Headline { get; private set; } = "";
    public string Detail { get; private set; } = "";
    public string SignOutText { get; private set; } = "";
    public string RefreshText { get; private set; } = "";
    public string StatusText { get; private set; } = "";
    public bool StatusWarn { get; private set; }
    public ExpiryLevel Level { get; private set; }
    /// <summary>Disparado quando o cartão é fechado (X, clique fora ou Esc).</summary>
    public event Action? Closed;
    public event Action? RefreshRequested;
    public event Action? SignOutRequested;

    public KeyOverlay()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        Visible = false;
        AccessibleRole = AccessibleRole.Dialog;
        AccessibleName = "Chave aplicada";
    }

    /// <summary>
    /// The card is centered horizontally. Its top is clamped to at least 20, so on short controls
    /// it stays near the top and can run past the bottom. Example: Height 300 with CardH 330 gives
    /// (300-330)/2=-15, which becomes 20.
    /// </summary>
    private Rectangle Card => new((Width - CardW) / 2, Math.Max(20, (Height - CardH) / 2), CardW, CardH);
    private Rectangle CloseRect => new(Card.Right - 44, Card.Top + 12, 32, 32);
    /// <summary>Só aparece quando SignOutText não está vazio.</summary>
    private Rectangle SignOutRect => RefreshText.Length > 0
        ? new Rectangle(Card.Right - 26 - 180, Card.Bottom - 58, 180, 38)
        : new Rectangle(Card.X + 26, Card.Bottom - 58, 190, 38);
    /// <summary>Revalidar; só aparece quando RefreshText não está vazio.</summary>
    private Rectangle RefreshRect => new(Card.X + 26, Card.Bottom - 58, 180, 38);

    public void ShowCard(string maskedKey, string headline, string detail, ExpiryLevel level,
        Bitmap? backdrop, string signOutText = "", string refreshText = "")
    {
        // Null texts become "", so the Length checks used for layout, hit tests and painting never
        // see null.
        SignOutText = signOutText ?? "";
        RefreshText = refreshText ?? "";
        _overSignOut = false;
        _overRefresh = false;
        StatusText = "";
        StatusWarn = false;
        MaskedKey = maskedKey;
        Headline = headline;
        Detail = detail;
        Level = level;
        // The previous backdrop is released. A darkened copy of the given bitmap is kept, and the
        // given bitmap itself is disposed here, so the caller must not use it afterwards.
        _backdrop?.Dispose();
        _backdrop = backdrop == null ? null : Darken(backdrop);
        backdrop?.Dispose();
        Visible = true;
        BringToFront();
        // Focus lets Esc reach OnKeyDown. The Selectable style and TabStop set in the constructor
        // make the control focusable.
        Focus();
        Invalidate();
    }

    /// <summary>Atualiza o rodapé/faixa de status sem reabrir o cartão (revalidar).</summary>
    public void UpdateCard(string maskedKey, string headline, string detail, ExpiryLevel level,
        string status, bool warn)
    {
        MaskedKey = maskedKey;
        Headline = headline;
        Detail = detail;
        Level = level;
        SetStatus(status, warn);
    }

    public void SetStatus(string status, bool warn)
    {
        StatusText = status ?? "";
        StatusWarn = warn;
        Invalidate();
    }

    public void Dismiss()
    {
        // This guard makes repeated calls do nothing, so Closed is raised once per showing.
        if (!Visible) return;
        Visible = false;
        _backdrop?.Dispose();
        _backdrop = null;
        Closed?.Invoke();
    }

    private static Bitmap Darken(Bitmap src)
    {
        var b = new Bitmap(src.Width, src.Height);
        using var g = Graphics.FromImage(b);
        g.DrawImageUnscaled(src, 0, 0);
        // Near-black fill at alpha 170 out of 255, drawn over the copied snapshot.
        using var dim = new SolidBrush(Color.FromArgb(170, 6, 8, 10));
        g.FillRectangle(dim, 0, 0, b.Width, b.Height);
        return b;
    }

    /// <summary>
    /// Marks Esc as an input key so it arrives in OnKeyDown instead of being consumed as a dialog
    /// key.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Escape || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            Dismiss();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // All three hover states are recomputed on each move, but the control repaints and changes
        // the cursor only when one of them flips.
        var over = CloseRect.Contains(e.Location);
        var overOut = SignOutText.Length > 0 && SignOutRect.Contains(e.Location);
        var overRefresh = RefreshText.Length > 0 && RefreshRect.Contains(e.Location);
        if (over != _overClose || overOut != _overSignOut || overRefresh != _overRefresh)
        {
            _overClose = over;
            _overSignOut = overOut;
            _overRefresh = overRefresh;
            Cursor = over || overOut || overRefresh ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Checks run in priority order: refresh, then sign-out, then close or outside. Refresh
        // keeps the card open. Sign-out dismisses first, so Closed fires before SignOutRequested.
        // Left clicks elsewhere inside the card do nothing.
        if (e.Button == MouseButtons.Left && RefreshText.Length > 0 && RefreshRect.Contains(e.Location))
        {
            RefreshRequested?.Invoke();
        }
        else if (e.Button == MouseButtons.Left && SignOutText.Length > 0 && SignOutRect.Contains(e.Location))
        {
            Dismiss();
            SignOutRequested?.Invoke();
        }
        else if (e.Button == MouseButtons.Left && (CloseRect.Contains(e.Location) || !Card.Contains(e.Location)))
            Dismiss();
        base.OnMouseDown(e);
    }

    /// <summary>Para testes: dispara um clique sintético (mesmo caminho do OnMouseDown).</summary>
    public void ClickAt(Point p) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));

    /// <summary>Para testes: áreas do cartão, do X e dos botões.</summary>
    public Rectangle CardBounds => Card;
    public Rectangle CloseBounds => CloseRect;
    public Rectangle SignOutBounds => SignOutRect;
    public Rectangle RefreshBounds => RefreshRect;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The backdrop is stretched to the current size. Without one, a solid dark color is used.
        if (_backdrop != null) g.DrawImage(_backdrop, 0, 0, Width, Height);
        else g.Clear(Color.FromArgb(10, 12, 14));

        var c = Card;
        // The half-pixel inset keeps the 1px border crisp and inside the card bounds.
        using (var path = UiDrawing.RoundedPath(new RectangleF(c.X + 0.5f, c.Y + 0.5f, c.Width - 1, c.Height - 1), 18))
        {
            using var fill = new SolidBrush(Theme.Surface);
            g.FillPath(fill, path);
            using var pen = new Pen(Theme.Border, 1f);
            g.DrawPath(pen, path);
        }
        Icons.Draw(g, "key", new RectangleF(c.X + 26, c.Y + 24, 20, 20), Theme.Accent, 1.7f);
        TextRenderer.DrawText(g, "SUA CHAVE", _small, new Point(c.X + 54, c.Y + 27),
            Theme.TextMuted, TextFormatFlags.NoPadding);

        var close = CloseRect;
        if (_overClose)
        {
            using var bg = new SolidBrush(Theme.SurfaceHover);
            using var path = UiDrawing.RoundedPath(close, 8);
            g.FillPath(bg, path);
        }
        using (var pen = new Pen(_overClose ? Theme.Text : Theme.TextMuted, 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            var x = close.X + close.Width / 2f;
            var y = close.Y + close.Height / 2f;
            g.DrawLine(pen, x - 5, y - 5, x + 5, y + 5);
            g.DrawLine(pen, x - 5, y + 5, x + 5, y - 5);
        }

        TextRenderer.DrawText(g, MaskedKey, _key, new Rectangle(c.X + 26, c.Y + 64, c.Width - 52, 36),
            Theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        using (var pen = new Pen(Theme.Border, 1f))
            g.DrawLine(pen, c.X + 26, c.Y + 116, c.Right - 26, c.Y + 116);

        // Maps each known expiry level to a status color. Any other value falls back to muted
        // text.
        var color = Level switch
        {
            ExpiryLevel.Ok => Theme.StatusOk,
            ExpiryLevel.Soon => Theme.StatusWarning,
            ExpiryLevel.Expired => Color.FromArgb(240, 110, 110),
            _ => Theme.TextMuted
        };
        TextRenderer.DrawText(g, "EXPIRA EM", _small, new Point(c.X + 26, c.Y + 134),
            Theme.TextMuted, TextFormatFlags.NoPadding);
        using (var dot = new SolidBrush(color))
            g.FillEllipse(dot, c.X + 26, c.Y + 166, 10, 10);
        TextRenderer.DrawText(g, Headline, _big, new Rectangle(c.X + 44, c.Y + 156, c.Width - 70, 30),
            color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, Detail, _body, new Rectangle(c.X + 44, c.Y + 192, c.Width - 70, 22),
            Theme.TextMuted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        // The status line sits at y+226, above the button row, which starts 58px from the card
        // bottom.
        if (StatusText.Length > 0)
        {
            TextRenderer.DrawText(g, StatusText, _body, new Rectangle(c.X + 26, c.Y + 226, c.Width - 52, 24),
                StatusWarn ? Theme.StatusWarning : Theme.StatusOk,
                TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // Refresh is drawn as a filled accent button. Sign-out below is drawn outlined in the
        // warning color, and gets its fill only on hover.
        if (RefreshText.Length > 0)
        {
            var r = RefreshRect;
            using var path = UiDrawing.RoundedPath(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 10);
            using var fill = new SolidBrush(_overRefresh ? Theme.AccentHover : Theme.Accent);
            g.FillPath(fill, path);
            TextRenderer.DrawText(g, RefreshText, _small, r, Theme.OnAccent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        if (SignOutText.Length > 0)
        {
            var r = SignOutRect;
            using var path = UiDrawing.RoundedPath(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 10);
            if (_overSignOut)
            {
                using var bg = new SolidBrush(Theme.SurfaceHover);
                g.FillPath(bg, path);
            }
            using var pen = new Pen(Theme.StatusWarning, 1f);
            g.DrawPath(pen, path);
            TextRenderer.DrawText(g, SignOutText, _small, r, Theme.StatusWarning,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases the fonts and any backdrop still held. Closed is not raised here.
            _small.Dispose();
            _key.Dispose();
            _big.Dispose();
            _body.Dispose();
            _backdrop?.Dispose();
        }
        base.Dispose(disposing);
    }
}
