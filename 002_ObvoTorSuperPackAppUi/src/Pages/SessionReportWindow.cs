/*
 * Turns a finished game session into a report and shows it in a resizable window of cards placed
 * on one canvas. The canvas sits inside a body panel that scrolls. The constructor calls
 * SessionReportBuilder.Build once and keeps the result in _report. It then adds the cards to the
 * canvas, Fill copies report values into them, and DoLayout positions them. DoLayout asks the
 * banner, stats and rows cards for their heights, so it runs after Fill, and again on every
 * resize.
 */
using System.Globalization;
using ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// A tela grande do balanço: cabeçalho com título e metadados, faixa de
/// veredito, gráfico da partida, cards de uso, linhas e alertas, numa janela
/// própria e redimensionável, com tudo empilhado num único canvas e com os
/// processos em média na partida ao lado dos gráficos.
/// </summary>
public sealed class SessionReportWindow : Form
{
    /// <summary>
    /// Hides Form.Margin with a fixed 24 px, used as the left offset and as the padding below the
    /// taller column; the 48 in DoLayout is two of these.
    /// </summary>
    private new const int Margin = 24;
    private const int Gap = 14;
    /// <summary>
    /// Upper bound on chart points, so long sessions are averaged into blocks instead of being
    /// plotted sample by sample.
    /// </summary>
    private const int MaxChartPoints = 1800;

    /// <summary>
    /// Every number shown here is formatted with pt-BR, so decimals would use a comma.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Gancho de abertura, para os testes de interface.</summary>
    public static Action<GameSession, IWin32Window?> Opener = (s, owner) =>
    {
        var window = new SessionReportWindow(s);
        if (owner != null) window.Show(owner);
        else window.Show();
        // Activate brings the new window to the front even when it has an owner.
        window.Activate();
    };

    /// <summary>
    /// Callers go through Opener, so replacing that delegate changes how every report window is
    /// created.
    /// </summary>
    public static void ShowFor(GameSession session, IWin32Window? owner) => Opener(session, owner);

    public SessionReportWindow(GameSession session)
    {
        // The report is built once here; Fill and the public test properties all read this same
        // instance.
        _report = SessionReportBuilder.Build(session);
        Text = $"SuperPack · {_report.Title}";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(940, 620);
        ClientSize = new Size(1120, 820);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = new Font(Theme.Family, 9.5f);
        DoubleBuffered = true;
        ShowInTaskbar = true;

        _body.BackColor = Theme.Background;
        _canvas.BackColor = Theme.Background;
        _body.Controls.Add(_canvas);
        Controls.Add(_body);
        foreach (Control card in new Control[] { _head, _banner, _chart, _stats, _rows, _alerts, _procs })
            _canvas.Controls.Add(card);
        // Fill runs before the first DoLayout because the layout reads card heights that depend on
        // the filled content.
        Fill(session);

        // Every resize re-runs the whole layout, recomputing widths and the canvas height.
        Resize += (_, _) => DoLayout();

        DoLayout();
    }

    private readonly Panel _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Panel _canvas = new();
    private readonly ReportHeader _head = new();
    private readonly ReportBanner _banner = new();
    private readonly GamePerformanceWindow.SessionChart _chart = new();
    private readonly ReportStatsCard _stats = new();
    private readonly ReportRowsCard _rows = new();
    private readonly ReportAlertsCard _alerts = new();
    private readonly GamePerformanceWindow.ProcessesPanel _procs = new();
    private readonly SessionReport _report;

    /// <summary>O que a janela montou, para conferência dos testes.</summary>
    public SessionReport Report => _report;
    public string HeaderTitle => _head.Title;
    public IReadOnlyList<string> HeaderChips => _head.Chips.Select(c => c.Item2).ToList();
    public ReportBanner Banner => _banner;
    public ReportStatsCard Stats => _stats;
    public ReportRowsCard RowsCard => _rows;
    public ReportAlertsCard AlertsCard => _alerts;
    public int ChartPoints => _chart.Count;
    public bool[] ChartShown => _chart.Shown;
    public void ToggleSeries(int i) => _chart.Toggle(i);
    public IReadOnlyList<string> ProcessRows => _procs.RowTexts;
    public string ProcessWaitingText => _procs.WaitingText;
    public bool HasProcesses => _procs.Snapshot != null;

