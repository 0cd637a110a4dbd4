/*
 * Draws one tweak as a fixed-height card with an icon, title, description, a footer with status,
 * tags, a "+" preset button and a "Saiba mais" link, and an on/off switch at the top right. The
 * card never changes the tweak itself. Clicks and keys only raise ToggleRequested, DetailRequested
 * or PresetRequested, and the owner then sets Status, Busy, CanTurnOff, Locked and InPreset, which
 * repaint the card. Every layout rectangle is recomputed from the current Width and Height, so
 * painting and mouse hit-testing always use the same geometry. Hover flags set in the mouse
 * handlers drive the cursor and the highlight colors.
 */
using System.Drawing.Drawing2D;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.App.Ui;

public sealed class OptCard : Control
{
    /// <summary>
    /// The constructor assigns this height, and the footer and description math below assumes it.
    /// </summary>
    public const int CardHeight = 216;
    public const int MinWidth = 330;
    public const int MaxWidth = 470;

    private const int Pad = 20;
    private const int IconSize = 40;
    private const int SwitchW = 44, SwitchH = 24;
    /// <summary>
    /// The footer band sits at the bottom of the card, so footerTop is 216 - 38 + 2 = 180.
    /// </summary>
    private const int FooterH = 38;

    /// <summary>
    /// The card owns these fonts, and Dispose releases them.
    /// </summary>
    private readonly Font _title = new(Theme.Family, 10.5f, FontStyle.Bold);
    private readonly Font _body = new(Theme.Family, 8.8f);
    private readonly Font _small = new(Theme.Family, 8.2f, FontStyle.Bold);
    private readonly Font _tag = new(Theme.Family, 7.3f, FontStyle.Bold);

    private TweakStatus _status;
    /// <summary>
    /// When false, an Applied status reads "Ligado (já estava ativo)", and the status dot and
    /// switch are drawn muted.
    /// </summary>
    private bool _canTurnOff = true;
    private bool _busy;
    private bool _hover;
    /// <summary>
    /// These hit-test flags change only in OnMouseMove, and OnMouseLeave clears them.
    /// </summary>
    private bool _overSwitch;
    private bool _overLink;
    private bool _overPlus;
    private bool _inPreset;
    private bool _locked;

    public SystemTweak Tweak { get; }
    public event EventHandler? ToggleRequested;
    public event EventHandler? DetailRequested;
    public event EventHandler? PresetRequested;

    public OptCard(SystemTweak tweak)
    {
        Tweak = tweak;
        // The whole card is drawn in OnPaint, so ResizeRedraw is needed because every rectangle
        // depends on the size. Selectable together with TabStop lets the card take keyboard focus.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        Height = CardHeight;
        // The CheckButton role matches the switch. AccessibleDescription is refreshed from
        // StatusText by the Status setter.
        AccessibleRole = AccessibleRole.CheckButton;
        AccessibleName = tweak.Title;
        Text = tweak.Title;
        BackColor = Theme.Surface;
    }

    /// <summary>
    /// Locked and InPreset repaint only when their value actually changes, while the other setters
    /// always invalidate.
    /// </summary>
    public TweakStatus Status { get => _status; set { _status = value; AccessibleDescription = StatusText; Invalidate(); } }
    public bool CanTurnOff { get => _canTurnOff; set { _canTurnOff = value; Invalidate(); } }
    public bool Busy { get => _busy; set { _busy = value; Invalidate(); } }
    public bool Locked { get => _locked; set { if (_locked != value) { _locked = value; Invalidate(); } } }
    public bool InPreset { get => _inPreset; set { if (_inPreset != value) { _inPreset = value; Invalidate(); } } }

    public string StatusText => _status switch
    {
        TweakStatus.Applied => _canTurnOff ? "Ligado" : "Ligado (já estava ativo)",
        TweakStatus.Partial => "Parcial",
        _ => "Desligado",
    };

    /// <summary>
    /// A non-empty Note is appended after a single space.
    /// </summary>
    public string DescriptionText => string.IsNullOrEmpty(Tweak.Note)
        ? Tweak.Description : Tweak.Description + " " + Tweak.Note;

