/*
 * Draws recent latency samples as a line, where a null sample marks a lost reply. At each null the
 * line breaks and a short red tick is drawn at the bottom edge.
 */
global using ObvoTor.SuperPack.App.Ui.Charts;
using System.Drawing.Drawing2D;

namespace ObvoTor.SuperPack.App.Ui.Charts;

/// <summary>Linha das últimas latências (ms); uma resposta perdida vira um traço vermelho na base.</summary>
public sealed class LatencyChart : Control
{
    /// <summary>Cor de perda e de latência ruim.</summary>
    public static readonly Color Danger = Theme.StatusDanger;

    private double?[] _samples = [];

    public LatencyChart()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public Color LineColor { get; set; } = Theme.Accent;

    public void SetSamples(IEnumerable<double?> samples)
    {
        _samples = samples.ToArray();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        using (var grid = new Pen(Color.FromArgb(34, 255, 255, 255)))
            g.DrawLine(grid, 0, Height - 1, Width, Height - 1);
        var n = _samples.Length;
        if (n == 0 || Width < 4 || Height < 4) return;
        // The vertical scale reaches 20% above the largest sample and never goes below 20. For
        // example, a maximum of 50 ms puts the top at 60. Lost samples count as 0 here.
        var top = Math.Max(20.0, _samples.Max(s => s ?? 0) * 1.2);
        // Samples are spread evenly from x=1 to Width-2. A single sample sits at the right edge,
        // which avoids dividing by n-1 = 0.
        float X(int i) => n == 1 ? Width - 2 : 1 + (Width - 3f) * i / (n - 1);
        // Values above top are capped at the top edge by Math.Min.
        float Y(double v) => (float)(Height - 2 - (Height - 4) * Math.Min(1, v / top));
        using var lost = new Pen(Danger, 2f);
        using var line = new Pen(LineColor, 1.6f) { LineJoin = LineJoin.Round };
        PointF? prev = null;
        for (var i = 0; i < n; i++)
        {
            if (_samples[i] is not { } v)
            {
                g.DrawLine(lost, X(i), Height - 6, X(i), Height - 1);
                // Resetting prev keeps the next segment from bridging over the loss.
                prev = null;
                continue;
            }
            var p = new PointF(X(i), Y(v));
            if (prev is { } q) g.DrawLine(line, q, p);
            prev = p;
        }
    }
}
