/*
 * Runs a CPU and/or memory stress test while streaming sensor readings, then checks the Windows
 * error log for the test's time window and shows the result in an error card. The
 * CancellationTokenSource doubles as the running flag: while it is set, the start button cancels
 * instead of starting, the selectors are locked and the sensor hub keeps sampling even if the tab
 * is hidden. A marker written when a test starts and cleared when it ends lets a later
 * construction of this view detect a test that never finished. All placement is manual in
 * LayoutAll, which restacks the blocks when the size or the error card's content changes.
 */
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// Aba Estabilidade do Técnico: o teste de estresse com os sensores ao vivo, o gráfico do teste,
/// o relatório de erros do Windows (durante o teste e nos últimos 7 dias) e a tabela de sensores.
/// Um teste que não terminou (o SuperPack fechou no meio) é conferido ao abrir a aba.
/// </summary>
public sealed class TechStabilityView : UserControl
{
    /// <summary>
    /// Duration choices in minutes; the duration list is built from this array and RunAsync maps
    /// the selected index back into it.
    /// </summary>
    private static readonly int[] Minutes = { 5, 10, 30, 60 };

    private readonly IWinEventSource _events;
    private readonly TechSensorHub _hub;
    private readonly TechRunMarker _marker = new();
    private readonly Label _title, _status;
    private readonly DarkSelect _kind = new() { Name = "stability-kind" };
    private readonly DarkSelect _duration = new() { Name = "stability-duration", Width = 140 };
    private readonly ModernButton _start;
    private readonly TechLiveBar _live = new();
    private readonly TechChart _chart = new();
    private readonly TechSensorGrid _grid = new() { Height = 320 };
    /// <summary>
    /// Non-null only while RunAsync is running.
    /// </summary>
    private CancellationTokenSource? _cts;

    public TechErrorCard ErrorCard { get; } = new();
    public ModernButton StartButton => _start;
    public string StatusText => _status.Text;

