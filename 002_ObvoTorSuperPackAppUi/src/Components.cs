using System.Drawing.Drawing2D;
using System.Runtime.Versioning;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Draws one icon from the flat line icon registry (Ui/Icons.cs) in the given colour. The icon is
/// chosen by name, so the UI never references any native image file.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class IconGlyph : Control
{
    /// <summary>Icon name (for example “settings”, “boot”, “process”).</summary>
    public string Key { get; set; } = "home";

    /// <summary>Stroke colour.</summary>
    public Color GlyphColor { get; set; } = Theme.Text;

    /// <summary>Stroke width.</summary>
    public float StrokeWidth { get; set; } = 1.7f;

    /// <summary>Initializes the icon.</summary>
    public IconGlyph()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    /// <inheritdoc />
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Fakes transparency by painting the parent's colour behind the strokes. With no parent
        // yet it falls back to black.
        e.Graphics.Clear(Parent?.BackColor ?? Color.Black);
    }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
        Icons.Draw(e.Graphics, Key, new RectangleF(0, 0, Width, Height), GlyphColor, StrokeWidth);
    }
}

/// <summary>
/// A selectable card: icon badge, title, description and collateral note, a status row with
/// hint and tags at the bottom, and a switch on the right. Clicking the switch, or pressing
/// Space or Enter, toggles the state; the optional “+” button (or P) requests adding the item
/// to the current preset.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ItemCard : Control
{
    /// <summary>Height used in every layout.</summary>
    public const int CardHeight = 250;
    /// <summary>Smallest and largest width a card can take.</summary>
    public const int MinWidth = 330, MaxWidth = 470;
    private const int Pad = 20;
    private const int IconSize = 40;
    private const int SwitchW = 44;
    private const int SwitchH = 24;
    private const int FooterH = 38;
    /// <summary>
    /// EndEllipsis cuts text that overflows its zone instead of spilling into the next one.
    /// </summary>
    private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
    private readonly Font _title = new(Theme.Family, 10.5f, FontStyle.Bold);
    private readonly Font _body = new(Theme.Family, 8.8f);
    private readonly Font _small = new(Theme.Family, 8.2f, FontStyle.Bold);
    private readonly Font _tag = new(Theme.Family, 7.3f, FontStyle.Bold);
    private string _description = "", _note = "", _hint = "";
    private string _icon = "settings";
    private Color _iconColor = Color.FromArgb(100, 116, 139);
    /// <summary>Tags shown in the status row, after the hint.</summary>
    public List<string> Tags { get; } = new();
    /// <summary>Status shown when the card is on.</summary>
    public string StatusOn { get; set; } = "Ligado";
    /// <summary>Status shown when the card is off.</summary>
    public string StatusOff { get; set; } = "Desligado";
    /// <summary>Extra detail appended to the title in <see cref="FullText"/>.</summary>
    public string Detail { get; set; } = "";
    private bool _checked, _hover, _overSwitch, _overPlus, _inPreset, _showPlus;

    /// Raised when the selection changes.
    public event EventHandler? CheckedChanged;
    /// Raised by the “add to current preset” button.
    public event EventHandler? PresetRequested;

    /// <summary>Initializes a card.</summary>
    public ItemCard()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        TabStop = true;
        Height = CardHeight;
        AccessibleRole = AccessibleRole.CheckButton;
        BackColor = Theme.Surface;
    }

    /// <summary>Card title.</summary>
    public string Title
    {
        get => Text;
        // Keeps the accessible name equal to the visible title.
        set { Text = value; AccessibleName = value; Invalidate(); }
    }

    /// <summary>Full explanation of the item.</summary>
    public string Description
    {
        get => _description;
        set { _description = value; Invalidate(); }
    }

    /// <summary>Collateral effect, drawn below the description.</summary>
    public string Note
    {
        get => _note;
        set { _note = value; Invalidate(); }
    }
    private Color _noteColor = Theme.TextMuted;
    /// <summary>Colour of the collateral note.</summary>
    public Color NoteColor
    {
        get => _noteColor;
        set { _noteColor = value; Invalidate(); }
    }

    /// <summary>Short label shown as the first, emphasized tag of the status row.</summary>
    public string Hint
    {
        get => _hint;
        set { _hint = value; Invalidate(); }
    }
    private Color _hintColor = Theme.TextMuted;
    /// <summary>Colour of the hint label.</summary>
    public Color HintColor
    {
        get => _hintColor;
        set { _hintColor = value; Invalidate(); }
    }

    /// <summary>Key of the line icon drawn on the card’s badge (a Ui.Icons name).</summary>
    public string IconKey
    {
        get => _icon;
        set { _icon = value; Invalidate(); }
    }
    /// <summary>Icon colour setting.</summary>
    public Color IconColor
    {
        get => _iconColor;
        set { _iconColor = value; Invalidate(); }
    }

    /// <summary>Shows the “+” button that adds the item to whatever preset is selected at that moment.</summary>
    public bool ShowPlus
    {
        get => _showPlus;
        set { _showPlus = value; Invalidate(); }
    }

    /// <summary>Marks the item as part of the current preset; the “+” turns into a check.</summary>
    public bool InPreset
    {
        get => _inPreset;
        // Invalidates only on an actual change. The other setters repaint unconditionally.
        set { if (_inPreset != value) { _inPreset = value; Invalidate(); } }
    }

    /// <summary>State in plain text; together with the colours it removes any ambiguity.</summary>
    public string StatusText => _checked ? StatusOn : StatusOff;

    /// <summary>Current state; raises <see cref="CheckedChanged"/> when it changes.</summary>
    public bool Checked
    {
        get => _checked;
        set
        {
            // Setting the same value does nothing and raises no event. A different value raises
            // CheckedChanged whether the change came from the user or from code.
            if (_checked == value) return;
            _checked = value;
            // The accessible description is updated before the event, so handlers and screen
            // readers see the new status text.
            AccessibleDescription = StatusText;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Title, detail, description and note as one text.</summary>
    public string FullText => Title + (Detail.Length > 0 ? "  (" + Detail + ")" : "")
                                     + "\n" + Description
                                     + (Note.Length > 0 ? "\n" + Note : "");

    /// <summary>Button that adds the item to the preset, at the bottom-right of the card.</summary>
    public Rectangle PlusRect => new(Width - Pad - SwitchH, Height - FooterH, SwitchH, SwitchH);
    private Rectangle SwitchRect => new(Width - Pad - SwitchW, 28, SwitchW, SwitchH);
    /// <summary>
    /// The width is the card width minus the icon size, with a floor of IconSize. At the minimum
    /// card width of 330 this gives 290 px.
    /// </summary>
    private Rectangle TitleRect => new(Pad, 74, Math.Max(IconSize, Width - IconSize), 46);

    /// <summary>Height actually taken by the title lines, capped at the title area.</summary>
    private int TitleHeight()
    {
        const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        // The 2000 px height lets the measure wrap freely, so the result is the real height. It is
        // then capped at the 46 px title zone.
        int needed = TextRenderer.MeasureText(Text, _title, new Size(TitleRect.Width, 2000), flags).Height;
        return Math.Min(TitleRect.Height, needed);
    }

    /// <summary>Text area: from below the title down to the status row.</summary>
    private Rectangle TextArea
    {
        get
        {
            // The text area starts 6 px below the height the title actually uses. A one-line title
            // therefore leaves more room for the description than a two-line one.
            int top = TitleRect.Y + TitleHeight() + 6;
            return new Rectangle(Pad, top, Math.Max(IconSize, Width - IconSize),
                Math.Max(34, Height - FooterH - 8 - top));
        }
    }

    private int MeasureH(string text, int width)
    {
        // Empty or null text measures as zero. Split relies on this to detect a missing note.
        if (string.IsNullOrEmpty(text)) return 0;
        return TextRenderer.MeasureText(text, _body, new Size(width, 2000),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
    }
    /// <summary>
    /// Measuring "Ag" covers both ascender and descender to give the height of one body line.
    /// </summary>
    private int LineH => TextRenderer.MeasureText("Ag", _body, new Size(1000, 100),
        TextFormatFlags.NoPadding).Height;

    /// <summary>How the text area is divided between description and note; the note takes at
    /// most three lines and leaves the description at least one.</summary>
    private (Rectangle top, Rectangle note) Split()
    {
        var area = TextArea;
        int lines = LineH;
        int need1 = MeasureH(Description, area.Width);
        int need2 = MeasureH(Note, area.Width);
        // With no note, the description gets the whole text area and the note rectangle stays
        // empty. The paint code checks for that empty rectangle.
        if (need2 == 0) return (area, Rectangle.Empty);
        // The note is capped at three body lines and must leave at least two lines plus the gap
        // for the description. For example, with a 15 px line and a 100 px area, the cap is
        // min(45, 100 - 30 - 6 = 64) = 45.
        int h2 = Math.Min(need2, Math.Min(3 * lines, area.Height - 2 * lines - 6));
        // The description gets what remains after the note and the 6 px gap. In the example that
        // is 100 - 45 - 6 = 49 px, and it is never allowed to fall below one line when drawn.
        int h1 = Math.Min(need1, area.Height - h2 - 6);
        return (new Rectangle(area.X, area.Y, area.Width, Math.Max(lines, h1)),
                new Rectangle(area.X, area.Y + Math.Max(lines, h1) + 6, area.Width, h2));
    }

    /// <summary>Whether title, description and note fit in their zones.</summary>
    public bool TextFits()
    {
        const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        if (TextRenderer.MeasureText(Text, _title, new Size(TitleRect.Width, 2000), flags).Height > TitleRect.Height)
            return false;
        var area = TextArea;
        // Measures the full text without the clamps that Split applies, so this reports whether
        // anything would be cut off or ellipsised when drawn.
        return MeasureH(Description, area.Width) + (Note.Length > 0 ? 6 + MeasureH(Note, area.Width) : 0) <= area.Height;
    }

    /// <inheritdoc />
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <inheritdoc />
    protected override void OnMouseLeave(EventArgs e)
    {
        // After the pointer leaves, no further MouseMove arrives, so hover state and the hand
        // cursor must be reset here.
        _hover = _overSwitch = _overPlus = false; Cursor = Cursors.Default; Invalidate(); base.OnMouseLeave(e);
    }

    /// <inheritdoc />
    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool over = SwitchRect.Contains(e.Location);
        bool plus = _showPlus && PlusRect.Contains(e.Location);
        // Repaints only when the hovered zone changes, not on every mouse move.
        if (over != _overSwitch || plus != _overPlus)
        {
            _overSwitch = over; _overPlus = plus;
            Cursor = over || plus ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    /// <inheritdoc />
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Any mouse button focuses the card, so keyboard toggling and the focus frame follow the
        // last click.
        Focus();
        if (e.Button == MouseButtons.Left)
        {
            // Only the switch toggles the state. A click elsewhere on the card just focuses it.
            if (SwitchRect.Contains(e.Location)) Checked = !Checked;
            else if (_showPlus && PlusRect.Contains(e.Location)) PresetRequested?.Invoke(this, EventArgs.Empty);
        }
        base.OnMouseDown(e);
    }

    /// <inheritdoc />
    protected override bool IsInputKey(Keys keyData)
    {
        // Declaring Enter and Space as input keys makes them reach OnKeyDown. Otherwise the form's
        // dialog-key handling may consume them before the card sees them.
        return keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
    }

    /// <inheritdoc />
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            Checked = !Checked;
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.P && e.Modifiers == Keys.None && _showPlus)
        {
            PresetRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    /// <inheritdoc />
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    /// <inheritdoc />
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent colour makes the corners outside the rounded path blend with the
        // background.
        g.Clear(Parent?.BackColor ?? Theme.Background);
        // The half-pixel offset and the one-pixel shrink keep the 1 px frame fully inside the
        // control.
        using (var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 12))
        {
            using var fill = UiDrawing.CardBrush(path, _hover);
            g.FillPath(fill, path);
            using var frame = new Pen(
                Focused ? Theme.TextMuted
                : _checked ? Theme.Mix(Theme.Border, Theme.Accent, 0.45f) : Theme.Border);
            g.DrawPath(frame, path);
        }
        // Icon badge with the line icon drawn on top of it in the accent colour.
        var badge = new Rectangle(Pad, Pad, IconSize, IconSize);
        UiDrawing.IconBadge(g, badge);
        // A 20 px icon inset by 10 px sits centred in the 40 px badge.
        Icons.Draw(g, _icon, new RectangleF(badge.X + 10, badge.Y + 10, 20, 20), Theme.Accent, 1.6f);
        TextRenderer.DrawText(g, Text, _title, TitleRect, Theme.Text, Wrap);
        var (top, note) = Split();
        TextRenderer.DrawText(g, Description, _body, top, Theme.TextMuted, Wrap);
        if (note != Rectangle.Empty)
        {
            TextRenderer.DrawText(g, Note, _body, note, _noteColor, Wrap);
        }
        // Status row: dot and status text, then hint and tags, then the “+” button and the switch.
        int footTop = Height - FooterH + 2;
        var stateColor = _checked ? Theme.StatusOk : Theme.TextMuted;
        using (var dot = new SolidBrush(stateColor))
            g.FillEllipse(dot, Pad, footTop + 7, 7, 7);
        var stateSize = TextRenderer.MeasureText(StatusText, _small, new Size(400, 20), TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, StatusText, _small, new Rectangle(33, footTop, stateSize.Width + 2, 20),
            stateColor, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        // The status text starts at x 33, which is the 20 px padding plus the 7 px dot and a small
        // gap. Tags begin 10 px after it.
        int tagX = 33 + stateSize.Width + 10;
        // Tags stop before the "+" button when it is shown, otherwise at the right padding.
        int tagLimit = _showPlus ? PlusRect.X - 6 : Width - Pad;
        var infos = new List<(string text, Color color, bool filled)>();
        // The hint always comes first and is the only filled, tinted badge.
        if (_hint.Length > 0) infos.Add((_hint, _hintColor, true));
        foreach (var tag in Tags)
            infos.Add((tag, Theme.TextMuted, false));
        foreach (var (text, tagColor, emphasized) in infos)
        {
            var size = TextRenderer.MeasureText(text, _tag, new Size(300, 20), TextFormatFlags.NoPadding);
            var badgeRect = new Rectangle(tagX, footTop + 1, size.Width + 14, 19);
            // Tags that do not fit are dropped along with every tag after them. Nothing wraps to a
            // second row.
            if (badgeRect.Right > tagLimit) break; // never over the button or the switch
            using (var path = UiDrawing.RoundedPath(badgeRect, 10))
            using (var fill = new SolidBrush(emphasized ? Theme.Mix(Theme.Surface, tagColor, 0.2f) : Theme.IconBadge))
                g.FillPath(fill, path);
            TextRenderer.DrawText(g, text, _tag, badgeRect, tagColor,
                TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            tagX = badgeRect.Right + 6;
        }
        if (_showPlus) PaintPlus(g);
        PaintSwitch(g);
    }

    private void PaintPlus(Graphics g)
    {
        var bar = PlusRect;
        var edge = _inPreset ? Theme.Accent : _overPlus ? Theme.AccentHover : Theme.Border;
        using (var path = UiDrawing.RoundedPath(bar, 8))
        {
            using (var fill = new SolidBrush(_inPreset ? Theme.Accent : _overPlus ? Theme.SurfaceHover : Theme.Surface))
                g.FillPath(fill, path);
            using var outline = new Pen(edge, 1f);
            g.DrawPath(outline, path);
        }
        using var glyph = new Pen(_inPreset ? Theme.OnAccent : _overPlus ? Theme.AccentHover : Theme.TextMuted, 1.8f)
        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        float cx = bar.X + bar.Width / 2f, cy = bar.Y + bar.Height / 2f;
        if (_inPreset)
        {
            // When the item is in the preset, a check mark replaces the plus sign.
            g.DrawLines(glyph, new[] { new PointF(cx - 5, cy), new PointF(cx - 1.5f, cy + 3.5f), new PointF(cx + 5, cy - 4) });
        }
        else
        {
            g.DrawLine(glyph, cx - 5, cy, cx + 5, cy);
            g.DrawLine(glyph, cx, cy - 5, cx, cy + 5);
        }
    }

    private void PaintSwitch(Graphics g)
    {
        var bar = SwitchRect;
        var fill = _checked ? Theme.Accent : Theme.Track;
        using (var path = UiDrawing.RoundedPath(bar, bar.Height / 2f))
        using (var brush = new SolidBrush(fill))
            g.FillPath(brush, path);
        int d = bar.Height - 6;
        using var knob = new SolidBrush(_checked ? Theme.OnAccent : Theme.Text);
        // The knob diameter is the switch height minus 6, which is 18 px. It sits 3 px from the
        // left edge when off and 3 px from the right edge when on.
        g.FillEllipse(knob, _checked ? bar.Right - d - 3 : bar.Left + 3, bar.Top + 3, d, d);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // The card creates these fonts itself and releases them when it is disposed.
        if (disposing) { _title.Dispose(); _body.Dispose(); _small.Dispose(); _tag.Dispose(); }
        base.Dispose(disposing);
    }
}
