using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>The update prompt bar. It shows when an update usable here
/// exists, while downloading and when something failed. It does not take anything off the screen:
/// it becomes visible and takes its height.</summary>
public sealed class UpdateBar : Control
{
    /// <summary>
    /// The phase decides whether the two buttons show (Available and Problem only), where the text
    /// ends and whether the progress track is drawn.
    /// </summary>
    public enum Phase
    {
        Available,
        Downloading,
        Installing,
        Problem,
    }

    readonly Font _title = new(Theme.Family, 10f, FontStyle.Bold);
    readonly Font _detail = new(Theme.Family, 8.5f);
    private string _titleText = "";
    private string _detailText = "";
    private double _progress;
    private Phase _phase;

    public string TitleText => _titleText;
    public string DetailText => _detailText;
    public double Progress => _progress;
    public Phase Mode => _phase;

    /// <summary>First button: install (or try again when something failed).</summary>
    public ModernButton InstallButton { get; } = new();
    /// <summary>Second button: ignore for now. Only visible when installing is possible.</summary>
    public ModernButton IgnoreButton { get; } = new();
    public event EventHandler? InstallClicked;
    public event EventHandler? IgnoreClicked;

    public UpdateBar()
    {
        // User paint with double buffering, since OnPaint clears and redraws the whole bar.
        // ResizeRedraw repaints it when the width changes.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        // The bar starts with zero height and hidden, so a top-docked bar takes no room until Set
        // gives it 52 pixels.
        Height = 0;
        Visible = false;
        BackColor = Theme.Surface;
        AccessibleRole = AccessibleRole.Alert;
        AccessibleName = "Atualização disponível";

        InstallButton.Text = "Instalar agora";
        InstallButton.Name = "update-install";
        InstallButton.FillColor = Theme.Accent;
        InstallButton.HoverColor = Theme.AccentHover;
        InstallButton.ForeColor = Theme.OnAccent;
        IgnoreButton.Text = "Ignorar";
        IgnoreButton.Name = "update-ignore";
        IgnoreButton.FillColor = Theme.Surface;
        IgnoreButton.ForeColor = Theme.Text;
        foreach (var button in new[] { InstallButton, IgnoreButton })
        {
            button.Radius = 8;
            button.Cursor = Cursors.Hand;
            button.Font = new Font(Theme.Family, 9f, FontStyle.Bold);
            // The install button is wider (132 against 96) so that the longer "Tentar de novo"
            // label fits. Both buttons are 32 high, the height PlaceButtons centres on.
            button.Size = new Size(ReferenceEquals(button, InstallButton) ? 132 : 96, 32);
            Controls.Add(button);
        }
        InstallButton.Click += (_, _) => InstallClicked?.Invoke(this, EventArgs.Empty);
        IgnoreButton.Click += (_, _) => IgnoreClicked?.Invoke(this, EventArgs.Empty);
        // Buttons are anchored from the right edge, so they must be placed again whenever the
        // width changes.
        Resize += (_, _) => PlaceButtons();
    }

    private void PlaceButtons()
    {
        // Centres the 32-pixel buttons vertically. At the bar's height of 52 this gives top = 10.
        var top = (Height - 32) / 2;
        IgnoreButton.Location = new Point(Width - 20 - IgnoreButton.Width, top);
        // The install button sits 10 pixels left of the ignore button, which keeps a 20-pixel
        // right margin. OnPaint uses InstallButton.Left as the right edge of the text.
        InstallButton.Location = new Point(IgnoreButton.Left - 10 - InstallButton.Width, top);
    }

    // -- States --------------------------------------------------------------------------

    /// <summary>An update was found (check or already downloaded).</summary>
    public void ShowAvailable(string title, string detail)
    {
        Set(Phase.Available, title, detail);
        InstallButton.Text = "Instalar agora";
    }

    /// <summary>What the update did not prepare (for example, impossible to check now).</summary>
    public void ShowProblem(string title, string detail)
    {
        Set(Phase.Problem, title, detail);
        InstallButton.Text = "Tentar de novo";
    }

    /// <summary>Starts the download.</summary>
    public void ShowDownloading(string title)
    {
        // The progress is reset before Set, so a new download never starts from the previous fill.
        _progress = 0;
        Set(Phase.Downloading, title, "0%");
    }

