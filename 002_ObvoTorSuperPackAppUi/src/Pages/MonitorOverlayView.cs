/*
 * Builds the overlay settings card: a hotkey recorder, four display toggles, a corner selector and
 * an on/off button, all backed by the settings object of the BenchmarkPage it receives. LoadValues
 * copies saved settings into the controls while _loading is set, so change handlers neither write
 * back nor rebind the hotkey. Toggle and corner edits go through Persist, which writes the
 * settings and asks the page to reapply the overlay look. The hotkey goes to the page through
 * SetLiveHotKey instead. RefreshState rereads the page's LiveOn to relabel the button and status
 * line.
 */
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>Aba "Overlay": o atalho, o que aparece por cima do jogo e o ligar/desligar.</summary>
public sealed class MonitorOverlayView : UserControl
{
    private readonly BenchmarkPage _page;
    private readonly HotKeyBox _hotKey = new();
    private readonly SettingToggle _cpu, _gpu, _ram, _names;
    private readonly DarkSelect _corner = new();
    private readonly ModernButton _toggle;
    private readonly Label _status;

    public HotKeyBox HotKeyBox => _hotKey;
    public SettingToggle CpuToggle => _cpu;
    public SettingToggle GpuToggle => _gpu;
    public SettingToggle RamToggle => _ram;
    public SettingToggle NamesToggle => _names;
    public DarkSelect CornerSelect => _corner;
    public ModernButton ToggleButton => _toggle;
    public string StatusText => _status.Text;
    /// <summary>
    /// True only while LoadValues assigns the controls. The hotkey ValueChanged handler and Persist
    /// return early during that time, so filling the form is not taken as a user edit.
    /// </summary>
    private bool _loading;

    public MonitorOverlayView(BenchmarkPage page)
    {
        _page = page;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 12, 32, 16);
        AutoScroll = true;