    private void Fill(GameSession session)
    {
        _head.Title = _report.Title;
        _head.When = _report.When;
        _head.Chips.Add(("gamepad", _report.GameName));
        _head.Chips.Add(("clock", "Duração " + _report.DurationText));
        if (_report.Resolution.Length > 0) _head.Chips.Add(("image", _report.Resolution));
        if (_report.MonitorHz > 0) _head.Chips.Add(("compare", "Monitor " + _report.MonitorHz.ToString(Br) + " Hz"));
        if (_report.AntiCheat.Length > 0) _head.Chips.Add(("shield", "Anticheat: " + _report.AntiCheat));
        if (_report.Estimated) _head.Chips.Add(("alert", "FPS estimado"));

        _banner.Tone = _report.Tone;
        _banner.Tag = _report.Tag;
        _banner.Summary = _report.Summary;

        // Média por janela, com no máximo MaxChartPoints pontos no gráfico;
        // o NaN dos intervalos de fora não entra na média.
        var n = _report.Fps.Count;
        // Block size is the ceiling of n over 1800, at least 1; for n = 4000 it is 3, giving
        // points at i = 0, 3, … 3999, so 1334 points; for n = 0 the loop never runs and the chart
        // stays empty.
        var block = Math.Max(1, (int)Math.Ceiling(n / (double)MaxChartPoints));
        double? Block(List<float> l, int i, int end)
        {
            // A series whose length differs from the FPS series yields null for every point, so
            // that metric has no values in the chart.
            if (l.Count != n) return null;
            var slice = Enumerable.Range(i, end - i).Select(k => l[k]).Where(x => !float.IsNaN(x)).ToList();
            // A block where every sample is NaN gives null rather than an average.
            return slice.Count == 0 ? null : (double)slice.Average();
        }
        for (var i = 0; i < n; i += block)
        {
            var end = Math.Min(n, i + block);
            _chart.Add(new GamePerformanceWindow.SessionChart.Pt
            {
                T = i * _report.Seconds / Math.Max(1, n),
                Fps = Enumerable.Range(i, end - i).Average(k => (double)_report.Fps[k]),
                Cpu = Block(_report.Cpu, i, end),
                Gpu = Block(_report.Gpu, i, end),
                Ram = Block(_report.Ram, i, end),
                Vram = Block(_report.Vram, i, end),
                Disk = Block(_report.Disk, i, end),
            });
        }
        // Chart times start from the session start in _report.When, with T as the offset in
        // seconds spread evenly over the samples.
        _chart.StartClock = _report.When;
        _chart.Heading = "Desempenho da Sessão";
        _chart.FpsEstimated = _report.Estimated;

        // A missing average shows as a dash instead of a percentage.
        string Pct(double? v) => v.HasValue ? v.Value.ToString("0", Br) + "%" : "—";
        _stats.Fps = _report.AvgFps.ToString("0", Br);
        _stats.Cpu = Pct(_report.AvgCpu);
        _stats.Gpu = Pct(_report.AvgGpu);
        _stats.Ram = Pct(_report.AvgRam);
        _stats.Vram = Pct(_report.AvgVram);
        _stats.Disk = Pct(_report.AvgDisk);
        // The report's bottleneck code picks the sentence; for an unknown code the text is empty
        // unless both CPU and GPU averages exist.
        _stats.Bottleneck = _report.Bottleneck switch
        {
            "GPU" => "Quem limitou o jogo: a placa de vídeo, no limite em " + _report.BottleneckPercent.ToString("0", Br) + "% da sessão.",
            "VRAM" => "Quem limitou o jogo: a memória de vídeo, acima de " + 90d.ToString("0", Br) + "% em " + _report.BottleneckPercent.ToString("0", Br) + "% da sessão.",
            "SSD" => "Quem limitou o jogo: o disco, ocupado quase o tempo todo em " + _report.BottleneckPercent.ToString("0", Br) + "% da sessão.",
            "CPU" => "Quem limitou o jogo: o processador, no limite em " + _report.BottleneckPercent.ToString("0", Br) + "% da sessão, com a placa de vídeo sobrando.",
            _ => _report.AvgCpu.HasValue && _report.AvgGpu.HasValue ? "Nenhum componente ficou no limite por muito tempo." : ""
        };
        _rows.Rows.AddRange(_report.Rows);
        _alerts.Alerts.AddRange(_report.Alerts);

        // Process data counts as present only if the apps and background counts add up to more
        // than zero; otherwise a null snapshot makes the panel show the waiting text.
        var hasProcesses = _report.Processes.AppsCount + _report.Processes.BackgroundCount > 0;
        _procs.Heading = "Processos (média na partida)";
        _procs.WaitingText = "Sem dados de processos nesta sessão. Eles são lidos quando a janela de desempenho fica aberta durante a partida.";
        _procs.Snapshot = hasProcesses ? _report.Processes : null;
    }

    private void DoLayout()
    {
        // 24px de borda e os processos ao lado, na coluna da direita.
        var viewport = Math.Max(_body.ClientSize.Width, 900);
        var full = viewport - 48;

        var y = 18;
        _head.SetBounds(Margin, y, full, 90);
        y += 90 + 6;
        var bannerH = _banner.MeasureHeight(full);
        _banner.SetBounds(Margin, y, full, bannerH);
        y += bannerH + Gap;

        // Right column takes 32% of the width, clamped to 300–430 px; with viewport 1000, full is
        // 952, rightW is 304, leftW is 634 and the right column starts at x = 672.
        var rightW = Math.Clamp(full * 32 / 100, 300, 430);
        var leftW = full - Gap - rightW;
        var left = Margin;
        var right = Margin + leftW + Gap;

        var leftY = y;
        var rightY = y;

        _chart.SetBounds(left, leftY, leftW, 340);
        leftY += 340 + Gap;
        _rows.SetBounds(left, leftY, leftW, _rows.WantedHeight);
        // No gap is added after the rows card, because it is the last card in the left column.
        leftY += _rows.WantedHeight;

        var statsH = _stats.WantedHeight;
        _stats.SetBounds(right, rightY, rightW, statsH);
        rightY += statsH + Gap;
        _alerts.SetBounds(right, rightY, rightW, 250);
        rightY += 250 + Gap;
        _procs.SetBounds(right, rightY, rightW, 350);
        rightY += 350;

        // Canvas height follows the taller of the two columns, plus a bottom margin.
        var height = Math.Max(leftY, rightY) + Margin;
        // AutoScrollPosition is negative once the body has scrolled, so placing the canvas there
        // keeps the current scroll offset when the layout runs again.
        _canvas.SetBounds(_body.AutoScrollPosition.X, _body.AutoScrollPosition.Y, viewport, height);
        ScrollExtent.Set(_body, height);
    }
}
