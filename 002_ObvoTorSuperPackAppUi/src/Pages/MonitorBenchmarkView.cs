/*
 * Runs a fixed 3D scene test twice, once before and once after the user changes the PC, and
 * compares the two results. StartAsync awaits the replaceable Runner delegate while listening to
 * the monitor's Sampled event for peak CPU and GPU temperatures. It stores the result in the
 * session's Before slot until one exists and in After from then on, saves the session through the
 * store, and calls RefreshView. RefreshView derives every card, label, chip, step and visibility
 * flag from the session and _busy, then calls LayoutAll, which stacks the visible sections from
 * top to bottom using those flags.
 */
using System.Drawing;
using ObvoTor.SuperPack.App.Ui.Controls;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Monitor;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>Benchmark de cena 3D: um teste curto e idêntico em qualquer PC.
/// Antes e depois de uma otimização medem a mesma carga, e a comparação mostra
/// em FPS e em porcentagem o que mudou.</summary>
public sealed class MonitorBenchmarkView : UserControl
{
    private readonly SceneStore _store;
    private readonly HardwareMonitorService _monitor;
    private readonly ModernButton _start;
    private readonly Chip _c30 = new("30 segundos");
    private readonly Chip _c60 = new("1 minuto");
    private readonly StepDots _steps;
    private readonly Label _guide;
    private readonly Label _notice;
    private readonly Label _headline;
    private readonly Label _reset;
    private readonly SceneResultCard _before = new() { Title = "ANTES", EmptyHint = "Meça antes de otimizar" };
    private readonly SceneResultCard _after = new() { Title = "DEPOIS", EmptyHint = "Meça depois de otimizar" };
    private readonly Panel _compare;
    private readonly DeltaTile _tFps = new();
    private readonly DeltaTile _tLow = new();
    private readonly DeltaTile _tArt = new();
    private readonly DeltaTile _tTemp = new();
    private readonly FpsChart _chart = new();
    /// <summary>
    /// True while a run is pending; SetDuration, ResetAll and StartAsync return early while it is
    /// set, and RefreshView uses it to disable the button and both chips.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Selected duration: false means 30 seconds and true means 60, read once by StartAsync when a
    /// run begins; it starts false to match the 30-second chip being switched on.
    /// </summary>
    private bool _oneMinute;
    /// <summary>
    /// Visibility flags written only by RefreshView and read by LayoutAll, so the layout always
    /// follows the last refresh.
    /// </summary>
    private bool _hasCompare, _hasChart, _hasReset;
    /// <summary>
    /// Replaced as a whole by Reload and ResetAll; StartAsync writes into one of its two slots
    /// after the run finishes.
    /// </summary>
    private SceneSession _session = new();
    /// <summary>
    /// Exists only during a run: the finally block in StartAsync disposes and clears it, so
    /// CancelTest outside a run does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MonitorBenchmarkView(SceneStore store, HardwareMonitorService monitor)
    {
        _store = store;
        _monitor = monitor;
        // The default runner hands SceneTestWindow.RunAsync this page, the duration in seconds and
        // the token; the public setter lets another runner replace it.
        Runner = (secs, ct) => SceneTestWindow.RunAsync(this, secs, ct);
        // The default confirmation uses Yes/No buttons with No as the default button, and returns
        // true only when the dialog result is Yes.
        Confirm = msg => AppDialog.Show(this, msg, "SuperPack Ultimate",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(32, 12, 32, 16);

        // Cabeçalho: explica o fluxo e a duração do teste.
        var hero = new RoundedPanel { Radius = 16, BackColor = Theme.Surface, BorderColor = Theme.Border,
            Size = new Size(900, 196), Name = "hero" };
        hero.Controls.Add(new Label
        {
            Text = "Quanto o seu PC rende?",
            Location = new Point(24, 18), AutoSize = true,
            ForeColor = Theme.Text, Font = new Font(Theme.Family, 17f, FontStyle.Bold), BackColor = Theme.Surface,
        });
        hero.Controls.Add(new Label
        {
            Text = "Uma cena 3D que roda igual em qualquer PC. Não precisa abrir um jogo: o teste mede o FPS, as travadas e confere se a placa de vídeo está estável.",
            Location = new Point(24, 54), Size = new Size(520, 40),
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9.5f), BackColor = Theme.Surface,
        });

        _c30.Location = new Point(24, 108);
        // The 60-second chip sits 8 pixels to the right of the 30-second chip, so this reads
        // _c30.Width as it stands after construction.
        _c60.Location = new Point(24 + _c30.Width + 8, 108);
        _c30.On = true;
        _c30.Click += (_, _) => SetDuration(false);
        _c60.Click += (_, _) => SetDuration(true);
        hero.Controls.Add(_c30);
        hero.Controls.Add(_c60);

        _start = new ModernButton
        {
            Text = "Iniciar teste (ANTES)",
            Radius = 12,
            Size = new Size(250, 46), Location = new Point(24, 140), Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 10f, FontStyle.Bold),
            FillColor = Theme.Accent, HoverColor = Theme.AccentHover,
            BorderColor = Theme.Accent, ForeColor = Theme.OnAccent,
        };
        _start.Click += async (_, _) => await StartAsync();
        hero.Controls.Add(_start);

