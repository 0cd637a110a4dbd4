/*
 * Lays out Steps in equal-width columns, each with a 28px circle and a label under it. Steps with
 * an index below Current show a check, the step at Current shows its number on accent, and later
 * steps show a muted number on the track colour. Current is not range-checked: a value past the
 * last index marks every step done, and a negative value marks none done and none current.
 */
namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Onboarding step indicator:
/// finished steps get a check, the current step fills accent with its
/// number, upcoming steps stay neutral.
/// </summary>
public sealed class StepDots : Control
{
    private readonly Font _font = new(Theme.Family, 8.5f, FontStyle.Bold);
    private readonly Font _label = new(Theme.Family, 8.5f, FontStyle.Bold);
    private string[] _steps = Array.Empty<string>();
    private int _current;

    public StepDots()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Height = 76;
    }

    public string[] Steps { get => _steps; set { _steps = value; Invalidate(); } }

    public int Current { get => _current; set { _current = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        // With no steps the control only clears its background.
        if (_steps.Length == 0)
            return;

        // With Width 400 and four steps, each cell is 100px and the circle centres fall at 50,
        // 150, 250 and 350.
        float cell = (float)Width / _steps.Length;
        const float dotSize = 28f;
        for (int i = 0; i < _steps.Length; i++)
        {
            float cx = cell * i + cell / 2f;
            bool isDone = i < _current;
            bool isCurrent = i == _current;
            var circle = new RectangleF(cx - dotSize / 2, 6f, dotSize, dotSize);
            using (var brush = new SolidBrush(isDone || isCurrent ? Theme.Accent : Theme.Track))
                g.FillEllipse(brush, circle);
            if (isDone)
            {
                using var pen = new Pen(Theme.OnAccent, 2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
                // The circle spans y=6..34 (centre 20), so this check mark sits inside it.
                g.DrawLines(pen, new[] { new PointF(cx - 6, 20f), new PointF(cx - 2, 24f), new PointF(cx + 6, 15f) });
            }
            else
            {
                TextRenderer.DrawText(g, (i + 1).ToString(), _font, Rectangle.Round(circle), isCurrent ? Theme.OnAccent : Theme.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // Each label is centred in its own cell below the circles, starting at y=42; text that
            // is too wide is clipped to the cell.
            TextRenderer.DrawText(g, _steps[i], _label, new Rectangle((int)(cx - cell / 2), 42, (int)cell, 22),
                isCurrent ? Theme.Text : Theme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.NoPadding);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _font.Dispose();
            _label.Dispose();
        }
        base.Dispose(disposing);
    }
}