    /// <summary>Download progress (0 a 1).</summary>
    public void SetProgress(double value)
    {
        // Values outside 0..1 are clamped. For example, 0.456 shows "46%" and 1.3 shows "100%".
        // Only the detail text and the fill change; the phase stays as it is.
        _progress = Math.Clamp(value, 0, 1);
        _detailText = $"{(int)Math.Round(_progress * 100)}%";
        Invalidate();
    }

    /// <summary>Installation has started; the app will close.</summary>
    public void ShowInstalling(string title, string detail) => Set(Phase.Installing, title, detail);

    /// <summary>Takes the bar off the screen.</summary>
    public void HideBar()
    {
        // The height is set back to 0 as well as hiding the bar, so nothing docked under it keeps
        // a gap.
        Visible = false;
        Height = 0;
    }

    private void Set(Phase phase, string title, string detail)
    {
        _phase = phase;
        _titleText = title;
        _detailText = detail;
        // Actions are only useful when the user can decide. While downloading or installing, buttons are hidden.
        var hasAction = phase is Phase.Available or Phase.Problem;
        InstallButton.Visible = hasAction;
        IgnoreButton.Visible = hasAction;
        // Every Set call makes the bar 52 high and visible, even when it was hidden before.
        // PlaceButtons then runs after the height change, so the vertical centring uses the new
        // height.
        Height = 52;
        Visible = true;
        PlaceButtons();
        Invalidate();
    }

    // -- Drawing --------------------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Surface);
        // Too small to lay out text and an icon, for example while the height is 0. Only the
        // background is cleared.
        if (Width < 40 || Height < 10) return;

        // Top line in accent to separate the bar from the content.
        using (var topLine = new LinearGradientBrush(new Rectangle(0, 0, Width, 3), Theme.Accent, Color.FromArgb(0, Theme.Accent), 0f))
            g.FillRectangle(topLine, 0, 0, Width, 2);

        // Down arrow icon, in accent: the "update" symbol.
        var badge = new Rectangle(20, (Height - 32) / 2 + 1, 32, 32);
        UiDrawing.IconBadge(g, badge);
        using var arrow = new Pen(Theme.Accent, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        var xa = badge.X + 16f;
        var yTop = badge.Y + 8f;
        var yTip = badge.Y + 22f;
        g.DrawLine(arrow, xa, yTop, xa, yTip);
        g.DrawLines(arrow, new[] { new PointF(xa - 5, yTip - 5), new PointF(xa, yTip), new PointF(xa + 5, yTip - 5) });

        // Texts. When there are buttons, the right edge is the first button.
        var left = badge.Right + 14;
        // This must match the visibility rule in Set. When the buttons are hidden, the text may
        // run to 24 pixels from the right edge.
        var textRight = (_phase is Phase.Available or Phase.Problem ? InstallButton.Left - 16 : Width - 24);
        var titleColor = _phase == Phase.Problem ? Theme.StatusWarning : Theme.Text;
        TextRenderer.DrawText(g, _titleText, _title,
            new Rectangle(left, 7, Math.Max(40, textRight - left), 20),
            titleColor, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

        if (_phase == Phase.Downloading)
        {
            // Progress bar with the percentage to the right.
            var track = new Rectangle(left, 33, Math.Max(40, textRight - left - 56), 8);
            using (var trackBrush = new SolidBrush(Theme.Track))
                g.FillPath(trackBrush, UiDrawing.RoundedPath(track, 4f));
            var fill = (int)(track.Width * _progress);
            // A fill of 3 pixels or less is skipped, because a rounded path with a 4-pixel radius
            // cannot be drawn that narrow. For example, a 300-pixel track shows no fill below
            // 1.34%.
            if (fill > 3)
            {
                var bar = new Rectangle(track.X, track.Y, fill, track.Height);
                using var barPath = UiDrawing.RoundedPath(bar, 4f);
                using var barBrush = new LinearGradientBrush(bar, Theme.Mix(Theme.Accent, Theme.Background, 0.25f), Theme.Accent, 0f);
                g.FillPath(barBrush, barPath);
            }
            TextRenderer.DrawText(g, _detailText, _detail,
                new Rectangle(track.Right + 8, 28, 48, 18), Theme.TextMuted, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        }
        else
        {
            TextRenderer.DrawText(g, _detailText, _detail,
                new Rectangle(left, 29, Math.Max(40, textRight - left), 18),
                Theme.TextMuted, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _title.Dispose();
            _detail.Dispose();
        }
        base.Dispose(disposing);
    }
}
