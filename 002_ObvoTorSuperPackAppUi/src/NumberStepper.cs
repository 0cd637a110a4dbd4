/*
 * Integer input drawn as a rounded box with a square − zone on the left, a square + zone on the
 * right, and the value plus Unit in between. Clicks in the side zones step Value by one within
 * Minimum and Maximum. SetSilently loads a value without raising ValueChanged.
 */
using ObvoTor.SuperPack.App.Ui;

namespace ObvoTor.SuperPack.App.UiTokens;

/// <summary>Número inteiro com botões − e +, para limites como temperaturas (°C).</summary>
public sealed class NumberStepper : Control
{
    /// <summary>
    /// Starts at 0, below the default 30..110 range, until Value or SetSilently clamps a value into
    /// it.
    /// </summary>
    private int _value;

    public int Minimum { get; set; } = 30;
    public int Maximum { get; set; } = 110;
    public string Unit { get; set; } = " °C";

    public event EventHandler? ValueChanged;

    public NumberStepper()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(150, 36);
        Font = new Font(Theme.Family, 10f, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }

    /// <summary>Valor atual; trocar (dentro dos limites) dispara <see cref="ValueChanged"/>.</summary>
    public int Value
    {
        get => _value;
        set
        {
            // Clamping comes before the change check, so pressing − at Minimum yields the same
            // value and raises nothing.
            var v = Math.Clamp(value, Minimum, Maximum);
            if (v == _value) return;
            _value = v;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Troca o valor sem avisar ninguém (carga do que está salvo).</summary>
    public void SetSilently(int value)
    {
        // Uses the same clamping as Value, but there is no change check and no event.
        _value = Math.Clamp(value, Minimum, Maximum);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Each side zone is Height pixels wide. With the default 150x36 size, x<36 decrements,
        // x>114 increments, and clicks in between do nothing.
        if (e.X < Height) Value--;
        else if (e.X > Width - Height) Value++;
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        using var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 8);
        using (var fill = new SolidBrush(Theme.Mix(Theme.Surface, Theme.Text, 0.05f))) g.FillPath(fill, path);
        using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(g, "−", Font, new Rectangle(0, 0, Height, Height), Theme.Accent, flags);
        TextRenderer.DrawText(g, "+", Font, new Rectangle(Width - Height, 0, Height, Height), Theme.Accent, flags);
        TextRenderer.DrawText(g, _value + Unit, Font, new Rectangle(Height, 0, Width - Height * 2, Height), Theme.Text, flags);
    }
}