        var card = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Location = new Point(32, 12), Size = new Size(760, 560) };
        Controls.Add(card);
        var w = card.Width;

        card.Controls.Add(Label("Atalho para ligar e desligar", 22, 18, 400, 24, 10.5f, true, Theme.Text));
        card.Controls.Add(Label("Aperte com o jogo em primeiro plano. Funciona até em tela cheia.",
            22, 44, 460, 22, 9f, false, Theme.TextMuted));
        // Right-aligned with a 22 px margin. With the card 760 wide, the 210 px box starts at x
        // 528.
        _hotKey.Location = new Point(w - 22 - 210, 22);
        _hotKey.Size = new Size(210, 36);
        // Enquanto o atalho esta sendo gravado, os atalhos globais ficam pausados.
        _hotKey.RecordingChanged += (_, _) => _page.SetHotKeysPaused(_hotKey.Recording);
        // Outside loading, a new key goes straight to the page rather than through Persist.
        _hotKey.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            _page.SetLiveHotKey(_hotKey.Value);
        };
        card.Controls.Add(_hotKey);

        card.Controls.Add(Section("O QUE APARECE NO OVERLAY", 22, 92));
        card.Controls.Add(Label("O FPS e o 1% low aparecem sempre.", 22, 114, 500, 20, 8.5f, false, Theme.TextMuted));
        _cpu = Toggle(card, 0, "Processador", "Uso, clock e temperatura da CPU.");
        _gpu = Toggle(card, 1, "Placa de vídeo", "Uso, clock e temperatura da GPU.");
        _ram = Toggle(card, 2, "Memória (RAM)", "Quanto da memória está em uso.");
        _names = Toggle(card, 3, "Nome do hardware", "Linhas pequenas com o processador, a placa de vídeo e a RAM.");

        card.Controls.Add(Section("POSIÇÃO", 22, 408));
        card.Controls.Add(Label("Canto da janela do jogo", 22, 436, 300, 28, 10.5f, true, Theme.Text));
        _corner.Location = new Point(w - 22 - 240, 432);
        _corner.Size = new Size(240, 36);
        _corner.SetItems(Corners, 0);
        card.Controls.Add(_corner);

        _toggle = new ModernButton
        {
            Text = "Ligar overlay agora",
            Radius = 10,
            Size = new Size(210, 40),
            Location = new Point(22, 490),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.Accent,
            HoverColor = Theme.AccentHover,
            BorderColor = Theme.Accent,
            ForeColor = Theme.OnAccent
        };
        _toggle.Click += (_, _) =>
        {
            // Button text is not flipped here. RefreshState reads LiveOn afterwards, so the label
            // follows the page's state after the call.
            _page.ToggleLive(null, false);
            RefreshState();
        };
        _status = Label("Abra o jogo e ligue com ele em primeiro plano. Em tela cheia exclusiva o Windows pode esconder o overlay.",
            248, 494, 500, 36, 8.5f, false, Theme.TextMuted);
        card.Controls.Add(_toggle);
        card.Controls.Add(_status);

        // Runs before the CheckedChanged and SelectedIndexChanged handlers are attached, so the
        // first fill triggers no Persist. VisibleChanged then reloads each time the tab is shown,
        // picking up settings changed elsewhere.
        LoadValues();
        foreach (var t in new[] { _cpu, _gpu, _ram, _names })
            t.CheckedChanged += (_, _) => Persist();
        _corner.SelectedIndexChanged += (_, _) => Persist();
        VisibleChanged += (_, _) => { if (Visible) { LoadValues(); RefreshState(); } };
    }

    private static Label Label(string text, int x, int y, int w, int h, float size, bool bold, Color color) => new()
    {
        Text = text, Location = new Point(x, y), Size = new Size(w, h),
        ForeColor = color, BackColor = Theme.Surface,
        Font = bold ? new Font(Theme.Family, size, FontStyle.Bold) : new Font(Theme.Family, size)
    };

    private static Label Section(string text, int x, int y) => new()
    {
        Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = Theme.TextMuted,
        BackColor = Theme.Surface, Font = new Font(Theme.Family, 8.5f, FontStyle.Bold)
    };

    private SettingToggle Toggle(RoundedPanel card, int i, string title, string desc)
    {
        // Rows are 66 px apart from y 142. Index 3 lands at 142 + 198 = 340, above the POSITION
        // header at 408. Width minus 12 leaves 6 px on each side.
        var t = new SettingToggle { Title = title, Description = desc, Location = new Point(6, 142 + i * 66),
            Width = card.Width - 12, BackColor = Theme.Surface };
        card.Controls.Add(t);
        return t;
    }

    /// <summary>
    /// The list index is cast straight to and from OverlayCorner in LoadValues and Persist.
    /// Reordering this array changes which corner is saved for each entry.
    /// </summary>
    private static readonly string[] Corners = { "Superior esquerdo", "Superior direito", "Inferior esquerdo", "Inferior direito" };

    /// <summary>Preenche os controles com o que esta salvo.</summary>
    public void LoadValues()
    {
        _loading = true;
        var s = _page.Settings;
        _hotKey.Value = s.LiveHotKey;
        _cpu.Checked = s.ShowCpu;
        _gpu.Checked = s.ShowGpu;
        _ram.Checked = s.ShowRam;
        _names.Checked = s.ShowHardwareNames;
        // The stored corner's integer value is used directly as the list index.
        _corner.SelectedIndex = (int)s.Corner;
        _loading = false;
    }

    /// <summary>Grava na hora e manda o overlay atualizar.</summary>
    private void Persist()
    {
        if (_loading) return;
        var s = _page.Settings;
        s.ShowCpu = _cpu.Checked;
        s.ShowGpu = _gpu.Checked;
        s.ShowRam = _ram.Checked;
        s.ShowHardwareNames = _names.Checked;
        // Math.Max turns an index of -1 (nothing selected) into 0, the first corner.
        s.Corner = (OverlayCorner)Math.Max(0, _corner.SelectedIndex);
        _page.ApplyOverlayLook();
    }

    /// <summary>
    /// Called after the button click and whenever the view becomes visible, so the text also
    /// reflects a switch made by the hotkey in between. Invalidate forces the button to repaint
    /// with its new text.
    /// </summary>
    public void RefreshState()
    {
        _toggle.Text = _page.LiveOn ? "Desligar overlay" : "Ligar overlay agora";
        _toggle.Invalidate();
        _status.Text = _page.LiveOn
            ? "Overlay ligado. Para desligar, use o botão ou o atalho."
            : "Abra o jogo e ligue com ele em primeiro plano. Em tela cheia exclusiva o Windows pode esconder o overlay.";
    }
}