    /// <summary>Tags exibidas no rodapé. "Plano pago" vem antes do risco e dos objetivos.</summary>
    public IReadOnlyList<string> Tags
    {
        get
        {
            // Order matters for the footer, since painting drops tags from the end when space runs
            // out. The paid-plan tag comes first, then the risk name (skipped for Safe), then each
            // offered goal whose flag is set in Tweak.Goals, in TweakGoals.Offered order.
            List<string> tags = [];
            if (_locked) tags.Add("Plano pago");
            if (Tweak.Risk != TweakRisk.Safe) tags.Add(TweakCatalog.RiskName(Tweak.Risk));
            foreach (TweakGoal goal in TweakGoals.Offered)
                if ((Tweak.Goals & goal) != 0) tags.Add(TweakGoals.Tag(goal));
            return tags;
        }
    }

    /// <summary>
    /// The switch is pinned to the top right. For example, Width 400 puts it at x = 400 - 20 - 44 =
    /// 336.
    /// </summary>
    private Rectangle SwitchRect => new(Width - Pad - SwitchW, 28, SwitchW, SwitchH);
    /// <summary>
    /// The title starts at y 74, below the icon badge that ends at 60. Its width is Width -
    /// IconSize, but never less than IconSize.
    /// </summary>
    private Rectangle TitleRect => new(Pad, 74, Math.Max(IconSize, Width - IconSize), 46);
    /// <summary>Altura real do título, limitada à área do título; decide onde a descrição começa.</summary>
    private int TitleHeight()
    {
        // The tall measuring height lets the text wrap freely, and the cap at 46 keeps a long
        // title from pushing the description down further.
        var size = TextRenderer.MeasureText(Text, _title, new Size(TitleRect.Width, 2000),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        return Math.Min(TitleRect.Height, size.Height);
    }

    private Rectangle DescRect
    {
        get
        {
            // Example: a title 20 px tall gives top 74 + 20 + 6 = 100 and a height of max(34, 216
            // - 38 - 8 - 100) = 70.
            int top = TitleRect.Y + TitleHeight() + 6;
            return new Rectangle(Pad, top, Math.Max(IconSize, Width - IconSize),
                Math.Max(34, Height - FooterH - 8 - top));
        }
    }
    private Rectangle LinkRect
    {
        get
        {
            // The link is right-aligned Pad pixels from the right edge, and its width is the
            // measured text width.
            Size s = TextRenderer.MeasureText("Saiba mais", _small, new Size(int.MaxValue, Pad), TextFormatFlags.NoPadding);
            return new Rectangle(Width - Pad - s.Width, Height - FooterH + 2, s.Width, Pad);
        }
    }
    /// <summary>
    /// The "+" button sits 10 px to the left of the link, so it moves with the link's measured
    /// width.
    /// </summary>
    public Rectangle PlusRect => new(LinkRect.X - 10 - SwitchH, Height - FooterH, SwitchH, SwitchH);

    /// <summary>Verdadeiro quando o título cabe na área do título do cartão.</summary>
    public bool TextFits() => TextRenderer.MeasureText(Text, _title, new Size(TitleRect.Width, 2000),
        TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height <= TitleRect.Height;

    /// <summary>Verdadeiro quando a descrição não cabe no cartão.</summary>
    public bool DescriptionCut => TextRenderer.MeasureText(DescriptionText, _body,
        new Size(DescRect.Width, 2000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height > DescRect.Height;

    /// <summary>
    /// These names are passed to Icons.Draw. Any category not listed falls back to "cog".
    /// </summary>
    public static string IconFor(TweakCategory c) => c switch
    {
        TweakCategory.Performance => "gauge",
        TweakCategory.Gaming => "gamepad-2",
        TweakCategory.Privacy => "shield",
        TweakCategory.Interface => "monitor",
        TweakCategory.System => "settings-2",
        TweakCategory.Network => "sliders-horizontal",
        _ => "cog",
    };

    /// <summary>Ajustes avançados usam "cog"; os demais, o ícone da categoria.</summary>
    public static string IconFor(SystemTweak t) => t.Advanced ? "cog" : IconFor(t.Category);

    /// <summary>Cor de acento por categoria.</summary>
    public static Color ColorFor(TweakCategory c) => c switch
    {
        TweakCategory.Gaming => Color.FromArgb(34, 160, 90),
        TweakCategory.Performance => Color.FromArgb(240, 120, 30),
        TweakCategory.Privacy => Color.FromArgb(14, 150, 220),
        TweakCategory.Interface => Color.FromArgb(150, 85, 230),
        TweakCategory.Network => Color.FromArgb(20, 170, 150),
        _ => Color.FromArgb(100, 116, 139),
    };

    /// <summary>
    /// _hover switches the card brush to its hover variant.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving resets every hit flag and the cursor, so no highlight stays behind.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _overSwitch = _overLink = _overPlus = false; Cursor = Cursors.Default; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The card repaints only when the pointer crosses into or out of a region. The switch
        // shows a hand cursor only when not busy.
        bool sw = SwitchRect.Contains(e.Location), lk = LinkRect.Contains(e.Location), plus = PlusRect.Contains(e.Location);
        if (sw != _overSwitch || lk != _overLink || plus != _overPlus)
        {
            _overSwitch = sw;
            _overLink = lk;
            _overPlus = plus;
            Cursor = (sw && !_busy) || lk || plus ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Any click focuses the card, so Enter, Space and P work right away and the focused border
        // shows.
        Focus();
        if (e.Button == MouseButtons.Left)
        {
            // The switch is checked first, then the link, then the plus button. A click on the
            // switch while busy does nothing, and non-left buttons only focus the card.
            if (SwitchRect.Contains(e.Location) && !_busy) ToggleRequested?.Invoke(this, EventArgs.Empty);
            else if (LinkRect.Contains(e.Location)) DetailRequested?.Invoke(this, EventArgs.Empty);
            else if (PlusRect.Contains(e.Location)) PresetRequested?.Invoke(this, EventArgs.Empty);
        }
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Without this, Enter and Space would be handled as dialog keys and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The "is" pattern binds before "&&", so this reads (Enter or Space) and not busy. While
        // busy, those keys fall through to the P check and do nothing.
        if (e.KeyCode is Keys.Enter or Keys.Space && !_busy)
        {
            ToggleRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.P && e.Modifiers == Keys.None) { PresetRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Focus changes the border color, so gaining or losing it must repaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing with the parent's color blends the corners outside the rounded path into the
        // background.
        g.Clear(Parent?.BackColor ?? Theme.Background);
        using (GraphicsPath card = UiDrawing.RoundedPath(new RectangleF(.5f, .5f, Width - 1f, Height - 1f), 12))
        {
            // Border priority is: focused (muted text color), then applied (accent tint),
            // otherwise the plain border.
            using (Brush b = UiDrawing.CardBrush(card, _hover)) g.FillPath(b, card);
            using Pen p = new(Focused ? Theme.TextMuted :
                _status == TweakStatus.Applied ? Theme.Mix(Theme.Border, Theme.Accent, .45f) : Theme.Border, 1f);
            g.DrawPath(p, card);
        }

        Rectangle icon = new(Pad, Pad, IconSize, IconSize);
        UiDrawing.IconBadge(g, icon);
        // The 20 px glyph is inset by 10 px, which centers it in the 40 px badge.
        Icons.Draw(g, IconFor(Tweak), new RectangleF(icon.X + 10, icon.Y + 10, 20, 20), Theme.Accent, 1.75f);

        TextRenderer.DrawText(g, Text, _title, TitleRect, Theme.Text,
            TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, DescriptionText, _body, DescRect, Theme.TextMuted,
            TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        int footerTop = Height - FooterH + 2;
        // The status text is drawn in this same color, so dot and label always agree, and "already
        // active" shows as muted.
        Color dot = _status switch
        {
            TweakStatus.Applied => _canTurnOff ? Theme.StatusOk : Theme.TextMuted,
            TweakStatus.Partial => Theme.StatusWarning,
            _ => Theme.TextMuted,
        };
        using (SolidBrush db = new(dot)) g.FillEllipse(db, Pad, footerTop + 7, 7, 7);
        // The label starts at x 33, just right of the 7 px dot drawn at x 20.
        Size ss = TextRenderer.MeasureText(StatusText, _small, new Size(400, Pad), TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, StatusText, _small, new Rectangle(33, footerTop, ss.Width + 2, Pad), dot,
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        int tagX = 33 + ss.Width + 10;
        // Tags must end 6 px before the plus button.
        int limit = PlusRect.X - 6;
        foreach (string tag in Tags)
        {
            Size ts = TextRenderer.MeasureText(tag, _tag, new Size(300, Pad), TextFormatFlags.NoPadding);
            Rectangle pill = new(tagX, footerTop + 1, ts.Width + 14, 19);
            // Layout stops at the first tag that does not fit, so later tags are dropped even if
            // they are shorter.
            if (pill.Right > limit) break;
            // Tags are recognised by their text, so only tags with exactly these texts get the
            // tinted warning pill.
            bool danger = tag == "Atenção" || tag == "Risco alto";
            Color accent = tag == "Risco alto" ? Color.FromArgb(255, 110, 100)
                         : tag == "Atenção" ? Theme.StatusWarning : Theme.TextMuted;
            using (GraphicsPath path = UiDrawing.RoundedPath(pill, 10))
            using (SolidBrush tb = new(danger ? Theme.Mix(Theme.Surface, accent, .2f) : Theme.IconBadge))
                g.FillPath(tb, path);
            TextRenderer.DrawText(g, tag, _tag, pill, accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            tagX = pill.Right + 6;
        }

        TextRenderer.DrawText(g, "Saiba mais", _small, LinkRect,
            _overLink ? Theme.AccentHover : Theme.TextMuted,
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // The plus button and switch are painted last, so they sit above everything drawn earlier.
        PaintPlus(g);
        PaintSwitch(g);
    }

    /// <summary>Botão '+' do rodapé: vazio adiciona o ajuste a um perfil; preenchido indica que já está em um.</summary>
    private void PaintPlus(Graphics g)
    {
        Rectangle r = PlusRect;
        // When in a preset, the button is filled with accent and shows a check mark. Otherwise it
        // is an outlined plus whose border and glyph take the hover color.
        Color border = _inPreset ? Theme.Accent : _overPlus ? Theme.AccentHover : Theme.Border;
        using (GraphicsPath path = UiDrawing.RoundedPath(r, 8))
        {
            using (SolidBrush fill = new(_inPreset ? Theme.Accent
                : _overPlus ? Theme.SurfaceHover : Theme.Surface))
                g.FillPath(fill, path);
            using Pen p = new(border);
            g.DrawPath(p, path);
        }
        using Pen icon = new(_inPreset ? Theme.OnAccent : _overPlus ? Theme.AccentHover : Theme.TextMuted, 1.8f)
        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        // The check mark and plus are drawn relative to the button's center, each about 10 px
        // wide.
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        if (_inPreset)
            g.DrawLines(icon, [new PointF(cx - 5, cy), new PointF(cx - 1.5f, cy + 3.5f), new PointF(cx + 5, cy - 4)]);
        else
        {
            g.DrawLine(icon, cx - 5, cy, cx + 5, cy);
            g.DrawLine(icon, cx, cy - 5, cx, cy + 5);
        }
    }

    private void PaintSwitch(Graphics g)
    {
        Rectangle r = SwitchRect;
        // The switch has three positions: Applied is on, Partial is a warning-tinted middle state,
        // and anything else is off.
        bool on = _status == TweakStatus.Applied;
        bool mixed = _status == TweakStatus.Partial;
        Color track = on ? Theme.Accent : mixed ? Theme.Mix(Theme.Track, Theme.StatusWarning, .55f) : Theme.Track;
        // These overrides apply in order: applied-but-cannot-turn-off fades the accent, then busy
        // blends the result halfway toward the surface.
        if (on && !_canTurnOff) track = Theme.Mix(Theme.Surface, Theme.Accent, .45f);
        if (_busy) track = Theme.Mix(track, Theme.Surface, .5f);
        using (GraphicsPath tp = UiDrawing.RoundedPath(r, r.Height / 2f))
        using (SolidBrush tb = new(track)) g.FillPath(tb, tp);

        int d = r.Height - 6;
        // With SwitchH 24 the knob is d = 18. At x 336 it lands at 359 when on, 349 when partial
        // ((44 - 18) / 2 = 13) and 339 when off.
        int knobX = on ? r.Right - d - 3 : mixed ? r.Left + (r.Width - d) / 2 : r.Left + 3;
        using SolidBrush kb = new(on ? Theme.OnAccent : Theme.Text);
        g.FillEllipse(kb, knobX, r.Top + 3, d, d);
    }

    protected override void Dispose(bool disposing)
    {
        // The fonts are released only on explicit disposal.
        if (disposing) { _title.Dispose(); _body.Dispose(); _small.Dispose(); _tag.Dispose(); }
        base.Dispose(disposing);
    }
}
