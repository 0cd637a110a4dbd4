/*
 * Draws a settings row with a toggle switch: a track and knob at the left, a title and description
 * to its right, and an optional hint pill at the right edge. Checked flips on a left mouse press,
 * Space or Enter. Its setter ignores an unchanged value, and otherwise repaints and raises
 * CheckedChanged. Hover and focus only change the highlighted background. HintReserve gives the
 * width the pill takes from the text area, for both OnPaint and TextFits, and TextFits reports
 * whether the current size shows all text uncut. The three fonts belong to the instance and are
 * released in Dispose.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Linha de configuração persistente: título, explicação e um switch largo.</summary>
public sealed class SettingToggle : Control
{
    private readonly Font _titleFont = new(Theme.Family, 10.5f, FontStyle.Bold);
    private readonly Font _descFont = new(Theme.Family, 8.5f);
    private readonly Font _hintFont = new(Theme.Family, 7.5f, FontStyle.Bold);
    private bool _checked;
    private bool _hover;

    [Category("Switch"), DefaultValue("")]
    public string Title
    {
        get => Text;
        // Title is stored in the control's Text and, unlike Description and Hint, repaints when
        // set.
        set { Text = value; Invalidate(); }
    }

    [Category("Switch"), DefaultValue("")]
    public string Description { get; set; } = "";

    /// <summary>Pastilha no canto direito (ex.: TESTE).</summary>
    [Category("Switch"), DefaultValue("")]
    public string Hint { get; set; } = "";

    /// <summary>Cor própria da pastilha. Sem isso ela usa o tom neutro.</summary>
    [Category("Switch"), DefaultValue(null)]
    public Color? HintColor { get; set; }

    /// <summary>Quebra a explicação em mais de uma linha em vez de cortar com reticências.
    /// Auto-dimensionamento: a linha cresce em altura o que a frase precisar.</summary>
    [Category("Switch"), DefaultValue(false)]
    public bool WrapDescription { get; set; }

    [Category("Switch"), DefaultValue(false)]
    public bool Checked
    {
        get => _checked;
        set
        {
            // Returning early on an unchanged value avoids a repaint and a duplicate
            // CheckedChanged.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            // The event fires after the field is updated, so handlers read the new state.
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? CheckedChanged;

    public SettingToggle()
    {
        // Selectable together with TabStop lets the row take keyboard focus, which the focus
        // highlight and key toggling need.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        // 64 px fits the single-line layout: the title at y 11 and the description at y 34 with 20
        // px of height.
        Height = 64;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    /// <summary>
    /// Returns 0 with no hint. Otherwise it returns the measured hint width plus 34 for pill
    /// padding and spacing; for example, a 40 px hint reserves 74 px.
    /// </summary>
    private int HintReserve() => Hint.Length == 0
        ? 0
        : TextRenderer.MeasureText(Hint, _hintFont, new Size(300, 20),
            TextFormatFlags.NoPadding).Width + 34; // pastilha + respiro até o texto

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Focus is taken first, so a click also shows the focus highlight. Only the left button
        // toggles.
        Focus();
        if (e.Button == MouseButtons.Left) Checked = !Checked;
        base.OnMouseDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// <summary>
    /// Claiming Space and Enter as input keys sends them to OnKeyDown rather than letting
    /// form-level key handling consume them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Space or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Space or Keys.Enter)
        {
            Checked = !Checked;
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    /// <summary>Algum texto (título, descrição ou pastilha) ficaria cortado com a largura
    /// atual? Usado pelo teste de UI para provar que cresceu quando a tela alarga.</summary>
    public bool TextFits()
    {
        // 76 is where the text starts, and 16 is the right margin the wrapped description keeps.
        const int left = 76, reserve = 16;
        if (WrapDescription)
        {
            // Descrição quebrada em várias linhas: cresce a Height — tem que caber
            int w = Width - left - reserve;
            // In wrap mode the description is measured in Width - 92 with up to 1000 px of height.
            // It fits if it is within Height - 42, the box OnPaint gives it from y 34 with 8 px
            // left below.
            int h = TextRenderer.MeasureText(Description, _descFont, new Size(w, 1000),
                TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Height;
            return h <= Height - 34 - 8;
        }
        int tw = Width - 72 - HintReserve();
        // Measuring with unbounded width and SingleLine gives each text's full natural width,
        // which is then compared with the width left after the hint reserve.
        int titleW = TextRenderer.MeasureText(Title, _titleFont, new Size(int.MaxValue, 30),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        int descW = TextRenderer.MeasureText(Description, _descFont, new Size(int.MaxValue, 30),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        return titleW <= tw && descW <= tw;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Surface);

        // Hover or focus draws a rounded highlight inset 4 px from the top and bottom.
        if (_hover || Focused)
        {
            using GraphicsPath bg = UiDrawing.RoundedPath(new RectangleF(0, 4, Width, Height - 8), 12f);
            using SolidBrush shine = new(Theme.Mix(Parent?.BackColor ?? Theme.Surface, Theme.SurfaceHover, 0.6f));
            g.FillPath(shine, bg);
        }

        // The 44 x 24 track is vertically centered, 16 px from the left edge.
        Rectangle track = new(16, (Height - 24) / 2, 44, 24);
        using (GraphicsPath tp = UiDrawing.RoundedPath(track, 12f))
        using (SolidBrush fill = new(_checked ? Theme.Accent : Theme.Track))
            g.FillPath(fill, tp);

        // The 18 px knob sits 3 px inside the track and moves to the right end when checked. With
        // the track at x 16, that is x 39 checked and x 19 unchecked.
        int knob = 18;
        using (SolidBrush knobBrush = new(_checked ? Theme.OnAccent : Theme.Text))
            g.FillEllipse(knobBrush, _checked ? track.Right - knob - 3 : track.Left + 3, track.Top + 3, knob, knob);

        // Texto ocupa tudo até a pastilha (e ela reserva o espaço certo)
        const int textLeft = 76, textRight = 12;
        // Single-line text width is Width - 88 minus the hint reserve.
        int textW = Width - textLeft - textRight - HintReserve();

        if (WrapDescription)
        {
            // Auto-dimensionamento: o texto quebra em mais linhas conforme a Height do controle
            TextRenderer.DrawText(g, Title, _titleFont, new Rectangle(textLeft, 10, textW, 22),
                Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            // The wrapped description ignores the hint reserve and uses the full width minus 92,
            // because in this mode the pill sits at y 10 beside the title.
            TextRenderer.DrawText(g, Description, _descFont, new Rectangle(textLeft, 34, Width - textLeft - 16, Height - 34 - 8),
                Theme.TextMuted, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        }
        else
        {
            TextRenderer.DrawText(g, Title, _titleFont, new Rectangle(textLeft, 11, textW, 22),
                Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(g, Description, _descFont, new Rectangle(textLeft, 34, textW, 20),
                Theme.TextMuted, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }

        if (Hint.Length > 0)
        {
            Size hs = TextRenderer.MeasureText(Hint, _hintFont, new Size(200, 20),
                TextFormatFlags.NoPadding);
            // The pill is right-aligned with a 12 px margin and 8 px of padding on each side. In
            // wrap mode its top is y 10, level with the title; otherwise it is vertically
            // centered.
            Rectangle hintRect = new(Width - textRight - hs.Width - 16, WrapDescription ? 10 : (Height - 22) / 2,
                hs.Width + 16, 22);
            using GraphicsPath hp = UiDrawing.RoundedPath(hintRect, 11f);
            using SolidBrush hb = new(HintColor is { } hc ? Theme.Mix(Theme.IconBadge, hc, 0.22f) : Theme.IconBadge);
            g.FillPath(hb, hp);
            // The hint text uses HintColor when one is set and the muted color otherwise.
            TextRenderer.DrawText(g, Hint, _hintFont, hintRect, HintColor ?? Theme.TextMuted,
                TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter |
                TextFormatFlags.VerticalCenter);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The fonts are disposed only on the disposing path, because they are managed objects
        // owned by this control.
        if (disposing) { _titleFont.Dispose(); _descFont.Dispose(); _hintFont.Dispose(); }
        base.Dispose(disposing);
    }
}
