/*
 * Paints a panel as a rounded rectangle in its BackColor. It can also add a 1 px border and an
 * accent strip along the top edge that fades out towards the right.
 */
namespace ObvoTor.SuperPack.App.Ui;

public sealed class RoundedPanel : Panel
{
    public int Radius { get; set; } = 14;
    public Color BorderColor { get; set; } = Color.Transparent;
    public bool AccentTop { get; set; }

    public RoundedPanel()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint,
            true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clearing with the parent's colour first lets the area outside the rounded corners blend
        // into the parent.
        e.Graphics.Clear(Parent?.BackColor ?? Color.Black);

        using var path = UiDrawing.RoundedPath(new RectangleF(0.0f, 0.0f, Width, Height), Theme.R(Radius));
        using var brush = new SolidBrush(BackColor);
        e.Graphics.FillPath(brush, path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width < 2 || Height < 2)
        {
            return;
        }

        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        if (BorderColor != Color.Transparent)
        {
            using var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1.0f, Height - 1.0f), Theme.R(Radius));
            using var pen = new Pen(BorderColor, 1.0f);
            e.Graphics.DrawPath(pen, path);
        }

        // The clip keeps the strip inside the rounded corners, and Save and Restore undo that clip
        // afterwards. The brush fades from opaque accent at the left edge to fully transparent at
        // the right edge.
        if (AccentTop && Width > 40)
        {
            var state = e.Graphics.Save();
            using (var clip = UiDrawing.RoundedPath(new RectangleF(0.0f, 0.0f, Width, Height), Theme.R(Radius)))
            {
                e.Graphics.SetClip(clip);
            }

            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new RectangleF(0.0f, 0.0f, Width, 3.0f),
                Theme.Accent,
                Color.FromArgb(0, Theme.Accent),
                0.0f))
            {
                e.Graphics.FillRectangle(brush, 0, 0, Width, 2);
            }

            e.Graphics.Restore(state);
        }
    }
}
