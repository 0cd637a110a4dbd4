using System.Drawing;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Uma linha da saúde dos discos: modelo, detalhes e o estado SMART à direita.</summary>
public sealed class DiskHealthRow : DashControl
{
    public string Model { get; set; } = "";
    public string Health { get; set; } = "";
    public bool Healthy { get; set; }
    public string Details { get; set; } = "";

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        g.Clear(Parent?.BackColor ?? Theme.Background);
        using (var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), P(12f)))
        using (var fill = new SolidBrush(Theme.Surface))
        using (var border = new Pen(Theme.Border, 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(border, path);
        }
        using var title = F(9.8f, FontStyle.Bold);
        using var sub = F(8.6f);
        var right = P(150f);
        Text(g, Model, title, Theme.Text, new RectangleF(P(16f), P(12f), Width - right - P(24f), P(22f)));
        Text(g, Details, sub, Theme.TextMuted, new RectangleF(P(16f), P(36f), Width - right - P(24f), P(20f)));
        Text(g, Health, title, Healthy ? Theme.StatusOk : Theme.StatusWarning, new RectangleF(Width - right, P(22f), right - P(16f), P(22f)));
    }
}
