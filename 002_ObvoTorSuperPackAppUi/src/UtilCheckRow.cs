using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Checkbox row of the utilities screen: a Switch-style checkbox, the title (whole
/// row), and an optional status pill at the right (e.g. "Admin" in amber when the tool needs
/// to be run as administrator). Painted by hand; full keyboard and screen-reader support.</summary>
public sealed class UtilCheckRow : Control
{
    private bool _checked;
    private bool _hover;

    /// <summary>The row's title (the control caption).</summary>
    public string Title
    {
        get => Text;
        set { Text = value; Invalidate(); }
    }

    /// <summary>Status pill text shown at the right of the row ("" hides it).</summary>
    public string Status { get; private set; } = "";

    /// <summary>Status pill text color (never the only indication of its value).</summary>
    public Color StatusColor { get; private set; } = Theme.TextMuted;

    public event EventHandler? CheckedChanged;

    private readonly Font _font = new(Theme.Family, 9.5f);
    private readonly Font _small = new(Theme.Family, 8.5f, FontStyle.Bold);

    public UtilCheckRow()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        Height = 32;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            // Setting the same value does nothing, so CheckedChanged fires only on a real change.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Sets the trailing status pill (empty text hides it; <paramref name="color"/>
    /// colors the text, e.g. amber for "Admin").</summary>
    public void SetStatus(string text, Color color)
    {
        Status = text;
        StatusColor = color;
        Invalidate();
    }

    /// <summary>
    /// This is the pill width plus 12 pixels of padding, or 0 when there is no status. TextFits and
    /// OnPaint both depend on it, so they agree on how much room is left.
    /// </summary>
    private int StatusWidth => Status.Length == 0 ? 0 : TextRenderer.MeasureText(Status, _small, new Size(400, 20), TextFormatFlags.NoPadding).Width + 12;

    /// <summary>True when the title fits without ellipsis (test-friendly geometry assert).</summary>
    public bool TextFits() =>
        TextRenderer.MeasureText(Text, _font, new Size(int.MaxValue, 24), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width <= Width - 40 - StatusWidth;

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Takes focus on any mouse button, so the focus highlight and keyboard toggling follow the
        // click. Only the left button toggles.
        Focus();
        if (e.Button == MouseButtons.Left) Checked = !Checked;
        base.OnMouseDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            Checked = !Checked;
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clears to the parent's colour so the rounded hover shape blends with its surroundings.
        g.Clear(Parent?.BackColor ?? Theme.Surface);

        if (_hover || Focused)
        {
            // The half-pixel inset keeps the anti-aliased edge inside the client area.
            using var fill = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 8f);
            using var brush = new SolidBrush(Theme.SurfaceHover);
            g.FillPath(brush, fill);
        }

        // Switch-style checkbox at the left: an 18px rounded box; accent fill + check
        // when checked, a 1.5px track outline when not.
        var box = new RectangleF(8f, (Height - 18) / 2f, 18f, 18f);
        using (var path = UiDrawing.RoundedPath(box, 5f))
        {
            if (_checked)
            {
                using var fill = new SolidBrush(Theme.Accent);
                g.FillPath(fill, path);
            }
            using var outline = new Pen(_checked ? Theme.Accent : Theme.Track, 1.5f);
            g.DrawPath(outline, path);
        }
        if (_checked)
        {
            using var check = new Pen(Theme.OnAccent, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            g.DrawLines(check, new[]
            {
                new PointF(box.Left + 4.5f, box.Top + 9.5f),
                new PointF(box.Left + 8f, box.Top + 13f),
                new PointF(box.Left + 14f, box.Top + 5.5f),
            });
        }

        var statusWidth = StatusWidth;
        TextRenderer.DrawText(g, Text, _font,
            new Rectangle(34, 0, Math.Max(10, Width - 34 - statusWidth - 8), Height), Theme.Text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

        if (statusWidth > 0)
        {
            TextRenderer.DrawText(g, Status, _small,
                new Rectangle(Width - statusWidth - 4, 0, statusWidth, Height), StatusColor,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _font.Dispose();
            _small.Dispose();
        }
        base.Dispose(disposing);
    }
}
