/*
 * Owner-drawn dark dashboard controls share one base class that double-buffers painting and
 * provides DPI scaling, font and single-line text helpers. LiveChart keeps a rolling window of
 * samples for each line, fed by Push, and draws them right-aligned on a fixed 0–100 scale with a
 * legend and grid. InfoCell and StatTile paint an icon badge beside caption and value text.
 * StatTile also draws a rounded card with hover shading and raises Activated only while it is
 * clickable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Base dos controles de dashboard: superfície escura, helpers de texto/fonte com DPI.</summary>
public abstract class DashControl : Control
{
    protected DashControl()
    {
        // The first call clears Selectable along with the paint flags, and the second turns only
        // the paint flags back on. The control ends up double-buffered, user-painted, repainted on
        // resize and not selectable.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, false);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
    }

    /// <summary>
    /// Scale factor from the monitor DPI over the 96 DPI baseline, never below 1: at 144 DPI it is
    /// 1.5, and at 96 or less it is 1.
    /// </summary>
    protected float S
    {
        get
        {
            // Mono's WinForms has no DeviceDpi: the call sits in its own method so the miss is caught here.
            try { return Math.Max(1f, Dpi() / 96f); } catch (MissingMethodException) { return 1f; }
        }
    }

    private int Dpi() => DeviceDpi;

    protected float P(float v) => v * S;

    protected static Font F(float points, FontStyle style = FontStyle.Regular)
        => new(Theme.Family, points, style);

    protected static void Prepare(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
    }

    /// <summary>
    /// Draws one line of text inside r without wrapping, ending in an ellipsis when it does not
    /// fit; by default the text sits at the left and is centred vertically.
    /// </summary>
    protected static void Text(Graphics g, string text, Font font, Color color, RectangleF r,
        StringAlignment h = StringAlignment.Near, StringAlignment v = StringAlignment.Center)
    {
        using var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = h,
            LineAlignment = v,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, r, format);
    }

    /// <summary>Cor da barra/linha conforme a carga.</summary>
    public static Color LoadColor(double percent) => percent switch
    {
        >= 90 => Color.FromArgb(255, 107, 107),
        >= 70 => Theme.StatusWarning,
        _ => Theme.Accent,
    };
}

/// <summary>Painel de uso de CPU/RAM/rede com rolagem contínua (estilo Task Manager).</summary>
public sealed class LiveChart : DashControl
{
    public sealed class Line
    {
        public string Name { get; init; } = "";
        public Color Color { get; init; }
        public List<double> Values { get; } = new();
        public double Last => Values.Count > 0 ? Values[^1] : 0;
    }

    /// <summary>
    /// Samples kept per line, and also the number of slots across the plot width.
    /// </summary>
    public const int Capacity = 120;
    public List<Line> Lines { get; } = new();
    public string Unit { get; set; } = "%";

    /// <summary>
    /// Appends one sample per line by position: a null is stored as 0, extra values are ignored,
    /// and lines past the given values get nothing. Once a line holds more than Capacity samples,
    /// the oldest is dropped.
    /// </summary>
    public void Push(params double?[] values)
    {
        for (var i = 0; i < Lines.Count && i < values.Length; i++)
        {
            Lines[i].Values.Add(values[i] ?? 0);
            if (Lines[i].Values.Count > Capacity) Lines[i].Values.RemoveAt(0);
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        g.Clear(BackColor);
        using var axisFont = F(8f);
        using var labelFont = F(9f, FontStyle.Bold);

        // Legenda à esquerda
        var x = 0f;
        foreach (var line in Lines)
        {
            var text = $"{line.Name}  {line.Last:0}{Unit}";
            var size = g.MeasureString(text, labelFont);
            using (var swatch = new SolidBrush(line.Color))
                g.FillEllipse(swatch, x, P(7), P(9), P(9));
            Text(g, text, labelFont, Theme.Text, new RectangleF(x + P(14), 0, size.Width + P(6), P(22)));
            x += P(14) + size.Width + P(24);
        }

        var plot = new RectangleF(P(34), P(32), Width - P(34) - P(6), Height - P(32) - P(22));
        using var grid = new Pen(Color.FromArgb(34, 255, 255, 255), 1f);
        // Five grid lines labelled 0, 25, 50, 75 and 100, matching the fixed scale the curves use.
        for (var i = 0; i <= 4; i++)
        {
            var y = plot.Bottom - plot.Height * i / 4f;
            g.DrawLine(grid, plot.Left, y, plot.Right, y);
            Text(g, (i * 25).ToString(), axisFont, Theme.TextMuted,
                new RectangleF(0, y - P(9), P(28), P(18)), StringAlignment.Far, StringAlignment.Center);
        }
        Text(g, "-2 min", axisFont, Theme.TextMuted, new RectangleF(plot.Left, plot.Bottom + P(3), P(60), P(16)));
        Text(g, "agora", axisFont, Theme.TextMuted,
            new RectangleF(plot.Right - P(60), plot.Bottom + P(3), P(60), P(16)), StringAlignment.Far);

        foreach (var line in Lines)
        {
            // DrawLines needs at least two points, so a line is skipped until it has two samples.
            if (line.Values.Count < 2) continue;
            var step = plot.Width / (Capacity - 1);
            // The newest sample is pinned to the right edge and older ones extend left. With a
            // 238-pixel plot the step is 2, so 60 samples span from Right − 118 to Right, the
            // right half.
            var x0 = plot.Right - step * (line.Values.Count - 1);
            // Values are clamped to 0–100 whatever the Unit is, so anything outside that range is
            // drawn on the plot edge.
            var points = line.Values.Select((v, i) => new PointF(
                x0 + i * step,
                plot.Bottom - (float)(Math.Clamp(v, 0, 100) / 100.0 * plot.Height))).ToArray();
            using var pen = new Pen(line.Color, P(2f)) { LineJoin = LineJoin.Round };
            g.DrawLines(pen, points);
        }
    }
}

/// <summary>Bloco de infos do computador: badge do ícone, caption discreto, valor grande.</summary>
public sealed class InfoCell : DashControl
{
    public string IconKey { get; set; } = "cpu";
    public string Caption { get; set; } = "";
    public string Value { get; set; } = "Coletando…";

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        g.Clear(BackColor);
        var badge = P(38f);
        // The badge is centred vertically, and the 20-unit icon inset 9 units on each side is
        // centred in the 38-unit badge.
        var iconRect = new RectangleF(0, (Height - badge) / 2f, badge, badge);
        using (var path = UiDrawing.RoundedPath(iconRect, P(11f)))
        using (var fill = new SolidBrush(Theme.IconBadge))
            g.FillPath(fill, path);
        Icons.Draw(g, IconKey, new RectangleF(iconRect.X + P(9f), iconRect.Y + P(9f), P(20f), P(20f)), Theme.Accent, 1.7f);

        var x = badge + P(12f);
        using var caption = F(7.5f, FontStyle.Bold);
        using var value = F(9.5f, FontStyle.Bold);
        Text(g, Caption, caption, Theme.TextMuted, new RectangleF(x, P(6f), Width - x, P(16f)));
        Text(g, Value, value, Theme.Text, new RectangleF(x, P(24f), Width - x, P(22f)));
    }
}

/// <summary>Card de estatística do dashboard: ícone em badge, rótulo, valor e nota.</summary>
public sealed class StatTile : DashControl
{
    bool _hover;

    public string IconKey { get; set; } = "cpu";
    public string Caption { get; set; } = "";
    public string Value { get; set; } = "…";
    public string Sub { get; set; } = "";
    public Color SubColor { get; set; } = Theme.TextMuted;

    public StatTile() => Cursor = Cursors.Default;

    public bool Clickable
    {
        // The clickable state lives in Cursor itself, so setting Cursor to Hand anywhere also
        // makes the tile clickable.
        get => Cursor == Cursors.Hand;
        set => Cursor = value ? Cursors.Hand : Cursors.Default;
    }

    public event EventHandler? Activated;

    /// <summary>
    /// Hover shading appears only on clickable tiles.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = Clickable; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnClick(EventArgs e) { base.OnClick(e); if (Clickable) Activated?.Invoke(this, EventArgs.Empty); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Prepare(g);
        // Clearing with the parent's colour makes the corners outside the rounded card match the
        // background.
        g.Clear(Parent?.BackColor ?? Theme.Background);

        // The half-pixel offset and one-pixel smaller size keep the 1-pixel border inside the
        // client area.
        using (var path = UiDrawing.RoundedPath(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), P(16f)))
        using (var fill = UiDrawing.CardBrush(path, _hover))
        using (var border = new Pen(Theme.Border, 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(border, path);
        }

        var badge = P(46f);
        var iconRect = new RectangleF(P(18f), (Height - badge) / 2f, badge, badge);
        using (var path = UiDrawing.RoundedPath(iconRect, P(14f)))
        using (var fill = new SolidBrush(Theme.IconBadge))
            g.FillPath(fill, path);
        Icons.Draw(g, IconKey, new RectangleF(iconRect.X + P(11f), iconRect.Y + P(11f), P(24f), P(24f)), Theme.Text, 1.7f);

        var x = iconRect.Right + P(16f);
        using var caption = F(9f);
        using var sub = F(8.5f);
        // O valor encolhe até caber no card.
        var maxWidth = Width - x - P(12f);
        // Starts at 17 points and steps down one point at a time until the value fits or 11 points
        // is reached; at 11, any overflow left is cut with an ellipsis by Text. The 10000 layout
        // width keeps MeasureString from wrapping, and each replaced font is disposed.
        var valueSize = 17f;
        Font value = F(valueSize, FontStyle.Bold);
        while (valueSize > 11 && g.MeasureString(Value, value, 10000, StringFormat.GenericTypographic).Width > maxWidth)
        {
            value.Dispose();
            value = F(--valueSize, FontStyle.Bold);
        }
        Text(g, Caption, caption, Theme.TextMuted, new RectangleF(x, P(14f), Width - x - P(12f), P(18f)));
        Text(g, Value, value, Theme.Text, new RectangleF(x, P(33f), Width - x - P(12f), P(34f)));
        Text(g, Sub, sub, SubColor, new RectangleF(x, Height - P(30f), Width - x - P(12f), P(18f)));
        value.Dispose();
    }
}