        // Etapas e a instrução de onde está: o "Antes / Otimizar / Depois" deixa
        // explícito que medir duas vezes sem mexer em nada mostraria zero.
        _steps = new StepDots { Steps = new[] { "Antes", "Otimizar", "Depois" },
            Size = new Size(300, 76), Location = new Point(hero.Width - 24 - 300, 22),
            BackColor = Theme.Surface, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        hero.Controls.Add(_steps);

        // With the initial hero width of 900, x = 900 − 24 − 300 = 576, the same column as the
        // steps; the right anchor keeps both aligned when LayoutAll widens the hero.
        _guide = new Label
        {
            Location = new Point(hero.Width - 24 - 300, 104), Size = new Size(300, 80),
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9f), BackColor = Theme.Surface,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        hero.Controls.Add(_guide);

        // LayoutAll gives this label zero height while its text is empty.
        _notice = new Label { Size = new Size(900, 30), ForeColor = Theme.TextMuted, Font = Theme.FontStrong,
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        _headline = new Label { Size = new Size(900, 34), ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 12f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };

        // Holds the four delta tiles and stays hidden until both Before and After exist; the tile
        // bounds are set in LayoutAll relative to this panel.
        _compare = new Panel { Size = new Size(900, 100), BackColor = Theme.Background, Visible = false };
        foreach (var t in new[] { _tFps, _tLow, _tArt, _tTemp }) _compare.Controls.Add(t);

        _reset = new Label
        {
            Text = "Recomeçar (apagar o antes e o depois)", AutoSize = true,
            ForeColor = Theme.TextMuted, Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
            AccessibleRole = AccessibleRole.Link,
        };
        _reset.MouseEnter += (_, _) => _reset.ForeColor = Theme.Text;
        _reset.MouseLeave += (_, _) => _reset.ForeColor = Theme.TextMuted;
        _reset.Click += (_, _) => ResetAll();

        foreach (var c in new Control[] { hero, _before, _after, _notice, _headline, _compare, _chart, _reset })
            Controls.Add(c);
        // LayoutAll reads these heights as the section sizes and never changes them.
        _before.Height = 156; _after.Height = 156; _chart.Height = 250;
        Resize += (_, _) => LayoutAll();
        // LayoutAll returns early while the client width minus padding is under 300, as on a
        // control not yet sized; the Resize handler lays the page out once it has a real size.
        Reload();
        LayoutAll();
    }

    /// <summary>
    /// Receives the duration in seconds and a cancellation token; an OperationCanceledException
    /// from it is reported as a cancelled test and nothing is saved.
    /// </summary>
    public Func<int, CancellationToken, Task<SceneResult>> Runner { get; set; }
    public Func<string, bool> Confirm { get; set; }
    public SceneSession Session => _session;
    public ModernButton StartButton => _start;
    public SceneResultCard BeforeCard => _before;
    public SceneResultCard AfterCard => _after;
    public string NoticeText => _notice.Text;
    public string GuideText => _guide.Text;
    public string HeadlineText => _headline.Text;
    public bool CompareVisible => _hasCompare;
    public DeltaTile FpsTile => _tFps;
    public DeltaTile LowTile => _tLow;
    public DeltaTile ArtifactsTile => _tArt;
    public DeltaTile TempTile => _tTemp;
    public FpsChart Chart => _chart;
    public StepDots Steps => _steps;
    public bool OneMinute => _oneMinute;
    public Chip Chip30 => _c30;
    public Chip Chip60 => _c60;
    public bool Busy => _busy;

    public void Reload()
    {
        // Any unsaved in-memory session is replaced by what the store returns.
        _session = _store.Load();
        RefreshView();
    }

    private void SetDuration(bool oneMinute)
    {
        // A running test keeps the duration it started with, so the chips cannot be switched
        // mid-run.
        if (_busy) return;
        _oneMinute = oneMinute;
        _c30.On = !oneMinute;
        _c60.On = oneMinute;
    }

    private void RefreshView()
    {
        var before = _session.Before;
        var after = _session.After;
        _before.SetResult(before);
        _after.SetResult(after);
        // Highlights the card that will be filled next: Before while it is empty, After only once
        // Before exists, and neither when both are set.
        _before.Highlight = before is null;
        _after.Highlight = after is null && before is not null;
        _start.Enabled = !_busy;
        _start.Text = _busy ? "Teste em andamento…" : before is null ? "Iniciar teste (ANTES)"
            : after is null ? "Iniciar teste (DEPOIS)" : "Medir o DEPOIS de novo";
        // 0 with no results, 1 with only Before, and 3 with both, one past the last index of the
        // three steps.
        _steps.Current = before is null ? 0 : after is null ? 1 : 3;
        _guide.Text = before is null
            ? "Meça o PC agora, antes de otimizar."
            : after is null
                ? "ANTES salvo. Agora otimize o PC (aba Otimizações) e volte aqui para medir o DEPOIS."
                : "Pronto! Veja a comparação abaixo. Otimizou mais alguma coisa? Meça o DEPOIS de novo.";
        _c30.Enabled = !_busy;
        _c60.Enabled = !_busy;

        _hasReset = before is not null || after is not null;
        _reset.Visible = _hasReset;

        // A missing side gets an empty list, so the chart always receives both series.
        _chart.SetLines(new[]
        {
            new FpsChart.Series { Name = "ANTES", Color = Theme.TextMuted, Values = before?.FpsPerSecond ?? new() },
            new FpsChart.Series { Name = "DEPOIS", Color = Theme.Accent, Values = after?.FpsPerSecond ?? new() },
        });
        _hasChart = before is not null || after is not null;
        _chart.Visible = _hasChart;

        var hasCompare = before is not null && after is not null;
        _hasCompare = hasCompare;
        _compare.Visible = hasCompare;
        _headline.Visible = hasCompare;
        // The null-forgiving operators rely on hasCompare, which is true only when both results
        // are set.
        if (hasCompare) FillComparison(before!, after!);
        LayoutAll();
    }

    private void FillComparison(SceneResult before, SceneResult after)
    {
        var c = SceneComparison.Of(before, after);
        // Changes within ±2 percent count as noise and stay neutral; for example +5 gives
        // StatusOk, −1.5 gives Theme.Text and −3 gives red.
        System.Drawing.Color Tone(double v) => v > 2 ? Theme.StatusOk : v < -2 ? Color.FromArgb(255, 107, 107) : Theme.Text;
        // Numbers use the pt-BR culture and the "0" format, which rounds to an integer, so 143.6
        // FPS shows as "144".
        _tFps.Set("FPS MÉDIO", SceneComparison.PercentText(c.FpsPercent),
            before.AvgFps.ToString("0", Br) + " → " + after.AvgFps.ToString("0", Br) + " FPS", Tone(c.FpsPercent));
        _tLow.Set("1% LOW", SceneComparison.PercentText(c.LowPercent),
            before.Low1Fps.ToString("0", Br) + " → " + after.Low1Fps.ToString("0", Br) + " FPS", Tone(c.LowPercent));
        // The large value is the After artifact count, or "Nenhum" with StatusOk when it is zero;
        // any artifact turns the tile red.
        _tArt.Set("ARTEFATOS",
            c.ArtifactsAfter == 0 ? "Nenhum" : c.ArtifactsAfter.ToString(),
            "antes " + c.ArtifactsBefore + " · depois " + c.ArtifactsAfter + " · travadas "
                + c.StuttersBefore + " → " + c.StuttersAfter,
            c.ArtifactsAfter == 0 ? Theme.StatusOk : Color.FromArgb(255, 107, 107));
        // Temperatures are compared only when both CPU maxima were recorded; the GPU part is
        // appended only when both GPU maxima exist too.
        if (c.CpuTempBefore is { } b && c.CpuTempAfter is { } a)
        {
            // d is After minus Before; for example 78 → 74 gives d = −4, shown as "CPU −4 °C" in
            // StatusOk because d ≤ −2, while d ≥ 3 turns the tile to StatusWarning.
            var d = a - b;
            _tTemp.Set("TEMPERATURA MÁXIMA", "CPU " + (d > 0 ? "+" : d < 0 ? "−" : "") + Math.Abs(d).ToString("0", Br) + " °C",
                "CPU " + b.ToString("0") + " → " + a.ToString("0")
                + (c.GpuTempBefore is { } gb && c.GpuTempAfter is { } ga
                    ? " · GPU " + gb.ToString("0") + " → " + ga.ToString("0")
                    : "") + " °C",
                d <= -2 ? Theme.StatusOk : d >= 3 ? Theme.StatusWarning : Theme.Text);
        }
        else _tTemp.Set("TEMPERATURA MÁXIMA", "—", "sem leitura dos sensores", Theme.TextMuted);

        // Worsened is checked before Improved; the drop quotes the lower of the two percentages
        // and strips its leading '−', because the sentence already says the FPS fell.
        _headline.Text = c.Worsened
            ? "O FPS caiu " + SceneComparison.PercentText(Math.Min(c.FpsPercent, c.LowPercent)).TrimStart('−') + " depois das mudanças. Vale conferir o que foi alterado."
            : c.Improved
                ? "O PC rende mais: FPS médio " + SceneComparison.PercentText(c.FpsPercent) + " e 1% low " + SceneComparison.PercentText(c.LowPercent) + "."
                : "Sem mudança relevante: a diferença está dentro da margem de uma medição para outra.";
        _headline.ForeColor = c.Worsened ? Color.FromArgb(255, 107, 107) : c.Improved ? Theme.StatusOk : Theme.TextMuted;
    }

    private void LayoutAll()
    {
        // The width excludes the 32-pixel padding on each side.
        var clientWidth = ClientSize.Width - Padding.Horizontal;
        if (clientWidth < 300) return;
        var x = Padding.Left;
        var y = Padding.Top;
        const int gap = 12;

        // The hero panel is found through the Name "hero" set in the constructor; if that name
        // changed, indexing [0] would throw.
        var hero = (RoundedPanel)Controls.Find("hero", false)[0];
        hero.SetBounds(x, y, clientWidth, hero.Height);
        y += hero.Height + gap;

        // For example, a width of 900 gives (900 − 12) / 2 = 444 for Before and 900 − 444 − 12 =
        // 444 for After; an odd remainder goes to the After card.
        var halfWidth = (clientWidth - gap) / 2;
        _before.SetBounds(x, y, halfWidth, _before.Height);
        _after.SetBounds(x + halfWidth + gap, y, clientWidth - halfWidth - gap, _after.Height);
        y += _before.Height + 8;
        // An empty notice takes no height and no gap.
        _notice.SetBounds(x, y, clientWidth, _notice.Text.Length == 0 ? 0 : 30);
        y += _notice.Height + (_notice.Text.Length == 0 ? 0 : 8);

        if (_hasCompare)
        {
            _headline.SetBounds(x, y, clientWidth, 34);
            y += 42;
        }
        if (_hasCompare)
        {
            _compare.SetBounds(x, y, clientWidth, 100);
            // For example, a width of 900 gives cw = (900 − 36) / 4 = 216, with tiles at x = 0,
            // 228, 456 and 684; the last tile takes the remainder, 900 − 684 = 216.
            var cw = (clientWidth - gap * 3) / 4;
            _tFps.SetBounds(0, 0, cw, 100);
            _tLow.SetBounds(cw + gap, 0, cw, 100);
            _tArt.SetBounds((cw + gap) * 2, 0, cw, 100);
            _tTemp.SetBounds((cw + gap) * 3, 0, clientWidth - (cw + gap) * 3, 100);
            y += 100 + gap;
        }
        if (_hasChart)
        {
            _chart.SetBounds(x, y, clientWidth, _chart.Height);
            y += _chart.Height + gap;
        }
        if (_hasReset)
        {
            _reset.Location = new Point(x, y);
            y += 24;
        }

        // A zero width requests only vertical scrolling; the height is the bottom of the last
        // placed section plus the bottom padding.
        AutoScrollMinSize = new Size(0, y + Padding.Bottom);
    }

    private void SetNotice(string text, bool ok)
    {
        _notice.Text = text;
        _notice.ForeColor = ok ? Theme.StatusOk : Theme.StatusWarning;
        // Relayout is needed because the notice's height depends on whether its text is empty.
        LayoutAll();
    }

    public async Task StartAsync()
    {
        // Reentrancy guard. A second click or an outside caller cannot start a run while one is
        // pending, because the button's Enabled state is only refreshed by RefreshView.
        if (_busy) return;
        // "Antes" até que exista um antes. Assim medir de novo não regrava o
        // antes e a comparação não vira zero.
        var intoBefore = _session.Before is null;
        var seconds = _oneMinute ? 60 : 30;

        // Setting _busy and refreshing before the await disables the button and chips for the
        // whole run.
        _busy = true;
        RefreshView();
        SetNotice("Teste em andamento: a cena abriu numa janela. Esc cancela.", true);

        double? maxCpu = null, maxGpu = null;
        // Keeps the highest CPU and GPU temperatures seen during the run; samples without a
        // reading are skipped, so a value stays null if no sample had one.
        void Track(LiveUsage u)
        {
            if (u.CpuTemp is { } c && (maxCpu is null || c > maxCpu)) maxCpu = c;
            if (u.GpuTemp is { } g && (maxGpu is null || g > maxGpu)) maxGpu = g;
        }
        // The handler is attached only for this run; the finally block detaches it on every exit
        // path.
        if (_monitor is not null) _monitor.Sampled += Track;

        _cts = new CancellationTokenSource();
        try
        {
            var result = await Runner(seconds, _cts.Token);
            // Peak temperatures from the monitor are written over the returned result before it is
            // stored.
            result.MaxCpuTemp = maxCpu;
            result.MaxGpuTemp = maxGpu;
            // The slot was chosen before the await, so a result always lands where the run
            // started.
            if (intoBefore) _session.Before = result; else _session.After = result;
            _store.Save(_session);
            // _busy is cleared before RefreshView so the refresh re-enables the button and chips. The
            // finally block repeats this for every exit path.
            _busy = false;
            RefreshView();
            var side = intoBefore ? "ANTES" : "DEPOIS";
            // When the result has a Note and the verdict is not Usable, the note replaces the FPS
            // summary; the notice shows the OK color only for a Usable verdict.
            var text = result.Note is not null && result.Verdict != SceneVerdict.Usable
                ? side + " salvo. " + result.Note
                : side + " salvo: " + result.AvgFps.ToString("0", Br) + " FPS e " + result.Low1Fps.ToString("0", Br)
                  + " de 1% low, sem erros." + (intoBefore ? " Agora otimize o PC e meça o DEPOIS." : "");
            SetNotice(text, result.Verdict == SceneVerdict.Usable);
        }
        catch (OperationCanceledException)
        {
            // The session is assigned only after Runner returns, so a cancelled run leaves Before
            // and After as they were.
            _busy = false;
            RefreshView();
            SetNotice("Teste cancelado. Nada foi salvo.", false);
        }
        catch (Exception ex)
        {
            _busy = false;
            RefreshView();
            // Any other failure is reported with the exception message, and the session is not
            // changed.
            SetNotice("Não foi possível rodar a cena de teste: " + ex.Message, false);
        }
        finally
        {
            if (_monitor is not null) _monitor.Sampled -= Track;
            _busy = false;
            // Disposing and clearing the source means a later CancelTest has no token to cancel.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Only signals the token; StartAsync handles the resulting cancellation and the UI reset.
    /// </summary>
    public void CancelTest() => _cts?.Cancel();

    public void ResetAll()
    {
        // Resetting is refused during a run and also when the user declines the confirmation.
        if (_busy) return;
        if (!Confirm("Apagar o ANTES e o DEPOIS e começar de novo?")) return;
        _session = new SceneSession();
        // The empty session is saved right away, so a later Reload does not bring back the old
        // results.
        _store.Save(_session);
        RefreshView();
        // Clearing the notice also collapses its row in the layout.
        SetNotice("", true);
    }

    /// <summary>
    /// Fixed pt-BR culture, so FPS values are formatted the same way whatever culture the machine
    /// uses.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
