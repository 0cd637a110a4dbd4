/*
 * A hand-painted WinForms table that filters a sensor list by category and search text, groups it
 * by each sensor's Group, and flattens the groups into one list of header and sensor rows.
 * SetData, Category, Query and ToggleGroup each rebuild that row list through Filtered and
 * Rebuild, clamp the scroll offset and repaint. The scroll position is a pixel offset shared by
 * the wheel, the thumb drag, painting and RowAt, so hover and header clicks line up with what
 * OnPaint drew. Only the rows inside the visible band are painted.
 */
using System.Drawing.Drawing2D;
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// The Technician's sensor table, painted by hand with its own thin scrollbar. Sensors are grouped
/// under header rows that collapse on click; while a search is active every group stays expanded.
/// </summary>
public sealed class TechSensorGrid : Control
{
    public TechSensorGrid()
    {
        // Double buffering with all painting done in WM_PAINT avoids flicker on each Invalidate,
        // and ResizeRedraw repaints the whole control when its size changes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Surface;
    }

    /// <summary>
    /// _all holds the list passed to SetData, while _rows is the flattened view rebuilt from it;
    /// the hover index and RowAt results index into _rows.
    /// </summary>
    private List<TechSensor> _all = [];
    private List<Row> _rows = [];
    /// <summary>
    /// The set survives Rebuild, so a group stays collapsed across new data and filter changes
    /// until its header is clicked again.
    /// </summary>
    private readonly HashSet<string> _collapsed = [];
    /// <summary>
    /// _offset is the scroll position in pixels from the top of the first row; -1 in _hoverRow
    /// means no row is under the mouse.
    /// </summary>
    private int _offset, _hoverRow = -1;
    private bool _dragging;
    /// <summary>
    /// These hold the mouse Y and the offset at the moment a thumb drag starts, and OnMouseMove
    /// scrolls relative to them.
    /// </summary>
    private int _dragStartY, _dragStartOffset;

    private string _cat = "";
    /// <summary>"" = everything; "Outros" = anything outside <see cref="MainCategories"/>; any other value = that category only.</summary>
    public string Category
    {
        get => _cat;
        set { _cat = value ?? ""; Rebuild(); }
    }

    private string _q = "";
    public string Query
    {
        get => _q;
        set { _q = value ?? ""; Rebuild(); }
    }

    public int RowCount => _rows.Count;
    /// <summary>Rows that are real sensors (headers excluded).</summary>
    public int SensorRows => _rows.Count(r => !r.Header);
    public int GroupRows => _rows.Count(r => r.Header);

    /// <summary>The text of each row; headers read "[group] count".</summary>
    public IReadOnlyList<string> RowTexts => _rows.Select(r => r.Header
        ? $"[{r.Group}] {r.Count}"
        : $"{r.Sensor.Name} | {TechSensor.Format(r.Sensor.Value, r.Sensor.Unit)} | {TechSensor.Format(r.Sensor.Min, r.Sensor.Unit)} | {TechSensor.Format(r.Sensor.Max, r.Sensor.Unit)} | {TechSensor.Format(r.Sensor.Avg, r.Sensor.Unit)}").ToList();

    public void SetData(List<TechSensor> sensors)
    {
        _all = sensors;
        Rebuild();
    }

    public void ToggleGroup(string group)
    {
        // Remove returns false when the group was not collapsed, so one call flips the state
        // either way.
        if (!_collapsed.Remove(group)) _collapsed.Add(group);
        Rebuild();
    }

    public bool IsCollapsed(string group) => _collapsed.Contains(group);

    /// <summary>The sensors that pass the current category and search.</summary>
    public List<TechSensor> Shown() => Filtered().ToList();

    private IEnumerable<TechSensor> Filtered()
    {
        IEnumerable<TechSensor> q = _all;
        if (_cat.Length > 0)
            q = _cat == "Outros" ? q.Where(s => !MainCategories.Contains(s.Category)) : q.Where(s => s.Category == _cat);
        // A query of only whitespace trims to empty and filters nothing.
        var needle = _q.Trim();
        if (needle.Length > 0)
            q = q.Where(s => s.Name.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
                || s.Group.Contains(needle, StringComparison.CurrentCultureIgnoreCase));
        return q;
    }

    private static readonly string[] MainCategories = ["Temperaturas", "Tensões", "Corrente", "Potência", "Clocks", "Carga", "Ventoinhas"];

