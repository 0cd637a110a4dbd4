/*
 * A custom-painted integer slider. Mouse clicks and drags, the wheel, and the arrow, Home and End
 * keys all set Value. The Value setter clamps the value to Minimum–Maximum, snaps it to Step, and
 * raises ValueChanged only when the stored value actually changes. Painting maps values to pixels
 * with X, and SetFromMouse does the reverse. The accent fill runs between Origin, or Minimum when
 * Origin is unset, and the thumb.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Deslizador moderno: trilho fino + preenchimento na cor de destaque + polegar retangular, em Paint. Teclado ←/→/Home/End; roda do mouse no foco.</summary>
public sealed class FlatSlider : Control
{
    private int _min, _max = 100, _value, _step = 1;
    private bool _drag, _hover;
    private const int ThumbW = 12;
    private const int ThumbH = 20;

    public event EventHandler? ValueChanged;

    /// <summary>Origem do trilho de preenchimento (ex.: a intensidade neutra). <see cref="int.MinValue"/> = o preenchimento parte do mínimo.</summary>
    public int Origin { get; set; } = int.MinValue;

    public FlatSlider()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        Height = 30;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.Slider;
    }

    /// <summary>
    /// Both bounds keep Maximum at least Minimum+1, so the division in X is never by zero.
    /// Assigning Value again re-clamps the current value to the new range.
    /// </summary>
    public int Minimum { get => _min; set { _min = value; if (_max <= _min) _max = _min + 1; Value = _value; Invalidate(); } }
    public int Maximum { get => _max; set { _max = Math.Max(value, _min + 1); Value = _value; Invalidate(); } }
    public int Step { get => _step; set => _step = Math.Max(1, value); }

    public int Value
    {
        get => _value;
        set
        {
            var v = Math.Clamp(value, _min, _max);
            // Snapping is relative to Minimum. With min 0 and step 5, a value of 12 becomes
            // round(2.4)·5 = 10, and 13 becomes 15.
            if (_step > 1) v = _min + (int)Math.Round((v - _min) / (double)_step) * _step;
            // Snapping can overshoot Maximum. With max 13 and step 5, a value of 13 snaps to 15,
            // so the value is clamped again.
            v = Math.Clamp(v, _min, _max);
            // An unchanged value only repaints and raises no event.
            if (v == _value) { Invalidate(); return; }
            _value = v;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The thumb center runs from 6 at Minimum to Width-6 at Maximum, so the 12-px thumb always
    /// stays inside the control.
    /// </summary>
    private float X(int v) => 6f + (float)((Width - ThumbW) * (v - _min)) / (_max - _min);

    private void SetFromMouse(int mx)
    {
        // This is the inverse of X. The divisor is at least 1, so a very narrow control still
        // works. The rounded result is then snapped to Step by the Value setter.
        var f = (mx - 6.0) / Math.Max(1, Width - ThumbW);
        Value = _min + (int)Math.Round(Math.Clamp(f, 0, 1) * (_max - _min));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Clicking takes focus so the keyboard and wheel act on this slider next.
        Focus();
        if (e.Button == MouseButtons.Left) { _drag = true; SetFromMouse(e.X); }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_drag) SetFromMouse(e.X);
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _drag = false;
        base.OnMouseUp(e);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    /// <summary>
    /// Each wheel notch moves the value by exactly one step, whatever the size of Delta.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { Value += e.Delta > 0 ? _step : -_step; base.OnMouseWheel(e); }

    /// <summary>
    /// Marking these keys as input keys delivers them to OnKeyDown instead of letting them move
    /// focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData is Keys.Left or Keys.Right or Keys.Home or Keys.End || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Left) { Value -= _step; e.Handled = true; }
        else if (e.KeyCode == Keys.Right) { Value += _step; e.Handled = true; }
        else if (e.KeyCode == Keys.Home) { Value = _min; e.Handled = true; }
        else if (e.KeyCode == Keys.End) { Value = _max; e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);
        var mid = Height / 2f;
        using (var track = new SolidBrush(Theme.Track)) g.FillRectangle(track, 6f, mid - 2, Width - ThumbW, 4f);
        // A set Origin is clamped into range, so the fill may extend left or right of it. Min and
        // Abs handle both directions.
        var orig = X(Origin == int.MinValue ? _min : Math.Clamp(Origin, _min, _max));
        var thumb = X(_value);
        using (var fill = new SolidBrush(Enabled ? Theme.Accent : Theme.TextMuted))
            g.FillRectangle(fill, Math.Min(orig, thumb), mid - 2, Math.Abs(thumb - orig), 4f);
        var r = new RectangleF(thumb - ThumbW / 2f, mid - ThumbH / 2f, ThumbW, ThumbH);
        using (var tb = new SolidBrush(_hover || _drag ? Theme.Text : Theme.Mix(Theme.Text, Theme.TextMuted, 0.25f)))
            g.FillRectangle(tb, r);
        // Focus is shown as a dotted frame 3 px outside the thumb.
        if (Focused)
            using (var fp = new Pen(Theme.TextMuted, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                g.DrawRectangle(fp, r.X - 3, r.Y - 3, r.Width + 6, r.Height + 6);
    }
}
