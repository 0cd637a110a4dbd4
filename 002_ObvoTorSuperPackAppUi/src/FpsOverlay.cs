using System.Drawing.Drawing2D;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Painel pequeno sempre por cima, no canto da janela do jogo: cabeçalho, número principal, linhas de uso e,
/// no canto, os nomes do hardware. Nunca rouba o foco do jogo.</summary>
public sealed class FpsOverlay : Form
{
    private const int Pad = 12;
    private bool _good = true;

    /// <summary>Cabeçalho (ex.: "SUPERPACK · AO VIVO").</summary>
    public string Line1 { get; private set; } = "";
    /// <summary>O número principal (FPS ou aviso).</summary>
    public string Line2 { get; private set; } = "";
    /// <summary>Linhas de CPU, GPU e RAM.</summary>
    public string Line3 { get; private set; } = "";
    /// <summary>Nomes do hardware, em letra pequena.</summary>
    public string Info { get; private set; } = "";
    public OverlayCorner Corner { get; set; }

    private string? _exe;
    private IntPtr _window;

    public FpsOverlay()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.FromArgb(12, 16, 20);
        Opacity = 0.9;
        Size = new Size(300, 96);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x08000000 | 0x80 | 0x20; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT
            return cp;
        }
    }

    /// <summary>Mostra o painel no canto escolhido da janela do jogo (ou da tela, sem janela achada).</summary>
    public void ShowOn(string? exe, IntPtr window)
    {
        _exe = exe;
        _window = window;
        Place();
        if (!Visible) Show();
    }

    public void SetText(string main, bool good, string header)
    {
        Line1 = header; Line2 = main; _good = good;
        Changed();
    }

    public void SetSub(string text) { Line3 = text; Changed(); }

    public void SetInfo(string text) { Info = text; Changed(); }

    private void Changed()
    {
        using var small = new Font(Theme.Family, 8.5f);
        using var big = new Font(Theme.Family, 16f, FontStyle.Bold);
        int lines = Line3.Length == 0 ? 0 : Line3.Split('\n').Length;
        int infoLines = Info.Length == 0 ? 0 : Info.Split('\n').Length;
        int w = Math.Max(TextRenderer.MeasureText(Line2, big).Width, TextRenderer.MeasureText(Line3 + "\n" + Info, small).Width);
        Size = new Size(Math.Max(260, w + 2 * Pad), 76 + lines * 18 + infoLines * 16);
        Place();
        Invalidate();
    }

    private void Place()
    {
        var area = GameWindows.FindBounds(_exe, _window) ?? Screen.PrimaryScreen!.WorkingArea;
        int x = Corner is OverlayCorner.TopRight or OverlayCorner.BottomRight ? area.Right - Width - 16 : area.Left + 16;
        int y = Corner is OverlayCorner.BottomLeft or OverlayCorner.BottomRight ? area.Bottom - Height - 16 : area.Top + 16;
        Location = new Point(x, y);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        using var head = new Font(Theme.Family, 8f, FontStyle.Bold);
        using var big = new Font(Theme.Family, 16f, FontStyle.Bold);
        using var small = new Font(Theme.Family, 8.5f);
        using var tiny = new Font(Theme.Family, 7.5f);
        TextRenderer.DrawText(g, Line1, head, new Point(Pad, 8), Theme.TextMuted);
        TextRenderer.DrawText(g, Line2, big, new Point(Pad, 24), _good ? Theme.Accent : Theme.StatusWarning);
        int y = 58;
        foreach (var l in Line3.Split('\n').Where(l => l.Length > 0)) { TextRenderer.DrawText(g, l, small, new Point(Pad, y), Theme.Text); y += 18; }
        foreach (var l in Info.Split('\n').Where(l => l.Length > 0)) { TextRenderer.DrawText(g, l, tiny, new Point(Pad, y), Theme.TextMuted); y += 16; }
    }
}