    private void Rebuild()
    {
        var list = new List<Row>();
        // GroupBy keeps groups in the order each one first appears in the filtered list, and keeps
        // each group's sensors in their original order.
        foreach (var grp in Filtered().GroupBy(s => s.Group))
        {
            // The header is added even for a collapsed group, with Count set to the number of
            // filtered sensors in it, so the count stays visible.
            list.Add(new Row(true, grp.Key, null, grp.Count()));
            // A non-blank query overrides collapsing, so every match shows while searching; the
            // collapsed set itself is left untouched.
            if (_collapsed.Contains(grp.Key) && _q.Trim().Length == 0) continue;
            foreach (var s in grp) list.Add(new Row(false, grp.Key, s));
        }
        _rows = list;
        // Clamping after the rebuild keeps the offset valid when the list shrinks, for example
        // after collapsing a group near the bottom.
        ClampOffset();
        Invalidate();
    }

    private const int RowH = 26, HeadH = 30;
    /// <summary>
    /// This is the height of the rows area below the 30px column header, and it is never negative.
    /// </summary>
    private int ViewH => Math.Max(0, Height - HeadH);
    private int ContentH => _rows.Count * RowH;

    /// <summary>
    /// The maximum offset is content height minus view height: 40 rows make 1040px, and with a
    /// Height of 330 the view is 300, so the offset stays within 0..740. Content shorter than the
    /// view pins the offset at 0.
    /// </summary>
    private void ClampOffset() => _offset = Math.Clamp(_offset, 0, Math.Max(0, ContentH - ViewH));

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ClampOffset();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each wheel event moves three rows (78px) whatever the size of Delta; a positive Delta
        // scrolls up.
        _offset -= Math.Sign(e.Delta) * RowH * 3;
        ClampOffset();
        Invalidate();
        base.OnMouseWheel(e);
    }

    private Rectangle Thumb()
    {
        // An empty rectangle means no scrollbar, and both the mouse code and the paint code check
        // IsEmpty.
        if (ContentH <= ViewH) return Rectangle.Empty;
        // Thumb length is the view's share of the content but never less than 30px: a view of 300
        // and content of 1040 give 86px.
        var h = Math.Max(HeadH, ViewH * ViewH / ContentH);
        // The thumb's top moves along the track in proportion to offset over maximum offset: an
        // offset of 370 out of 740 puts it at 30 + (300-86)*0.5 = 137.
        var y = HeadH + (int)((ViewH - h) * (double)_offset / Math.Max(1, ContentH - ViewH));
        return new Rectangle(Width - 10, y, 6, h);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var thumb = Thumb();
        // The hit zone is a 16px strip running the whole track height, wider than the 6px thumb.
        if (!thumb.IsEmpty && new Rectangle(thumb.X - 6, HeadH, 16, ViewH).Contains(e.Location))
        {
            if (!thumb.Contains(e.Location))
            {
                // A press on the track off the thumb jumps the offset so the thumb centres on the
                // pointer, and the drag then starts from there.
                _offset = (int)((e.Y - HeadH - thumb.Height / 2d) / Math.Max(1, ViewH - thumb.Height) * (ContentH - ViewH));
                ClampOffset();
            }
            _dragging = true;
            _dragStartY = e.Y;
            _dragStartOffset = _offset;
            Invalidate();
            return;
        }

        var row = RowAt(e.Location);
        // A click on a header toggles its group; clicks on sensor rows do nothing.
        if (row >= 0 && _rows[row].Header) ToggleGroup(_rows[row].Group);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging)
        {
            var trackRange = Math.Max(1, ViewH - Thumb().Height);
            // Pointer travel is scaled by maximum offset over free track length, so dragging the
            // thumb from one end of the track to the other scrolls the whole list.
            _offset = _dragStartOffset + (int)((e.Y - _dragStartY) * (ContentH - ViewH) / (double)trackRange);
            ClampOffset();
            Invalidate();
            return;
        }
        var hot = RowAt(e.Location);
        if (hot != _hoverRow)
        {
            _hoverRow = hot;
            // The hand cursor marks header rows as clickable.
            Cursor = hot >= 0 && _rows[hot].Header ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // The drag ends here, and the thumb loses its dragged colour at the next repaint.
        _dragging = false;
        base.OnMouseUp(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hoverRow = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    private int RowAt(Point p)
    {
        // Points above the column header or inside the rightmost 14px scrollbar strip hit no row.
        if (p.Y < HeadH || p.X > Width - 14) return -1;
        // For example, y 100 with an offset of 52 maps to (100-30+52)/26 = 4, the fifth row.
        var r = (p.Y - HeadH + _offset) / RowH;
        return r < 0 || r >= _rows.Count ? -1 : r;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Surface);

        using var headFont = new Font(Theme.Family, 8.5f, FontStyle.Bold);
        using var cellFont = new Font(Theme.Family, 9);
        using var groupFont = new Font(Theme.Family, 9, FontStyle.Bold);

        // Four value columns on the right; the name column takes the rest, never under 120px.
        int first = Width >= 760 ? 112 : 92, nameW = Math.Max(120, Width - (first * 4 + 20) - 24), nameX = 16;
        TextRenderer.DrawText(g, "Sensor", headFont, new Rectangle(nameX, 0, nameW, HeadH), Theme.TextMuted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        foreach (var (i, head) in new[] { "Atual", "Mínimo", "Máximo", "Média" }.Index())
            TextRenderer.DrawText(g, head, headFont, new Rectangle(nameW + 16 + first * i, 0, first - 8, HeadH), Theme.TextMuted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        using (var line = new Pen(Theme.Border)) g.DrawLine(line, 0, HeadH - 1, Width, HeadH - 1);

        // Clipping stops partly scrolled rows from drawing over the column header.
        g.SetClip(new Rectangle(0, HeadH, Width, Math.Max(0, Height - HeadH)));
        var firstRow = Math.Max(0, _offset / RowH);
        // Only rows overlapping the visible band are drawn: an offset of 52 and a view of 300 give
        // rows 2 through 13.
        var lastRow = Math.Min(_rows.Count - 1, (_offset + ViewH) / RowH);
        for (var i = firstRow; i <= lastRow; i++)
        {
            var y = HeadH + (i * RowH) - _offset;
            var row = _rows[i];
            if (row.Header)
            {
                using (var band = new SolidBrush(Theme.Mix(Theme.Surface, Theme.Text, 0.07f)))
                    g.FillRectangle(band, 0, y, Width, RowH);
                // The arrow follows the same rule as Rebuild, so during a search it shows expanded
                // even for a collapsed group.
                var collapsed = _collapsed.Contains(row.Group) && _q.Trim().Length == 0;
                TextRenderer.DrawText(g, $"{(collapsed ? "▸" : "▾")} {row.Group}  ({row.Count})", groupFont, new Rectangle(Theme.Gap3, y, Width - 40, RowH), Theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                continue;
            }
            var s = row.Sensor!;
            // The hover highlight applies only to sensor rows, because header rows were handled
            // and skipped above.
            if (i == _hoverRow) using (var hot = new SolidBrush(Theme.SurfaceHover)) g.FillRectangle(hot, 0, y, Width, RowH);

            TextRenderer.DrawText(g, s.Name, cellFont, new Rectangle(HeadH, y, nameW - 14, RowH), Theme.TextMuted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            // The current value is drawn bold and coloured by ValueColor, while Min, Max and Avg
            // stay muted.
            TextRenderer.DrawText(g, TechSensor.Format(s.Value, s.Unit), groupFont, new Rectangle(nameW + 16, y, first - 8, RowH), ValueColor(s), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, TechSensor.Format(s.Min, s.Unit), cellFont, new Rectangle(nameW + 16 + first, y, first - 8, RowH), Theme.TextMuted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, TechSensor.Format(s.Max, s.Unit), cellFont, new Rectangle(nameW + 16 + first * 2, y, first - 8, RowH), Theme.TextMuted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, TechSensor.Format(s.Avg, s.Unit), cellFont, new Rectangle(nameW + 16 + first * 3, y, first - 8, RowH), Theme.TextMuted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
        g.ResetClip();
        // The empty message tells apart having no data yet from a filter that matches nothing.
        if (_rows.Count == 0) TextRenderer.DrawText(g, _all.Count == 0 ? "Lendo os sensores…" : "Nenhum sensor com esse filtro.", cellFont, new Rectangle(16, HeadH + 10, Width - 32, 24), Theme.TextMuted, TextFormatFlags.Left | TextFormatFlags.NoPadding);

        var thumb = Thumb();
        if (!thumb.IsEmpty)
        {
            using var path = UiDrawing.RoundedPath(thumb, 3);
            // The thumb shows brighter while it is being dragged.
            using var brush = new SolidBrush(_dragging ? Theme.TextMuted : Theme.Track);
            g.FillPath(brush, path);
        }
    }

    /// <summary>Temperatures turn yellow from 85 °C and red from 95 °C; other units stay plain.</summary>
    private static Color ValueColor(TechSensor s)
    {
        // Both thresholds are inclusive, and only the exact unit string "°C" is checked.
        if (s.Unit == "°C") return s.Value >= 95 ? Theme.StatusDanger : s.Value >= 85 ? Theme.StatusWarning : Theme.Text;
        return Theme.Text;
    }

    /// <summary>
    /// Header rows carry Group and Count with a null Sensor; sensor rows carry their sensor and
    /// leave Count at 0.
    /// </summary>
    private sealed record Row(bool Header, string Group, TechSensor? Sensor, int Count = 0);
}
