/*
 * Records a keyboard shortcut into a HotKey value. A click toggles recording, and while recording
 * ProcessCmdKey intercepts keys before normal command handling, turning the first non-modifier key
 * plus any held Alt, Control or Shift into the new value. Recording and Value each repaint and
 * raise their event only on a real change. OnPaint then shows either the prompt in the accent
 * color or the formatted shortcut. Losing focus ends recording.
 */
global using ObvoTor.SuperPack.App.Ui.Controls;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui.Controls;

/// <summary>
/// Campo de atalho: um clique começa a gravar, a próxima combinação (com pelo menos uma tecla
/// que não seja modificadora) vira o valor. Esc cancela; Backspace/Delete deixa sem atalho.
/// </summary>
public sealed class HotKeyBox : Control
{
    /// <summary>
    /// Never null, because the Value setter turns null into an empty HotKey.
    /// </summary>
    private HotKey _value = new();
    private bool _recording;

    public event EventHandler? ValueChanged;
    public event EventHandler? RecordingChanged;

    public HotKeyBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Size = new Size(210, 34);
        TabStop = true;
        Cursor = Cursors.Hand;
        BackColor = Theme.Surface;
        Font = new Font(Theme.Family, 9.5f, FontStyle.Bold);
    }

    public HotKey Value
    {
        get => _value;
        set
        {
            // A value equal by SameAs is ignored, so assigning the same shortcut again neither
            // repaints nor raises ValueChanged.
            var v = value ?? new HotKey();
            if (v.SameAs(_value)) return;
            _value = v;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Gravando a próxima combinação (quem usa pausa o atalho global enquanto isso).</summary>
    public bool Recording
    {
        get => _recording;
        private set
        {
            if (_recording == value) return;
            _recording = value;
            Invalidate();
            RecordingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        // Because the click toggles, a second click while recording stops without changing Value.
        Recording = !Recording;
        base.OnMouseDown(e);
    }

    protected override void OnLostFocus(EventArgs e) { Recording = false; base.OnLostFocus(e); }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While recording, every path below returns true, so the key is consumed and never reaches
        // the form's own shortcuts.
        if (!Recording) return base.ProcessCmdKey(ref msg, keyData);
        var key = keyData & Keys.KeyCode;
        // A modifier pressed alone is swallowed and recording continues. The later key message
        // carries the held modifiers, e.g. F9 with Ctrl held arrives as F9|Control.
        if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin) return true;
        // Only a bare Esc cancels and keeps the old Value. Shift+Esc falls through and is recorded
        // as a shortcut.
        if (key == Keys.Escape && (keyData & Keys.Modifiers) == 0) { Recording = false; return true; }
        if (key is Keys.Back or Keys.Delete && (keyData & Keys.Modifiers) == 0)
        {
            Recording = false;
            Value = new HotKey();
            return true;
        }
        // Only Alt, Control and Shift are translated to HotKey flags, so a held Win key adds
        // nothing. For example, F5 with Control and Shift held becomes Control|Shift with key code
        // F5.
        var mods = ((keyData & Keys.Alt) != 0 ? HotKey.Alt : 0)
                 | ((keyData & Keys.Control) != 0 ? HotKey.Control : 0)
                 | ((keyData & Keys.Shift) != 0 ? HotKey.Shift : 0);
        Recording = false;
        Value = new HotKey(mods, (int)key);
        return true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        using var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 8);
        using (var fill = new SolidBrush(Theme.Mix(Theme.Surface, Theme.Text, 0.05f))) g.FillPath(fill, path);
        using (var pen = new Pen(Recording ? Theme.Accent : Theme.Border)) g.DrawPath(pen, path);
        var text = Recording ? "Pressione a combinação…" : HotKeyText.Format(_value);
        TextRenderer.DrawText(g, text, Font, new Rectangle(10, 0, Width - 20, Height),
            Recording ? Theme.Accent : _value.IsSet ? Theme.Text : Theme.TextMuted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}
