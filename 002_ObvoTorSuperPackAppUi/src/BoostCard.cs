/*
 * Custom-painted card for one runnable item: it draws an icon badge, a title, a wrapped
 * description and a footer with an optional chip, status text and a "NOVO" badge, and it hosts two
 * child ModernButtons, Run and Menu, which are repositioned on every Resize. Setting Running
 * starts a 60 ms timer whose ticks advance _phase and repaint, which animates a back-and-forth
 * progress bar along the bottom edge. Running and AllowRun together decide whether Run is enabled.
 * Only the Heading, ChipValue, Status and Running setters repaint by themselves; the other
 * properties take effect on the next paint. TextFits measures with the same rectangles and flags
 * that OnPaint draws with.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Ficha de um executável da loja:
/// ícone em círculo halo · Título · Descrição wrap de 2 linhas,
/// chip c/ valor mono, status / NOVO, botão Executar e o menu ▾.
/// </summary>
public sealed class BoostCard : Control, ICardSurface
{
    public const int CardHeight = 168;
    private const int TextLeft = 80;
    /// <summary>
    /// Width reserved right of the title for the buttons: the title ends at Width - 162, while Run
    /// starts at Width - 150 (20 margin + 30 menu + 4 gap + 96 run), leaving a 12 px gap.
    /// </summary>
    private const int RightCol = 162;

    private const TextFormatFlags TopLeft = TextFormatFlags.NoPadding | TextFormatFlags.WordBreak;
    private const TextFormatFlags MidLeft = TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
    private const TextFormatFlags Center = TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
    private const TextFormatFlags EndEllipsis = TextFormatFlags.EndEllipsis;

    private readonly Font _title = new(Theme.Family, 11f, FontStyle.Bold);
    private readonly Font _body = new(Theme.Family, 9f);
    private readonly Font _small = new(Theme.Family, 8f);
    private readonly Font _value = new("Consolas", 8.5f, FontStyle.Bold);
    private readonly Font _badge = new(Theme.Family, 7.5f, FontStyle.Bold);

    /// <summary>
    /// A WinForms timer raises Tick on the UI thread, so its handler can change _phase and call
    /// Invalidate directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 60 };
    private int _phase;
    private bool _running;

    public string Heading { get => Text; set { Text = value; Invalidate(); } }
    public string TaskId { get; set; } = "";
    public string Description { get; set; } = "";
    public string IconKey { get; set; } = "broom";
    public Color IconColor { get; set; } = Theme.StatusRunning;
    public string ChipLabel { get; set; } = "Liberar espaço";
    private string _chipValue = "";
    public string ChipValue { get => _chipValue; set { _chipValue = value; Invalidate(); } }
    public bool IsNew { get; set; }
    private string _status = "";
    public string Status { get => _status; set { _status = value; Invalidate(); } }
    public Color StatusColor { get; set; } = Theme.TextMuted;

    public bool Running
    {
        get => _running;
        set
        {
            _running = value;
            // Resetting the phase makes the bar restart from the left edge each time the state
            // changes.
            _phase = 0;
            if (value) _tick.Start(); else _tick.Stop();
            Run.Text = value ? "Executando…" : "Executar";
            // Run stays disabled while running, and also whenever AllowRun is false.
            Run.Enabled = !value && _allowRun;
            Invalidate();
        }
    }

    private bool _allowRun = true;
    public bool AllowRun
    {
        get => _allowRun;
        // Turning AllowRun on never re-enables Run while a run is in progress.
        set { _allowRun = value; Run.Enabled = value && !_running; }
    }

    public ModernButton Run { get; } = new();
    public ModernButton Menu { get; } = new();
    public float CardRadius => 16f;

    public BoostCard()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint, true);
        BackColor = Theme.Surface;

        foreach (var b in new[] { Run, Menu })
        {
            b.Radius = 9;
            b.Cursor = Cursors.Hand;
            b.Font = new Font(Theme.Family, 9f, FontStyle.Bold);
            b.FillColor = Theme.Surface;
            b.HoverColor = Theme.SurfaceHover;
            b.BorderColor = Theme.Accent;
            b.ForeColor = Theme.Accent;
            Controls.Add(b);
        }
        Run.Text = "Executar"; Run.Name = "run";
        Menu.Text = "▾"; Menu.Name = "menu";
        Menu.BorderColor = Theme.Accent;

        // The phase steps by 6 modulo 100 (0, 6, … 96, 2, 8 …), so one full sweep takes about 17
        // ticks, roughly one second.
        _tick.Tick += (_, _) => { _phase = (_phase + 6) % 100; Invalidate(); };
        // Buttons are placed only on Resize, so they keep their default bounds until the card is
        // first sized.
        Resize += (_, _) => PlaceButtons();
    }

    private void PlaceButtons()
    {
        // Menu is 30×32 at 20 px from the right edge, and Run is 96×32 just 4 px to its left, both
        // 22 px from the top.
        Menu.SetBounds(Width - 20 - 30, 22, 30, 32);
        Run.SetBounds(Menu.Left - 4 - 96, 22, 96, 32);
    }

    /// <summary>
    /// Math.Max(40, …) keeps the widths positive on very narrow cards; the title gets 44 px of
    /// height and the description 62 px, starting at y = 64.
    /// </summary>
    private Rectangle TitleRect => new(TextLeft, 20, Math.Max(40, Width - TextLeft - RightCol), 44);
    private Rectangle DescRect => new(TextLeft, 64, Math.Max(40, Width - TextLeft - 20), 62);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing with the parent's color makes the corners outside the rounded shape blend into
        // the background.
        g.Clear(Parent?.BackColor ?? Theme.Background);

        using (var card = UiDrawing.RoundedPath(new RectangleF(0, 0, Width, Height), CardRadius))
        using (var fill = UiDrawing.CardBrush(card, false))
            g.FillPath(fill, card);
        // The border path is inset by half a pixel so the 1 px pen falls inside the control; it
        // turns accent-colored while running.
        using (var edge = UiDrawing.RoundedPath(
                   new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), CardRadius))
        using (var pen = new Pen(_running ? Theme.Accent : Theme.Border, 1f))
            g.DrawPath(pen, edge);

        // Ícone em círculo com halo — 44px.
        var ir = new Rectangle(22, 22, 44, 44);
        UiDrawing.IconBadge(g, ir);
        Icons.Draw(g, IconKey, new RectangleF(ir.X + 11, ir.Y + 11, 22, 22), Theme.Accent, 1.6f);

        TextRenderer.DrawText(g, Text, _title, TitleRect, Theme.Text, TopLeft);
        TextRenderer.DrawText(g, Description, _body, DescRect, Theme.TextMuted, TopLeft);

        // Rodapé: chip c/ valor em mono · status · NOVO.
        int rowY = Height - 38, left = 22;
        // The chip is drawn only when ChipValue is non-empty. Its width is 10 + label + 6 + value
        // + 10; for example, a 70 px label and a 40 px value give 136 px.
        if (_chipValue.Length > 0)
        {
            var lw = TextRenderer.MeasureText(ChipLabel, _small, new Size(400, 20), TextFormatFlags.NoPadding).Width;
            var vw = TextRenderer.MeasureText(_chipValue, _value, new Size(400, 20), TextFormatFlags.NoPadding).Width;
            var chip = new Rectangle(left, rowY, 10 + lw + 6 + vw + 10, 22);
            using (var cp = UiDrawing.RoundedPath(chip, 7f))
            using (var cb = new SolidBrush(Theme.IconBadge))
                g.FillPath(cb, cp);
            TextRenderer.DrawText(g, ChipLabel, _small,
                new Rectangle(chip.X + 10, chip.Y, lw + 2, chip.Height), Theme.TextMuted, MidLeft);
            TextRenderer.DrawText(g, _chipValue, _value,
                new Rectangle(chip.X + 10 + lw + 6, chip.Y, vw + 2, chip.Height), Theme.Text, MidLeft);
            // The status text starts 10 px after the chip.
            left = chip.Right + 10;
        }
        int right = Width - 22;
        if (IsNew)
        {
            // The badge is the measured text width plus 16, right-aligned at Width - 22. The
            // status area then ends 10 px before the badge.
            var nw = TextRenderer.MeasureText("NOVO", _badge, new Size(200, 20), TextFormatFlags.NoPadding).Width + 16;
            var nr = new Rectangle(right - nw, rowY + 1, nw, 20);
            using (var np = UiDrawing.RoundedPath(nr, 10f))
            using (var nb = new SolidBrush(Theme.Mix(Theme.Surface, Theme.StatusWarning, 0.20f)))
                g.FillPath(nb, np);
            TextRenderer.DrawText(g, "NOVO", _badge, nr, Theme.StatusWarning, Center);
            right = nr.X - 10;
        }
        // Status is skipped unless more than 30 px remain between chip and badge. Long text is
        // ellipsized, and while running it is muted regardless of StatusColor.
        if (_status.Length > 0 && right - left > 30)
            TextRenderer.DrawText(g, _status, _small,
                new Rectangle(left, rowY, right - left, 22),
                _running ? Theme.TextMuted : StatusColor, MidLeft | EndEllipsis);

        if (_running)
        {
            int w = Width - 44;
            // A 3 px track sits 10 px above the bottom edge with 22 px side margins.
            var track = new Rectangle(22, Height - 10, w, 3);
            using (var tp = UiDrawing.RoundedPath(track, 1.5f))
            using (var tb = new SolidBrush(Theme.Track))
                g.FillPath(tb, tp);
            int seg = w / 4;
            // This is a triangle wave: the offset is (w - seg) · p / 50, where p = phase, or 100 -
            // phase once past 50. With w = 400 and seg = 100, phase 25 and phase 75 both give 150,
            // reached going right and then coming back.
            var bar = new Rectangle(track.X + (w - seg) * (_phase <= 50 ? _phase : 100 - _phase) / 50,
                                    track.Y, seg, 3);
            using (var bp = UiDrawing.RoundedPath(bar, 1.5f))
            using (var bb = new SolidBrush(Theme.Accent))
                g.FillPath(bb, bp);
        }
    }

    /// <summary>O título e a descrição cabem nas suas áreas do card,
    /// medidos com as mesmas flags usadas no desenho?</summary>
    public bool TextFits()
    {
        // A 2000 px height cap lets the measurement report the full wrapped height, which is then
        // compared with the 44 px and 62 px areas.
        int th = TextRenderer.MeasureText(Text, _title,
            new Size(TitleRect.Width, 2000), TopLeft).Height;
        int dh = TextRenderer.MeasureText(Description, _body,
            new Size(DescRect.Width, 2000), TopLeft).Height;
        return th <= TitleRect.Height && dh <= DescRect.Height;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is disposed with the fonts so no Tick can fire on a disposed control.
            _tick.Dispose(); _title.Dispose(); _body.Dispose(); _small.Dispose();
            _value.Dispose(); _badge.Dispose();
        }
        base.Dispose(disposing);
    }
}
