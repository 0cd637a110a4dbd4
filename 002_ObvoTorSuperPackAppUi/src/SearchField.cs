/*
 * A search pill that hosts a borderless TextBox and draws the rest itself: the rounded background,
 * the border, the magnifier and a "Ctrl K" hint. The inner box handles typing. Text changes and
 * focus changes are raised as events and repaint the pill, because the border colour and the hint
 * depend on focus and on whether the box is empty. Enter, Escape, Up and Down go to the NavKey
 * handler, which decides whether to consume them.
 */
using System.Drawing.Drawing2D;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Campo de busca (pílula com lupa + <c>Ctrl K</c>). Encapsula um
/// TextBox para ter placeholder, margens e teclas de navegação.
/// </summary>
public sealed class SearchField : Control
{
    private readonly TextBox _box = new();
    /// <summary>
    /// Tracks whether the inner box has focus; OnPaint uses it to pick the accent border and the
    /// darker magnifier, and to hide the hint.
    /// </summary>
    private bool _focused;

    public bool ShowHint { get; set; } = true;
    public TextBox Box => _box;
    public string Query
    {
        get => _box.Text;
        set => _box.Text = value;
    }

    public event Action<string>? QueryChanged;
    public event Func<Keys, bool>? NavKey;
    public event Action? BoxFocused;
    public event Action? Blurred;

    public SearchField()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(280, 30);
        Cursor = Cursors.IBeam;

        _box.BorderStyle = BorderStyle.None;
        _box.BackColor = Theme.Surface;
        _box.ForeColor = Theme.Text;
        _box.Font = new Font(Theme.Family, 9.5f);
        _box.PlaceholderText = "Procurar…";
        _box.MaxLength = 60;
        _box.TextChanged += (_, _) => { QueryChanged?.Invoke(_box.Text); Invalidate(); };
        _box.GotFocus += (_, _) => { _focused = true; Invalidate(); BoxFocused?.Invoke(); };
        _box.LostFocus += (_, _) => { _focused = false; Invalidate(); Blurred?.Invoke(); };
        // Marking these keys as input keys lets KeyDown receive them instead of the form treating
        // them as dialog or navigation keys.
        _box.PreviewKeyDown += (_, e) => { if (e.KeyCode is Keys.Enter or Keys.Escape or Keys.Up or Keys.Down) e.IsInputKey = true; };
        // The key is suppressed only when a handler returns true; with no subscriber it reaches
        // the TextBox as usual.
        _box.KeyDown += (_, e) => { if (NavKey?.Invoke(e.KeyCode) == true) { e.Handled = true; e.SuppressKeyPress = true; } };
        Controls.Add(_box);
        LayoutBox();
    }

    public void FocusBox() { _box.Focus(); _box.SelectAll(); }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutBox();
    }

    private void LayoutBox()
    {
        int h = _box.PreferredHeight;
        // Text starts at x=34, past the magnifier, and 60px are kept free on the right for the
        // hint. At the default width of 280 the box is 186 wide, and it is never narrower than 40.
        _box.SetBounds(34, (Height - h) / 2, Math.Max(40, Width - 34 - 60), h);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A click anywhere on the pill, the magnifier included, moves focus to the text box.
        _box.Focus();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's colour makes the corners outside the rounded path blend into
        // the background.
        g.Clear(Parent?.BackColor ?? Theme.Background);
        using (var p = UiDrawing.RoundedPath(new RectangleF(.5f, .5f, Width - 1, Height - 1), Theme.R(8)))
        {
            using (var b = new SolidBrush(Theme.Surface)) g.FillPath(b, p);
            using (var pn = new Pen(_focused ? Theme.Accent : Theme.Border, 1f)) g.DrawPath(pn, p);
        }
        // Lupa desenhada à mão.
        using (var pen = new Pen(_focused ? Theme.Text : Theme.TextMuted, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawEllipse(pen, 12, Height / 2f - 6, 9, 9);
            g.DrawLine(pen, 20.5f, Height / 2f + 2.5f, 24.5f, Height / 2f + 6.5f);
        }
        if (ShowHint && _box.Text.Length == 0 && !_focused)
        {
            using var hintFont = new Font(Theme.Family, 8f, FontStyle.Bold);
            // The hint spans from Width-56 to Width-8, inside the 60px strip that LayoutBox leaves
            // free.
            TextRenderer.DrawText(g, "Ctrl K", hintFont,
                new Rectangle(Width - 56, 0, 48, Height),
                Theme.TextMuted,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
