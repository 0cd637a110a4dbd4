using System.Diagnostics;
using System.Reflection;
using ObvoTor.SuperPack.App.Ui;
using ObvoTor.SuperPack.App.Ui.Pages;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Monitor;
using ObvoTor.SuperPack.Core.Notifications;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.Tests;

/// <summary>Monitor e Benchmark: visão geral ao vivo, alertas, Meu PC, e o que fica atrás das telas pagas
/// (benchmark antes/depois, teste de estresse, sessão de jogo e a cena 3D no renderizador substituto).</summary>
[Collection("shell")]
public sealed class MonitorTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp-monitor-" + Guid.NewGuid().ToString("N"))).FullName;
    private string Tmp(string name) => Path.Combine(_dir, name);

    public void Dispose()
    {
        NotificationStore.DefaultPathProvider = null;
        Environment.SetEnvironmentVariable("SUPERPACK_PRESENT_LOG", null);
        GameMonitorService.PresentMonPath = ToolLocator.FindPresentMon;
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, [EventArgs.Empty]);

    /// <summary>Waits for a page's async work while running the UI message loop its continuations post to.</summary>
    private static void Pump(Task t)
    {
        while (!t.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        t.GetAwaiter().GetResult();
    }

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void Overview_reads_live_cpu_load_and_memory_of_this_machine()
    {
        using var data = new WindowsHomeData();
        using var monitor = new HardwareMonitorService(data, () => new MonitorSettings());
        monitor.Tick();
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 400) { }
        var u = monitor.Tick();
        Assert.Equal(2, monitor.History().Count);
        Assert.InRange(u.Cpu, 0.1, 100);
        Assert.True(u.RamTotalMb > 0 && u.RamUsedMb > 0 && u.RamUsedMb < u.RamTotalMb);
        using var view = new MonitorOverviewView(monitor);
        view.Apply(u);
        Assert.Equal(u.RamPercent.ToString("0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + "%", view.RamText);
    }

    [Fact]
    public void Alerts_threshold_is_saved_and_read_back_and_test_alert_adds_a_note()
    {
        NotificationStore.DefaultPathProvider = () => Tmp("notificacoes.json");
        var reg = new RealRegistry();
        const string key = @"Software\ObvoTor\SOLRITRASetup\Monitor";
        try
        {
            using var shell = new AppShell();
            using var page = new MonitorPage(shell);
            page.SelectTab(MonitorPage.TabAlerts);
            var view = page.ViewOf<MonitorAlertsView>(MonitorPage.TabAlerts)!;
            int wanted = view.CpuWarn.Value - 7;
            view.CpuWarn.Value = wanted;

            using var again = new MonitorPage(shell);
            again.SelectTab(MonitorPage.TabAlerts);
            Assert.Equal(wanted, again.ViewOf<MonitorAlertsView>(MonitorPage.TabAlerts)!.CpuWarn.Value);

            Click(All(view).OfType<ModernButton>().Single(b => b.Text == "Testar alerta"));
            Assert.Contains(shell.Notes.Items, n => n.Title == "Teste de alerta");
        }
        finally { reg.DeleteKeyTree(RegHive.CurrentUser, key); }
    }

    [Fact]
    public void My_pc_shows_this_machine_processor_and_memory()
    {
        MonitorMyPcView.AutoLoad = false;
        using var view = new MonitorMyPcView();
        Pump(view.RefreshAsync());
        var cpu = File.ReadAllLines("/proc/cpuinfo").First(l => l.StartsWith("model name")).Split(':')[1].Trim();
        Assert.Contains(cpu, view.CellText(0));
        Assert.Contains("GB", view.CellText(2));
        Assert.Equal("SEU PC", view.StatusText);
    }

    [Fact]
    public void Paid_tabs_show_the_upgrade_screen_on_the_free_plan()
    {
        NotificationStore.DefaultPathProvider = () => Tmp("notificacoes.json");
        using var shell = new AppShell();
        using var page = new MonitorPage(shell);
        foreach (var tab in new[] { MonitorPage.TabGame, MonitorPage.TabBenchmark, MonitorPage.TabStress, MonitorPage.TabOverlay })
        {
            page.SelectTab(tab);
            Assert.NotNull(page.ViewOf<UpgradeView>(tab));
        }
    }

    /// <summary>Renders a scene (the renderer stand-in logs its presents for the PresentMon stand-in) while the UI loop runs.</summary>
    private static void RenderScene(int seconds, Func<bool> until)
    {
        var scene = Task.Run(() => { using var bench = new SceneBenchmark(0, 320, 180, new SceneOptions(640, 360, SceneWeight.Light)); bench.Run(seconds, CancellationToken.None); });
        while (!until() && !scene.IsCompleted) { Application.DoEvents(); Thread.Sleep(20); }
        for (var t = DateTime.Now.AddSeconds(3); !until() && DateTime.Now < t; Thread.Sleep(20)) Application.DoEvents();
        scene.Wait();
    }

    [Fact]
    public void Overlay_tab_turns_the_live_fps_overlay_on_over_the_game_and_keeps_its_choices()
    {
        var game = new BenchmarkPage.GameProcess { Exe = Process.GetCurrentProcess().ProcessName + ".exe", Name = "Cena" };
        Environment.SetEnvironmentVariable("SUPERPACK_PRESENT_LOG", Tmp("presents.csv"));
        (BenchmarkPage.HotKeysEnabled, BenchmarkPage.RequireForeground, BenchmarkPage.LiveTickMs, BenchmarkPage.ForegroundOverride) = (false, false, 250, () => game);
        try
        {
            using var page = new BenchmarkPage(null!, store: new BenchStore(Tmp("benchmark.json")), library: new GameLibraryStore(Tmp("library.json")),
                liveStream: new PresentMonStream("PresentMon.exe"), settings: new BenchSettingsStore(Tmp("settings.json")), history: new BenchHistoryStore(Tmp("historico.json")));
            using var view = new MonitorOverlayView(page);
            (view.CpuToggle.Checked, view.RamToggle.Checked, view.CornerSelect.SelectedIndex) = (false, false, 3);
            var saved = new BenchSettingsStore(Tmp("settings.json")).Load();
            Assert.Equal((false, false, OverlayCorner.BottomRight), (saved.ShowCpu, saved.ShowRam, saved.Corner));

            Click(view.ToggleButton);
            Assert.True(page.LiveOn);
            Assert.Equal("Desligar overlay", view.ToggleButton.Text);
            RenderScene(4, () => page.OverlayText2?.Contains(" FPS · 1% low ") == true);
            Assert.Matches(@"^\d+ FPS · 1% low ", page.OverlayText2);
            Assert.Equal("", page.OverlayText3);   // CPU e RAM desligados (esta máquina não tem GPU)
            view.RamToggle.Checked = true;
            Assert.Matches(@"^RAM [\d,]+ de \d+ GB \(\d+%\)$", page.OverlayText3);

            Click(view.ToggleButton);
            Assert.False(page.LiveOn);
            Assert.Null(page.OverlayText2);
        }
        finally { (BenchmarkPage.RequireForeground, BenchmarkPage.LiveTickMs, BenchmarkPage.ForegroundOverride) = (true, 1000, null); }
    }

    [Fact]
    public void Game_window_pauses_the_measurement_while_the_game_is_in_the_background()
    {
        Environment.SetEnvironmentVariable("SUPERPACK_PRESENT_LOG", Tmp("presents.csv"));
        GameMonitorService.PresentMonPath = () => "PresentMon.exe";
        using var service = new GameMonitorService(new GameSessionStore(Tmp("sessoes.json")), new GameMonitorSettingsStore(Tmp("monitor.json")));
        using var window = new GamePerformanceWindow(service);
        var live = window.Controls.OfType<Label>().Single();
        Assert.Equal("Comece a gravação na aba Jogo do Monitor.", live.Text);

        service.Settings.AutoReport = false;
        service.Start(new BenchmarkPage.GameProcess { Exe = Process.GetCurrentProcess().ProcessName + ".exe", Name = "Cena" }, "teste", "");
        window.Show();
        for (var t = DateTime.Now.AddSeconds(10); service.LastLive == null && DateTime.Now < t; Thread.Sleep(20)) Application.DoEvents();
        Application.DoEvents();
        Assert.Equal("Jogo em segundo plano: medição pausada", live.Text);   // sem Win32 aqui, nada diz qual janela está na frente
    }

    [Fact]
    public void History_lists_a_saved_measurement_and_brings_it_back_as_after()
    {
        BenchmarkPage.HotKeysEnabled = false;
        var history = new BenchHistoryStore(Tmp("historico.json"));
        history.Upsert(new BenchSnapshot { Label = "PC do João", Metrics = { [BenchMetrics.ScoreTotal] = 12345 }, Hardware = { Cpu = "CPU Zeta" } }, "antes");
        using var page = new BenchmarkPage(null!, store: new BenchStore(Tmp("benchmark.json")), library: new GameLibraryStore(Tmp("library.json")),
            settings: new BenchSettingsStore(Tmp("settings.json")), history: history);
        using var form = page.CreateHistoryForm();
        Assert.EndsWith(" | PC do João | antes | 12.345 | — | CPU Zeta", Assert.Single(form.RowTexts));
        form.Show();

        form.Controls.OfType<ListView>().Single().Items[0].Selected = true;
        Click(All(form).OfType<Button>().Single(b => b.Text == "Usar como DEPOIS"));
        Assert.True(form.IsDisposed || !form.Visible, form.StatusText);
        var after = new BenchStore(Tmp("benchmark.json")).Load().After;
        Assert.Equal(("PC do João", 12345.0), (after!.Label, after.Metrics[BenchMetrics.ScoreTotal]));
    }

    [Fact]
    public void Benchmark_session_records_both_snapshots_and_compares_them()
    {
        BenchmarkPage.HotKeysEnabled = false;
        using var page = new BenchmarkPage(null!, store: new BenchStore(Tmp("benchmark.json")), library: new GameLibraryStore(Tmp("library.json")),
            settings: new BenchSettingsStore(Tmp("settings.json")), history: new BenchHistoryStore(Tmp("historico.json")));
        Pump(page.MeasureSystemAsync(true));
        Pump(page.MeasureSystemAsync(false));

        var saved = new BenchStore(Tmp("benchmark.json")).Load();
        Assert.NotNull(saved.Before);
        Assert.NotNull(saved.After);
        Assert.True(saved.After!.Metrics.ContainsKey(BenchMetrics.CpuSingle));
        var cmp = page.CurrentComparison!;
        Assert.Contains(cmp.Rows, r => r.Metric.Key == BenchMetrics.Processes);
        Assert.NotNull(cmp.Row(BenchMetrics.ScoreTotal));
        Assert.Equal(2, page.History.Load().Count);

        // No startup programs is a real reading: that part is left out, not scored in the billions.
        var none = new BenchSnapshot { Metrics = { [BenchMetrics.Processes] = 100, [BenchMetrics.Startup] = 0 } };
        BenchScoring.Apply(none);
        Assert.Equal(1000, none.Metrics[BenchMetrics.ScoreResp]);
    }

    [Fact]
    public void Comparison_counts_only_changes_beyond_each_metric_noise()
    {
        var before = new BenchSnapshot { Metrics = { [BenchMetrics.Processes] = 100, [BenchMetrics.Boot] = 30, [BenchMetrics.CpuIdle] = 0 } };
        var after = new BenchSnapshot { Metrics = { [BenchMetrics.Processes] = 80, [BenchMetrics.Boot] = 31, [BenchMetrics.CpuIdle] = 2 } };
        var cmp = BenchComparison.Build(before, after);
        Assert.Equal(BenchVerdict.Better, cmp.Row(BenchMetrics.Processes)!.Verdict);   // menos processos é melhor
        Assert.Equal(BenchVerdict.Same, cmp.Row(BenchMetrics.Boot)!.Verdict);          // +3% fica dentro dos 5% neutros
        Assert.Equal(BenchVerdict.Worse, cmp.Row(BenchMetrics.CpuIdle)!.Verdict);      // de zero, qualquer alta conta
        Assert.Equal(1, cmp.BetterCount);
    }

    [Fact]
    public void Stress_runner_loads_the_cpu_and_gives_a_verdict()
    {
        var runner = new StressRunner([new CpuStressWorkload()], () => new LhmSensorSource(null));
        var run = runner.RunAsync(new Dictionary<StressPart, int> { [StressPart.Cpu] = 4 });
        Pump(run);
        var report = run.Result;
        var cpu = Assert.Single(report.Parts);
        Assert.True(cpu.Ran);
        Assert.True(cpu.Series.Count >= 3 && cpu.Score > 0);
        Assert.False(string.IsNullOrEmpty(report.Headline));
    }

    [Fact]
    public void Scene_runs_on_the_renderer_and_a_game_session_records_it_into_a_report()
    {
        var exe = Process.GetCurrentProcess().ProcessName + ".exe";
        // The PresentMon stand-in (stubs/bin, first on PATH) reports the frames the renderer stand-in presents.
        Environment.SetEnvironmentVariable("SUPERPACK_PRESENT_LOG", Tmp("presents.csv"));
        using var monitor = new SessionMonitor(new PresentMonStream("PresentMon.exe")) { TickMs = 250 };
        monitor.Start(exe);
        Thread.Sleep(500);

        SceneResult scene;
        using (var bench = new SceneBenchmark(0, 320, 180, new SceneOptions(640, 360, SceneWeight.Light)))
            scene = bench.Run(3, CancellationToken.None);
        var cap = monitor.Stop();

        Assert.True(scene.Frames > 30 && scene.Score > 0);
        Assert.Equal(SceneVerdict.Stable, scene.Verdict);
        var session = new GameSession { Fps = cap.Fps!, WallSeconds = cap.WallSeconds };
        session.Fps.Samples = cap.Samples;
        Assert.True(session.Fps.Frames > 30 && session.Fps.FpsPerSecond.Count >= 3);
        var report = SessionReportBuilder.Build(session);
        Assert.Equal(session.Fps.FpsPerSecond.Count, report.Fps.Count);
        Assert.Contains(report.Rows, r => r.Label == "FPS médio");

        // A program busy in the background makes it a warning, and the report window paints its banner amber, not red.
        session.Processes.Add(new SessionProcessRecord { Name = "atualizador.exe", AvgCpu = 20, Background = true });
        using (var window = new SessionReportWindow(session))
        {
            Assert.Equal(ReportTone.Warning, window.Banner.Tone);
            Assert.Equal(Theme.StatusWarning, ReportPaint.ToneColor(window.Banner.Tone));
        }

        // A session history that can't be read is kept aside, not overwritten by the new session.
        File.WriteAllText(Tmp("sessoes.json"), "{\"Sessions\":[{");
        new GameSessionStore(Tmp("sessoes.json")).Add(session);
        Assert.Equal("{\"Sessions\":[{", File.ReadAllText(Tmp("sessoes.json.bak")));
    }

    [Fact]
    public void Overview_disk_tile_shows_this_machines_disk_activity()
    {
        using var data = new WindowsHomeData();
        using var monitor = new HardwareMonitorService(data, () => new MonitorSettings());
        monitor.Tick();
        Thread.Sleep(300);
        using var view = new MonitorOverviewView(monitor);
        view.Apply(monitor.Tick());
        Assert.Matches(@"^\d{1,3}%$", view.DiskText);
        Assert.Null(data.Sample(readSensors: false).Disk);   // sensores em pausa: nem o disco é lido
    }
}
