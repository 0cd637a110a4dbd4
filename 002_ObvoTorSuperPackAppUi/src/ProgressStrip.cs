/*
 * A custom-painted progress bar with a title on the left, a detail right-aligned on the same line
 * and a rounded track below. In determinate mode the fill is Value times the track width. In
 * indeterminate mode a timer advances a phase that slides a band 40% of the track wide across it.
 * The timer runs only while the strip is indeterminate and visible.
 */
namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Faixa de progresso: título, detalhe e a barra (com valor 0..1 ou indeterminada, correndo).</summary>
public sealed class ProgressStrip : Control
{
    private string _title = "", _detail = "";
    private double _value;
    private bool _indeterminate;
    private float _phase;
    private readonly System.Windows.Forms.Timer _spin = new() { Interval = 30 };

    public ProgressStrip()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 58;
        // Steps of 0.02 every 30 ms that wrap at 1.4 give 70 ticks, about 2.1 seconds per sweep.
        _spin.Tick += (_, _) => { _phase = (_phase + 0.02f) % 1.4f; Invalidate(); };
    }

    public string Title { get => _title; set { _title = value ?? ""; Invalidate(); } }
    public string Detail { get => _detail; set { _detail = value ?? ""; Invalidate(); } }
    /// <summary>
    /// Clamped, so 1.5 draws a full bar and -1 an empty one.
    /// </summary>
    public double Value { get => _value; set { _value = Math.Clamp(value, 0, 1); Invalidate(); } }

    public bool Indeterminate
    {
        get => _indeterminate;
        set { _indeterminate = value; Sync(); Invalidate(); }
    }

    protected override void OnVisibleChanged(EventArgs e) { Sync(); base.OnVisibleChanged(e); }

    /// <summary>
    /// Also called on visibility changes, so a hidden strip does not keep repainting.
    /// </summary>
    private void Sync() => _spin.Enabled = _indeterminate && Visible && !IsDisposed;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        using var title = new Font(Theme.Family, 10f, FontStyle.Bold);
        using var detail = new Font(Theme.Family, 9f);
        var w = Width;
        // The detail keeps its full measured width; the title gets the rest minus 8 pixels and is
        // cut with an ellipsis.
        var dw = TextRenderer.MeasureText(g, _detail, detail).Width;
        TextRenderer.DrawText(g, _title, title, new Rectangle(0, 4, w - dw - 8, 22), Theme.Text,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _detail, detail, new Rectangle(w - dw, 6, dw, 20), Theme.TextMuted,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        var track = new RectangleF(0, 34, w - 1, 8);
        using (var p = UiDrawing.RoundedPath(track, 4))
        using (var b = new SolidBrush(Theme.Track)) g.FillPath(b, p);
        // At phase 0 the band starts 40% of the track to the left of it, and at 1.4 it starts at
        // the track's right end, so the band enters and leaves completely.
        var fill = _indeterminate
            ? new RectangleF(track.X + track.Width * (_phase - 0.4f), track.Y, track.Width * 0.4f, track.Height)
            : new RectangleF(track.X, track.Y, (float)(track.Width * _value), track.Height);
        // Clips the band to the track at both ends.
        fill.Intersect(track);
        // Nothing is drawn for an empty or nearly empty fill.
        if (fill.Width < 1) return;
        using (var p = UiDrawing.RoundedPath(fill, 4))
        using (var b = new SolidBrush(Theme.Accent)) g.FillPath(b, p);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _spin.Dispose();
        base.Dispose(disposing);
    }
}
