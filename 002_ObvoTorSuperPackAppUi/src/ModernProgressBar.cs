/*
 * Draws a pill-shaped progress bar: a full-width rounded track, then a rounded bar whose width is
 * the value's share of the minimum-to-maximum range.
 */
namespace ObvoTor.SuperPack.App.Ui;

public sealed class ModernProgressBar : Control
{
    private int currentValue;
    private int minimum;
    private int maximum = 100;

    public Color TrackColor { get; set; } = Color.FromArgb(31, 43, 51);
    public Color ProgressColor { get; set; } = Theme.Accent;

    public int Minimum
    {
        get => minimum;
        set
        {
            minimum = value;
            Value = currentValue;
        }
    }

    public int Maximum
    {
        get => maximum;
        set
        {
            // Keeps maximum at least minimum + 1; with minimum 0, setting Maximum = 0 stores 1.
            // Reassigning Value then reclamps the current value and repaints.
            maximum = Math.Max(value, minimum + 1);
            Value = currentValue;
        }
    }

    public int Value
    {
        get => currentValue;
        set
        {
            currentValue = Math.Max(minimum, Math.Min(maximum, value));
            Invalidate();
        }
    }

    public ModernProgressBar()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint,
            true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        using (var track = UiDrawing.RoundedPath(new RectangleF(0.0f, 0.0f, Width, Height), Theme.R(Height / 2.0f)))
        using (var brush = new SolidBrush(TrackColor))
        {
            e.Graphics.FillPath(brush, track);
        }

        var ratio = (float)(currentValue - minimum) / (maximum - minimum);
        // With range 0 to 100, value 25 and width 200, ratio is 0.25 and the bar is 50 px; a
        // non-zero bar narrower than 3 px is widened to 3 so it stays visible.
        var progressWidth = Width * ratio;
        if (progressWidth <= 0.0f)
        {
            return;
        }

        using var path = UiDrawing.RoundedPath(new RectangleF(0.0f, 0.0f, Math.Max(3.0f, progressWidth), Height), Theme.R(Height / 2.0f));
        using var progressBrush = new SolidBrush(ProgressColor);
        e.Graphics.FillPath(progressBrush, path);
    }
}
