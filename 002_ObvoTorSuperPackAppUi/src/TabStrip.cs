/*
 * A hand-painted tab bar. Measure lays the tab names out left to right, each box as wide as its
 * text plus 28 pixels, with 4 pixels between boxes. Painting and hit testing both rebuild these
 * boxes from the current font and names. Mouse moves update the hover index, and a press selects
 * the tab under the cursor through SelectedIndex, which raises SelectedChanged.
 */
namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Faixa de abas: nomes lado a lado, a ativa sublinhada no acento.</summary>
public sealed class TabStrip : Control
{
    private string[] _tabs = [];
    private int _selected;
    /// <summary>
    /// -1 means no tab is under the pointer.
    /// </summary>
    private int _hover = -1;
    private readonly List<Rectangle> _boxes = new();

    public event EventHandler? SelectedChanged;

    public TabStrip()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 42;
        BackColor = Theme.Background;
        Font = new Font(Theme.Family, 10f, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }

    public string[] Tabs
    {
        get => _tabs;
        // Clamps the selection into the new list without raising SelectedChanged: with two tabs,
        // index 3 becomes 1, and an empty list gives 0.
        set { _tabs = value ?? []; _selected = Math.Min(_selected, Math.Max(0, _tabs.Length - 1)); Invalidate(); }
    }

    /// <summary>Aba ativa; trocar dispara <see cref="SelectedChanged"/>.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Out-of-range values and the current tab are ignored, so SelectedChanged fires only
            // on a real change.
            if (value < 0 || value >= _tabs.Length || value == _selected) return;
            _selected = value;
            Invalidate();
            SelectedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Measure(Graphics g)
    {
        _boxes.Clear();
        var x = 0;
        foreach (var t in _tabs)
        {
            // Example: texts 40 and 60 pixels wide give boxes spanning 0..68 and 72..160.
            var w = TextRenderer.MeasureText(g, t, Font, Size.Empty, TextFormatFlags.NoPadding).Width + 28;
            _boxes.Add(new Rectangle(x, 0, w, Height));
            x += w + 4;
        }
    }

    private int HitTest(Point p)
    {
        // The boxes are rebuilt here and not reused from the last paint, so hits follow the
        // current tabs and font.
        using var g = CreateGraphics();
        Measure(g);
        // Returns -1 when the point falls in a gap or past the last tab.
        return _boxes.FindIndex(b => b.Contains(p));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var h = HitTest(e.Location);
        if (h != _hover) { _hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        var i = HitTest(e.Location);
        if (i >= 0) SelectedIndex = i;
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        Measure(g);
        using (var line = new Pen(Theme.Border)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
        for (var i = 0; i < _boxes.Count; i++)
        {
            var r = _boxes[i];
            var color = i == _selected ? Theme.Text : i == _hover ? Theme.Mix(Theme.TextMuted, Theme.Text, 0.6f) : Theme.TextMuted;
            TextRenderer.DrawText(g, _tabs[i], Font, r, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            // The underline is inset 10 pixels on each side and runs 3 pixels tall along the
            // bottom edge.
            if (i == _selected)
                using (var b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, r.X + 10, Height - 3, r.Width - 20, 3);
        }
    }
}
