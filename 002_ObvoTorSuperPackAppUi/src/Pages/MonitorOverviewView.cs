/*
 * Shows live hardware readings from a HardwareMonitorService as a status banner, CPU and GPU
 * temperature cards, three stat tiles and a two-line temperature chart. The constructor builds and
 * lays out the controls and seeds the chart from the service's history. It then paints the latest
 * sample, if there is one, and subscribes to Sampled. Each sample is marshalled onto the UI thread
 * and handed to Apply, which rates both temperatures against the service's limits and rewrites the
 * cards, tiles, chart and banner. The view's visibility drives the service's Fast flag, and
 * Dispose removes the subscription.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Monitor;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// "Visão geral" do Monitor de hardware: banner de status, os cards de CPU e GPU e o gráfico
/// ao vivo.
/// </summary>
public sealed class MonitorOverviewView : UserControl
{
    /// <summary>
    /// pt-BR formatting gives a comma decimal separator, so 3.45 GHz is shown as "3,45 GHz".
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Nullable and checked in the constructor: when it is null the banner explains that the
    /// monitor is off, and no subscription is made.
    /// </summary>
    private readonly HardwareMonitorService? _monitor;
    private readonly TempCard _cpu = new() { Title = "PROCESSADOR" };
    private readonly TempCard _gpu = new() { Title = "PLACA DE VÍDEO" };
    private readonly StatTile _ram = new() { IconKey = "ram", Caption = "Memória" };
    private readonly StatTile _disk = new() { IconKey = "disk", Caption = "Disco" };
    private readonly StatTile _clock = new() { IconKey = "cpu", Caption = "Clock" };
    private readonly LiveChart _chart = new() { Unit = " °C" };
    private readonly RoundedPanel _banner;
    private readonly Label _bannerTitle, _bannerSub;

    public TempCard CpuCard => _cpu;
    public TempCard GpuCard => _gpu;
    public string BannerText => _bannerTitle.Text;
    public string BannerSub => _bannerSub.Text;
    public string RamText => _ram.Value;
    public string DiskText => _disk.Value;
    /// <summary>
    /// Counts the points of the first chart line, which is the CPU line added first in the
    /// constructor.
    /// </summary>
    public int ChartPoints => _chart.Lines[0].Values.Count;

    public MonitorOverviewView(HardwareMonitorService monitor)
    {
        _monitor = monitor;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 12, 32, 16);

        _banner = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border, Height = 64 };
        _bannerTitle = new Label { Location = new Point(22, 10), Size = new Size(700, 26),
            ForeColor = Theme.StatusOk, Font = new Font(Theme.Family, 12f, FontStyle.Bold), BackColor = Theme.Surface };
        _bannerSub = new Label { Location = new Point(22, 36), Size = new Size(700, 20),
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9f), BackColor = Theme.Surface };
        _banner.Controls.Add(_bannerTitle);
        _banner.Controls.Add(_bannerSub);

        // Line order matters: PushChart passes CPU then GPU temperatures, and ChartPoints reads
        // index 0.
        _chart.Lines.Add(new LiveChart.Line { Name = "CPU", Color = Theme.Accent });
        _chart.Lines.Add(new LiveChart.Line { Name = "GPU", Color = Color.FromArgb(0x60, 0xB0, 0xFF) });

        _cpu.Height = 172; _gpu.Height = 172;
        _ram.Height = _disk.Height = _clock.Height = 92;
        _chart.Height = 220;

        foreach (Control c in new Control[] { _banner, _cpu, _gpu, _ram, _disk, _clock, _chart }) Controls.Add(c);
        // Every resize re-stacks the rows. The explicit call below places them once before the
        // first resize.
        Resize += (_, _) => LayoutAll();
        LayoutAll();

        if (_monitor is null)
        {
            _bannerTitle.Text = "O monitor não está ativo";
            _bannerTitle.ForeColor = Theme.TextMuted;
            _bannerSub.Text = "Ele liga junto com o app, depois da ativação da licença.";
            return;
        }

        _cpu.Subtitle = _monitor.CpuName ?? "";
        // Replays stored samples into the chart only, so the graph is already filled when the page
        // opens.
        foreach (var u in _monitor.History()) PushChart(u);

        // pushChart is false here because the chart was just filled from History. Only the cards,
        // tiles and banner are refreshed.
        if (_monitor.Last is { } last) Apply(last, pushChart: false);
        else ShowWaiting();

        // This subscription is removed in Dispose.
        _monitor.Sampled += OnSampled;
        // Ritmo rápido enquanto esta tela está visível.
        VisibleChanged += (_, _) => { if (_monitor is not null) _monitor.Fast = Visible; };
    }

    private void ShowWaiting()
    {
        _bannerTitle.Text = "Lendo os sensores…";
        _bannerTitle.ForeColor = Theme.TextMuted;
        _bannerSub.Text = "Na primeira leitura os sensores levam alguns segundos para ligar.";
    }

    private void OnSampled(LiveUsage u)
    {
        // BeginInvoke needs a window handle, so samples that arrive before the handle exists or
        // after disposal are dropped.
        if (IsDisposed || !IsHandleCreated) return;
        // The queued delegate runs later, so it checks IsDisposed again. Any exception from
        // BeginInvoke itself is swallowed.
        try { BeginInvoke((Action)(() => { if (!IsDisposed) Apply(u); })); } catch { }
    }

    private void PushChart(LiveUsage u) => _chart.Push(u.CpuTemp, u.GpuTemp);

    /// <summary>
    /// Converts MHz to GHz: 3450 gives "3,45 GHz", and null gives "—".
    /// </summary>
    private static string Ghz(double? mhz) => mhz is { } m ? (m / 1000.0).ToString("0.00", Br) + " GHz" : "—";

    public void Apply(LiveUsage u, bool pushChart = true)
    {
        // With no monitor, the limits come from TempLimits.For(null).
        var lim = _monitor?.Limits ?? TempLimits.For(null);
        var lvlCpu = TempAlertEngine.LevelOf(u.CpuTemp, lim.CpuWarn, lim.CpuDanger);
        var lvlGpu = TempAlertEngine.LevelOf(u.GpuTemp, lim.GpuWarn, lim.GpuDanger);

        // When there is no monitor, the existing subtitle is kept.
        _cpu.Subtitle = _monitor?.CpuName ?? _cpu.Subtitle;
        _cpu.Set(u.CpuTemp, lvlCpu, lim.CpuWarn, lim.CpuDanger, "Uso " + u.Cpu.ToString("0", Br) + "% · " + Ghz(u.CpuClockMhz));
        // A null GPU usage drops the "Uso …% · " prefix and leaves only the clock.
        _gpu.Set(u.GpuTemp, lvlGpu, lim.GpuWarn, lim.GpuDanger, (u.Gpu is { } g ? "Uso " + g.ToString("0", Br) + "% · " : "") + Ghz(u.GpuClockMhz));

        _ram.Value = u.RamPercent.ToString("0", Br) + "%";
        // RamUsedMb 8192 and RamTotalMb 16384 give "8,0 de 16 GB".
        _ram.Sub = (u.RamUsedMb / 1024.0).ToString("0.0", Br) + " de " + (u.RamTotalMb / 1024.0).ToString("0", Br) + " GB";
        _disk.Value = u.Disk is { } d ? d.ToString("0", Br) + "%" : "—";
        _disk.Sub = "atividade";
        _clock.Value = Ghz(u.CpuClockMhz);
        _clock.Sub = "GPU " + Ghz(u.GpuClockMhz);
        foreach (var tile in new Control[] { _ram, _disk, _clock }) tile.Invalidate();

        if (pushChart) PushChart(u);

        // The overall level is whichever of the two levels has the larger integer value.
        var level = (TempLevel)Math.Max((int)lvlCpu, (int)lvlGpu);
        // This is tested before the level, so missing readings for both parts always show the
        // warning text, even if level is Normal.
        bool noData = u.CpuTemp is null && u.GpuTemp is null;
        if (noData)
        {
            _bannerTitle.Text = "Sem leitura de temperatura";
            _bannerTitle.ForeColor = Theme.StatusWarning;
            _bannerSub.Text = "Os sensores não responderam. Abra o app como administrador.";
        }
        else if (level == TempLevel.Normal)
        {
            _bannerTitle.Text = "Tudo normal";
            _bannerTitle.ForeColor = Theme.StatusOk;
            _bannerSub.Text = "As temperaturas estão dentro do esperado. O SuperPack vigia em segundo plano e avisa se esquentar demais.";
        }
        else
        {
            // Ties go to the processor. When both are at the same level, the banner names the CPU
            // and shows its temperature.
            string part = (int)lvlCpu >= (int)lvlGpu ? "Processador" : "Placa de vídeo";
            double? t = (int)lvlCpu >= (int)lvlGpu ? u.CpuTemp : u.GpuTemp;
            _bannerTitle.Text = (level == TempLevel.Danger ? part + " muito quente" : part + " esquentando")
                                + " (" + t.GetValueOrDefault().ToString("0", Br) + " °C)";
            _bannerTitle.ForeColor = TempCard.LevelColor(level);
            _bannerSub.Text = level == TempLevel.Danger
                ? "Pare o que está fazendo e confira a ventilação do PC."
                : "Fique de olho: se continuar subindo, feche programas pesados.";
        }
    }

    private void LayoutAll()
    {
        // With a client width of 1000 and horizontal padding of 64, w is 936. The halves are 462
        // and 462. The thirds are 304, 304 and 936 − 632 = 304. The last column absorbs any
        // rounding remainder.
        int w = ClientSize.Width - Padding.Horizontal;
        if (w <= 0) return;
        int x = Padding.Left, y = Padding.Top, gap = 12;
        _banner.SetBounds(x, y, w, 64);
        y += 64 + gap;
        int half = (w - gap) / 2;
        _cpu.SetBounds(x, y, half, _cpu.Height);
        _gpu.SetBounds(x + half + gap, y, w - half - gap, _gpu.Height);
        y += _cpu.Height + gap;
        int third = (w - gap * 2) / 3;
        _ram.SetBounds(x, y, third, 92);
        _disk.SetBounds(x + third + gap, y, third, 92);
        _clock.SetBounds(x + (third + gap) * 2, y, w - (third + gap) * 2, 92);
        y += 92 + gap;
        // The chart fills the remaining height but never drops below 150 pixels.
        _chart.SetBounds(x, y, w, Math.Max(150, ClientSize.Height - y - Padding.Bottom));
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing stops the service from calling into a disposed view.
        if (disposing && _monitor is not null) _monitor.Sampled -= OnSampled;
        base.Dispose(disposing);
    }
}