    public TechStabilityView(Func<ITechSensorSource>? sensors, IWinEventSource? events)
    {
        _events = events ?? new WinEventSource();
        _hub = new TechSensorHub(sensors ?? (() => new LhmTechSource()));
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(32, 12, 32, 16);

        _title = new Label { Text = "Estabilidade", AutoSize = true, Font = new Font(Theme.Family, 14f, FontStyle.Bold), ForeColor = Theme.Text };
        _status = new Label { AutoSize = false, Font = Theme.FontBody, ForeColor = Theme.TextMuted, Size = new Size(700, 40),
            Text = "Força o processador e/ou a memória, olha os sensores e o registro de erros do Windows e diz se o PC aguenta." };
        // RunAsync casts the selected index straight to TechStressKind, so these three labels must
        // stay in that enum's order.
        _kind.SetItems(new object[] { "Processador", "Memória", "Processador + memória" });
        _duration.SetItems(Minutes.Select(m => (object)(m + " minutos")), 1);
        _start = new ModernButton
        {
            Text = "Iniciar teste", Name = "stability-start", Radius = 10, Size = new Size(180, 32),
            Cursor = Cursors.Hand, Font = new Font(Theme.Family, 9.5f, FontStyle.Bold),
            FillColor = Theme.Accent, HoverColor = Theme.AccentHover, BorderColor = Theme.Accent, ForeColor = Theme.OnAccent,
        };
        // The same button starts a test or, while one runs, cancels it.
        _start.Click += async (_, _) => { if (_cts is null) await RunAsync(); else _cts.Cancel(); };
        ErrorCard.CheckClicked += async () => await CheckRecentAsync();
        ErrorCard.ContentChanged += LayoutAll;
        Controls.AddRange(new Control[] { _title, _kind, _duration, _start, _status, _live, _chart, ErrorCard, _grid });

        // The guard skips updates once the control is disposed or has no handle, since BeginInvoke
        // needs one; BeginInvoke then queues the refresh onto the control's thread.
        _hub.Updated += () =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(() => { _live.Summary = _hub.Summary(); _grid.SetData(_hub.Snapshot()); })); }
            catch { /* aba fechando */ }
        };
        // Sampling stops when the tab is hidden unless a test is running, so a test keeps getting
        // samples in the background.
        VisibleChanged += (_, _) => { if (Visible) _hub.Start(); else if (_cts is null) _hub.Stop(wait: false); };
        Resize += (_, _) => LayoutAll();
        CheckInterrupted();
        LayoutAll();
    }

    /// <summary>Teste que começou e não terminou: o Windows registrou queda desde o início dele?</summary>
    private void CheckInterrupted()
    {
        // Clearing before analyzing means an interrupted test is reported once, not on every later
        // opening.
        if (_marker.Read() is not { } m) return;
        _marker.Clear();
        ErrorCard.Show(TechErrorAnalysis.AfterInterruption(_events, m.StartLocal, DateTime.Now),
            "Teste \"" + m.Title + "\" de " + m.StartLocal.ToString("dd/MM HH:mm") + " não terminou.");
    }

    public async Task CheckRecentAsync()
    {
        ErrorCard.SetStatus("Lendo o registro de erros do Windows…");
        // The event log is read on the thread pool so the UI stays responsive; the card is touched
        // only if the view still exists when it returns.
        var r = await Task.Run(() => TechErrorAnalysis.Recent(_events, DateTime.Now));
        if (!IsDisposed) ErrorCard.Show(r, "Últimos " + TechErrorAnalysis.RecentDays + " dias, lidos agora.");
    }

    private async Task RunAsync()
    {
        // A SelectedIndex of -1 is treated as the first entry; with duration index 1 the test runs
        // 10 × 60 = 600 seconds.
        var o = new TechStressOptions
        {
            Kind = (TechStressKind)Math.Max(0, _kind.SelectedIndex),
            DurationSeconds = Minutes[Math.Max(0, _duration.SelectedIndex)] * 60,
        };
        var start = DateTime.Now;
        _cts = new CancellationTokenSource();
        _start.Text = "Parar teste";
        _kind.Enabled = _duration.Enabled = false;
        _chart.Clear();
        _hub.Start();
        // Written before the run so that, if the app closes mid-test, the next opening finds it.
        _marker.Write(new TechRunMarker.Data { StartLocal = start, PlannedSeconds = o.DurationSeconds, Title = TechStressAnalysis.KindTitle(o.Kind) });
        // Progress created here posts its callbacks to the UI thread's context, so the chart and
        // status can be changed directly.
        var progress = new Progress<TechStressProgress>(p =>
        {
            if (p.Sample is { } s) _chart.Add(s);
            _status.Text = p.Status;
        });
        try
        {
            var report = await new TechStressRunner(_hub).RunAsync(o, progress, _cts.Token);
            // Counts Windows errors logged between the start and now; the report is stored before
            // the disposal check, so a closed tab still saves the result.
            var win = await Task.Run(() => TechErrorAnalysis.AfterTest(_events, start, DateTime.Now));
            report.WindowsErrors = win.InWindow.Count;
            new TechStressStore().Add(report);
            if (IsDisposed) return;
            _status.Text = report.Headline;
            ErrorCard.Show(win, "Durante o teste das " + start.ToString("HH:mm") + ".");
        }
        catch (Exception ex) { if (!IsDisposed) _status.Text = "O teste falhou: " + ex.Message; }
        finally
        {
            // Every ending (completed, cancelled or failed) clears the marker and resets _cts to
            // null, which returns the button to Iniciar teste.
            _marker.Clear();
            _cts.Dispose();
            _cts = null;
            if (!IsDisposed) { _start.Text = "Iniciar teste"; _kind.Enabled = _duration.Enabled = true; LayoutAll(); }
        }
    }

    private void LayoutAll()
    {
        if (IsDisposed) return;
        // Example: a 1000-pixel client width, 64 pixels of padding and a 17-pixel scroll bar give
        // 919; narrower windows still lay out at 640.
        int w = Math.Max(ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth, 640);
        // AutoScrollPosition is negative when scrolled, so adding it moves every control up with
        // the content.
        int x = Padding.Left + AutoScrollPosition.X, y = Padding.Top + AutoScrollPosition.Y;
        _title.Location = new Point(x, y);
        _kind.Location = new Point(x, y + 40);
        _duration.Location = new Point(x + 232, y + 40);
        _start.Location = new Point(x + 384, y + 38);
        _status.Location = new Point(x, y + 80);
        // The header rows take 128 pixels; the blocks below stack with 12-pixel gaps.
        y += 128;
        foreach (var c in new Control[] { _live, _chart, ErrorCard, _grid })
        {
            // The error card's height depends on the width it wraps into and the chart reports its
            // own wanted height; the other blocks keep their current height.
            int h = c == ErrorCard ? ErrorCard.HeightFor(w) : c == _chart ? _chart.WantedHeight : c.Height;
            c.SetBounds(x, y, w, h);
            y += h + 12;
        }
        // Subtracting the scroll offset gives the full content height whatever the current scroll
        // position.
        AutoScrollMinSize = new Size(0, y - AutoScrollPosition.Y + Padding.Bottom);
    }

    protected override void Dispose(bool disposing)
    {
        // Cancels a running test so the runner can stop before the hub is disposed.
        if (disposing) { _cts?.Cancel(); _hub.Dispose(); }
        base.Dispose(disposing);
    }
}
