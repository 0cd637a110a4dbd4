/*
 * Draws a circular gauge: a 270-degree track with a colored arc proportional to a 0..100 score,
 * and three stacked lines in the center showing the number, the Label and a fixed caption. Setting
 * Score clamps it and starts a timer that moves the displayed value _shown toward _score on each
 * tick, repainting as it goes. When the control has no handle or is hidden, the value jumps
 * instead of animating. The static ColorFor maps a percentage to one of three colors and is also
 * used by the other health controls for their fills.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Anel de progresso da Saúde do PC: arco que preenche de 0 a <see cref="Score"/>,
/// percentual no centro, animado às mudanças.
/// </summary>
public sealed class HealthRing : Control
{
    private static readonly Color Danger = Color.FromArgb(255, 107, 107);
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so the tick handler can change _shown and
    /// invalidate directly. 16 ms is about 60 frames per second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 16 };
    /// <summary>
    /// _shown is the value actually drawn. It trails _score while the animation runs.
    /// </summary>
    private double _shown;
    private int _score;
    private string _label = "";

    public int Score
    {
        get => _score;
        set
        {
            // The comparison is made against the incoming value before clamping.
            if (_score == value)
            {
                return;
            }

            _score = Math.Clamp(value, 0, 100);
            StartAnim();
        }
    }

    public string Label
    {
        get => _label;
        set
        {
            if (_label == value)
            {
                return;
            }

            _label = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Changing this does not call Invalidate. The new state appears on the next repaint.
    /// </summary>
    public bool HasScore { get; set; }

    public HealthRing()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(190, 190);
        _anim.Tick += (_, _) =>
        {
            // Each step is 1/14 of the remaining distance, but never less than 0.6, which gives an
            // ease-out. Going from 0 to 80, the first step is about 5.7 and later steps shrink
            // toward 0.6. Once the gap is within one step, the value snaps to the target and the
            // timer stops.
            double step = Math.Max(0.6, Math.Abs(_score - _shown) / 14.0);
            if (Math.Abs(_score - _shown) <= step)
            {
                _shown = _score;
                _anim.Stop();
            }
            else
            {
                _shown += _shown < _score ? step : -step;
            }

            Invalidate();
        };
    }

    private void StartAnim()
    {
        // Without a handle, or while hidden, there is nothing to animate, so the value is set
        // directly.
        if (!IsHandleCreated || !Visible)
        {
            _shown = _score;
            Invalidate();
            return;
        }

        _anim.Start();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Syncs the displayed value when the handle is created, so the first paint shows the
        // current score without animating from 0.
        _shown = _score;
    }

    /// <summary>
    /// 70 and above gets the accent color, 40 to 69 gets the warning color, and below 40 gets
    /// Danger. For example, 55 is a warning.
    /// </summary>
    public static Color ColorFor(int score) => score >= 70 ? Theme.Accent : score >= 40 ? Theme.StatusWarning : Danger;

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Background);

        float size = Math.Min(Width, Height);
        // The stroke is 7.5% of the smaller side, with a minimum of 10 px. At 190 px it is 14.25.
        float thickness = Math.Max(10f, size * 0.075f);
        // The square is inset by the stroke thickness on every side so the pen, which is centered
        // on the arc, stays inside the control.
        var rect = new RectangleF((Width - size) / 2f + thickness, (Height - size) / 2f + thickness, size - thickness * 2, size - thickness * 2);

        using (var track = new Pen(Theme.Track, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // Angles start at 3 o'clock and run clockwise. Starting at 135° with a 270° sweep
            // leaves the gap at the bottom.
            g.DrawArc(track, rect, 135f, 270f);
        }

        Color color = HasScore ? ColorFor(_score) : Theme.TextMuted;
        // Values under 0.5 would round to 0, so no colored arc is drawn for them.
        if (HasScore && _shown > 0.5)
        {
            using var accent = new Pen(color, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // The sweep is proportional to the displayed value. For example, 50 sweeps 135°.
            g.DrawArc(accent, rect, 135f, (float)(270.0 * _shown / 100.0));
        }

        // Fonts are sized in pixels from the gauge size, so they are created and disposed on every
        // paint.
        using var numberFont = new Font(Theme.Family, size * 0.32f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var effectFont = new Font(Theme.Family, Math.Max(12f, size * 0.09f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var labelFont = new Font(Theme.Family, Math.Max(11f, size * 0.064f), FontStyle.Regular, GraphicsUnit.Pixel);

        string number = HasScore ? Math.Round(_shown).ToString() : "…";
        var size0 = new Size(10000, 10000);
        int numberH = TextRenderer.MeasureText(g, number, numberFont, size0, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter).Height;
        // The sample "Bom" is used only to get the line height of the effect font. The actual
        // Label is drawn later.
        int effectH = TextRenderer.MeasureText(g, "Bom", effectFont, size0, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter).Height;
        int subH = TextRenderer.MeasureText(g, "Saúde do PC", labelFont, size0, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter).Height;
        int gap1 = (int)(numberH * 0.16);
        int gap2 = (int)(effectH * 0.05);
        // gap1 lets the label line overlap the number's bottom space by 16% of its height. The
        // whole block is centered vertically, then nudged down 1% of the size.
        int blockH = numberH - gap1 + effectH + gap2 + subH;
        int top = (int)(Height * 0.5f - blockH / 2f) + (int)(size * 0.010f) - gap1 / 2;

        TextRenderer.DrawText(g, number, numberFont, new Rectangle(0, top, Width, numberH), Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter);
        top += numberH - gap1;
        TextRenderer.DrawText(g, _label, effectFont, new Rectangle(0, top, Width, effectH), color, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter);
        top += effectH + gap2;
        TextRenderer.DrawText(g, "Saúde do PC", labelFont, new Rectangle(0, top, Width, subH), Theme.TextMuted, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _anim.Dispose();
        }

        base.Dispose(disposing);
    }
}
