using Xunit;
using System.Diagnostics;
using System.Reflection;
using ObvoTor.SuperPack.App.Ui;
using ObvoTor.SuperPack.App.Ui.Animation;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.App.Ui.Pages;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Clips;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Health;
using ObvoTor.SuperPack.Core.Licensing;
using ObvoTor.SuperPack.Core.Search;
using ObvoTor.SuperPack.Core.Settings;
using ObvoTor.SuperPack.Core.Technician;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Tests;

/// <summary>A janela principal: navegação, Início, busca, preferências, segunda instância e o plano grátis.</summary>
[Collection("shell")]
public sealed class ShellTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp-shell-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly Func<AppSettingsStore> _store = SettingsOverlay.StoreFactory;
    /// <summary>A biblioteca dos vigias de fundo, ligados uma vez por processo: a mesma para todos os testes da classe.</summary>
    private static readonly string Library = Path.Combine(Path.GetTempPath(), "sp-shell-biblioteca-" + Guid.NewGuid().ToString("N") + ".json");

    public ShellTests()
    {
        StartPage.Async = false;
        UiAnimator.Enabled = false;
        AppDialog.TestAnswer = (_, _) => DialogResult.No;
        SettingsOverlay.StoreFactory = () => new AppSettingsStore(Path.Combine(_dir, "preferencias.json"));
        HealthStore.DefaultPathProvider = () => Path.Combine(_dir, "saude-pc.json");
        GamesHubPage.LibraryFactory = () => new GameLibraryStore(Library);
    }

    public void Dispose()
    {
        SettingsOverlay.StoreFactory = _store;
        HealthStore.DefaultPathProvider = null;
        AppDialog.TestAnswer = null;
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static void Click(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, [EventArgs.Empty]);

    private static void Until(Func<bool> done, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(done(), what);
    }

    /// <summary>O ffmpeg da captura sem capturar: guarda a linha de comando e para quando pedem.</summary>
    private sealed class NoCapture : IClipHost, IClipProcess
    {
        public string? Args;
        public event Action<int, string>? Exited;
        public Stream? Stdin => null;
        public IClipProcess Start(string exe, string args, string workDir) { Args = args; return this; }
        public CommandResult Run(string exe, string args, int timeoutMs) => new(1, "", false);
        public void Stop() => Exited?.Invoke(0, "");
    }

    [Fact]
    public void Rail_entries_and_navigation_keys_open_their_pages()
    {
        using var shell = new AppShell();
        Assert.Contains(shell.NavItems, i => i.Key == "n-monitor");
        Assert.Contains(shell.NavItems, i => i.Key == "otimizacao.assistente");
        foreach (var item in shell.NavItems.Where(i => i.Key != "_settings"))
        {
            Click(item);
            Assert.NotNull(shell.CurrentPage);
            Assert.True(item.Active, item.Key);
        }
        var keys = new (string Key, Type Page)[]
        {
            ("n-otimizacoes", typeof(OptimizePage)), ("n-otimizacoes.inicializacao", typeof(OptimizePage)), ("n-impulso", typeof(BoostPage)),
            ("n-restauracao", typeof(RestorePage)), ("n-monitor", typeof(MonitorPage)), ("n-monitor.benchmark", typeof(MonitorPage)),
            ("n-monitor.overlay", typeof(MonitorPage)), ("n-jogos.modo", typeof(GamesHubPage)), ("n-drivers", typeof(DriverUpdatePage)),
            ("assinatura", typeof(SubscriptionPage)), ("ferramentas", typeof(AdvancedDiagnosticsPage)),
            ("otimizacao.assistente", typeof(OptimizationFlowPage)), ("otimizacao.preparar", typeof(PreparePage)),
            ("otimizacao.run", typeof(OptimizationRunPage)), ("diagnostico.msi", typeof(MsiModePage)), ("diagnostico.islc", typeof(StandbyMemoryPage)),
        };
        foreach (var (key, page) in keys)
        {
            shell.NavigateTo(key);
            Assert.IsType(page, shell.CurrentPage);
        }
        shell.NavigateTo("n-otimizacoes.inicializacao");
        Assert.Equal(OptimizePage.TabStartup, ((OptimizePage)shell.CurrentPage!).CurrentTab);
        shell.NavigateTo("n-monitor.overlay");
        Assert.Equal(MonitorPage.TabOverlay, ((MonitorPage)shell.CurrentPage!).CurrentTab);
    }

    [Fact]
    public void Home_scores_this_pc_and_an_issue_row_opens_its_page()
    {
        using var shell = new AppShell();
        var home = new StartPage(shell);
        home.Reload(slow: true);
        Assert.NotNull(home.Health);
        Assert.InRange(home.Health!.Score, 0, 100);
        Assert.NotEqual("Calculando a saúde do seu PC…", home.HealthHeadline);
        Assert.NotEmpty(home.Suggestions);

        // At 1000 pixels the cards stand in two columns, each too narrow for two columns of "Seu PC": no caption
        // runs under a value, and the resize releases the session rows it builds again.
        var sessionRows = home.Cards[3].Controls.Cast<Control>().First(c => c.GetType() == typeof(Panel)).Controls.Cast<Control>().ToList();
        home.Size = new Size(1000, 800);
        var pc = home.Cards[6].Controls.OfType<Label>().ToList();
        Assert.DoesNotContain(pc, a => pc.Any(b => a != b && a.Bounds.IntersectsWith(b.Bounds)));
        Assert.All(sessionRows, c => Assert.True(c.IsDisposed));

        var row = home.IssueRows.First(r => r.Issue!.Target.StartsWith("n-"));
        Click(row);
        Assert.Equal(row.Issue!.Target, shell.CurrentKey);
    }

    [Fact]
    public void Search_lists_a_tweak_by_name_and_opens_it()
    {
        using var shell = new AppShell();
        var tweak = TweakCatalog.Standard.First();
        shell.Search.Query = tweak.Title;
        var hit = shell.SearchResults.Hits.First(h => h.Entry.Kind == SearchKind.Tweak);
        Assert.Equal(tweak.Id, hit.Entry.Id);
        shell.OpenHit(hit);
        var page = Assert.IsType<OptimizePage>(shell.CurrentPage);
        Assert.Equal(tweak.Title, page.SearchText);
    }

    [Fact]
    public void Search_opens_the_assistant_and_the_screens_off_the_rail()
    {
        using var shell = new AppShell();
        foreach (var (query, key, page) in new[] { ("assistente", "otimizacao.assistente", typeof(OptimizationFlowPage)), ("estabilidade", "estabilidade", typeof(StressTestPage)) })
        {
            shell.Search.Query = query;
            shell.OpenHit(shell.SearchResults.Hits.First(h => h.Entry.Target == key));
            Assert.IsType(page, shell.CurrentPage);
        }
    }

    [Fact]
    public void Settings_are_kept_after_the_app_reopens()
    {
        using (var shell = new AppShell())
        {
            shell.SettingsCard.ShowCard(null);
            shell.SettingsCard.Toggles[0].Checked = true;   // iniciar com o Windows
            shell.SettingsCard.Toggles[5].Checked = true;   // continuar em segundo plano
            Assert.True(shell.SettingsCard.Save(), shell.SettingsCard.StatusText);
        }
        try
        {
            using var again = new AppShell();
            again.SettingsCard.ShowCard(null);
            Assert.True(again.SettingsCard.Toggles[5].Checked);
            Assert.True(again.SettingsCard.Toggles[0].Checked);
            Assert.False(again.SettingsCard.Dirty);
        }
        finally { new TaskSchedulerAutostart().Disable(out _); }
    }

    [Fact]
    public void Second_launch_signal_brings_the_window_forward()
    {
        using var shell = new AppShell();
        shell.Show();
        shell.Hide();   // na bandeja, como ao fechar com "continuar em segundo plano"
        Application.DoEvents();
        EventWaitHandle.OpenExisting(AppShell.ShowEventName).Set();
        var until = DateTime.Now.AddSeconds(10);
        while (!shell.Visible && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(shell.Visible);
        Assert.Equal(FormWindowState.Normal, shell.WindowState);
    }

    [Fact]
    public void Hold_timer_argument_starts_the_timer_holder_instead_of_the_window()
    {
        var holder = new Thread(() =>
        {
            try { typeof(AppShell).Assembly.EntryPoint!.Invoke(null, [new[] { "--hold-timer" }]); }
            catch (TargetInvocationException e) when (e.InnerException is ThreadInterruptedException) { }
        }) { IsBackground = true };
        holder.Start();
        for (var t = DateTime.Now.AddSeconds(10); !new TaskTimerHelper().Running() && DateTime.Now < t; ) Thread.Sleep(20);
        Assert.True(new TaskTimerHelper().Running());
        Assert.Empty(Application.OpenForms);
        Assert.True(holder.IsAlive);   // segura até ser parado

        holder.Interrupt();
        Assert.True(holder.Join(5000));
        Assert.False(new TaskTimerHelper().Running());
    }

    /// <summary>The test's own licence server side: it takes the key and says a newer version exists.</summary>
    private sealed class OutdatedLicenseClient : ILicenseClient
    {
        public Task<LicenseServerResponse> ActivateAsync(string key, string machineId, string appVersion, CancellationToken ct = default) =>
            Task.FromResult(new LicenseServerResponse { Ok = true, Token = "t" });
        public Task<LicenseServerResponse> ValidateAsync(string key, string machineId, string token, string appVersion, CancellationToken ct = default) =>
            Task.FromResult(new LicenseServerResponse { Ok = true, Token = token, Outdated = true, LatestVersion = "9.9.9" });
        public Task<bool> DeactivateAsync(string key, string machineId, CancellationToken ct = default) => Task.FromResult(false);
    }

    [Fact]
    public async Task An_outdated_answer_from_the_licence_check_shows_the_update_bar()
    {
        var manager = new LicenseManager(new OutdatedLicenseClient(), null, new AccountStore(Path.Combine(_dir, "account.dat")), Path.Combine(_dir, "license.json"));
        Assert.True((await manager.ActivateAsync("chave-do-teste")).Ok);
        var factory = AppShell.LicenseFactory;
        AppShell.LicenseFactory = () => manager;
        try
        {
            using var shell = new AppShell();
            var bar = All(shell).OfType<UpdateBar>().Single();
            Assert.Equal(0, bar.Height);

            await shell.EvaluateLicenseAsync();

            Assert.True(shell.LastLicenseResult!.Outdated);
            Assert.Equal((UpdateBar.Phase.Available, "Nova versão do SuperPack (9.9.9)", 52), (bar.Mode, bar.TitleText, bar.Height));
        }
        finally { AppShell.LicenseFactory = factory; }
    }

    [Fact]
    public async Task Free_plan_locks_paid_features_and_lets_free_ones_run()
    {
        using var shell = new AppShell();
        await shell.EvaluateLicenseAsync();
        Assert.True(shell.LastLicenseResult!.IsFree);
        Assert.True(OptimizePage.TweakAllowed(FreePlan.TweakIds.First()));
        Assert.False(OptimizePage.TweakAllowed(TweakCatalog.All.First(t => !FreePlan.TweakIds.Contains(t.Id)).Id));
        shell.NavigateTo("n-monitor.benchmark");
        Assert.NotNull(((MonitorPage)shell.CurrentPage!).ViewOf<UpgradeView>(MonitorPage.TabBenchmark));
        shell.NavigateTo("n-clipes");
        Assert.Equal("clips", Assert.IsType<UpgradeView>(shell.CurrentPage).Feature);
        Assert.Null(shell.Clips);
        shell.NavigateTo("benchmark");
        Assert.Equal("monitor.benchmark", Assert.IsType<UpgradeView>(shell.CurrentPage).Feature);
        shell.NavigateTo("n-monitor.alertas");
        Assert.Null(((MonitorPage)shell.CurrentPage!).ViewOf<UpgradeView>(MonitorPage.TabAlerts));
    }

    [Fact]
    public async Task An_attendance_session_opens_Technician_on_the_free_plan_until_it_ends()
    {
        var session = AppShell.TechSessionActive;
        var active = true;   // o código assinado só o técnico gera: o teste responde pela sessão
        AppShell.TechSessionActive = () => active;
        try
        {
            using var shell = new AppShell();
            await shell.EvaluateLicenseAsync();
            Assert.True(shell.LastLicenseResult!.IsFree);
            shell.NavigateTo("n-tecnico");
            Assert.IsType<TechnicianPage>(shell.CurrentPage);
            active = false;
            await shell.EvaluateLicenseAsync();
            Assert.Equal("technician", Assert.IsType<UpgradeView>(shell.CurrentPage).Feature);
        }
        finally { AppShell.TechSessionActive = session; }
    }

    [Fact]
    public void A_game_start_with_auto_clips_starts_capture_on_that_game_and_its_end_stops_it()
    {
        var factory = ClipService.Factory;
        var mode = AppShell.ModeStoreFactory;
        var can = UpgradeGate.Can;
        var host = new NoCapture();
        var clips = new ClipSettingsStore(Path.Combine(_dir, "clipes.json"));
        clips.Save(new ClipSettings { AutoWithGame = true, OutputDir = Path.Combine(_dir, "videos"), Sound = false });
        ClipService.Factory = owner => new ClipService(owner, clips, host, Path.Combine(_dir, "clipes"));
        AppShell.ModeStoreFactory = () => new GameModeStore(Path.Combine(_dir, "modo.json"));
        var exe = Path.Combine(_dir, "clipgame.exe");
        File.Copy("/bin/sleep", exe);
        Process.Start("chmod", "+x \"" + exe + "\"")!.WaitForExit();
        Process? game = null;
        try
        {
            using var shell = new AppShell();
            shell.Show();   // OnLoad liga os vigias de fundo
            UpgradeGate.Can = f => f == "clips";   // o plano pago, só neste teste
            var plan = shell.EvaluateLicenseAsync();
            Until(() => plan.IsCompleted && shell.Clips is not null, "o serviço dos Clipes não foi criado");
            new GameLibraryStore(Library).Save([new GameEntry { Id = exe.ToLowerInvariant(), Name = "Jogo dos Clipes", ExePath = exe, Type = GameType.Competitive }]);
            game = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false })!;
            Until(() => shell.Clips!.Engine.Running, "a captura não ligou com o jogo");
            Assert.Equal(exe, shell.Clips!.GameExe);
            Assert.NotNull(host.Args);
            game.Kill();
            Until(() => !shell.Clips.Engine.Running && shell.Clips.GameExe is null, "a captura não parou com o fim do jogo");
        }
        finally
        {
            try { game?.Kill(); } catch { }
            ClipService.Factory = factory;
            AppShell.ModeStoreFactory = mode;
            UpgradeGate.Can = can;
            File.Delete(Library);
        }
    }

    [Fact]
    public void Advisor_puts_the_pending_reboot_first_and_never_leaves_the_carousel_empty()
    {
        var list = StartAdvisor.Build(new StartInput { PendingReboot = true, PendingTweaks = 3, HasRecentRestorePoint = false });
        Assert.Equal("_reboot", list[0].Target);
        Assert.Contains(list, s => s.Target == "n-otimizacoes");
        var calm = StartAdvisor.Build(new StartInput { GameModeOn = true, BenchmarkBefore = true, BenchmarkAfter = true, HasRecentRestorePoint = true });
        Assert.Equal("", Assert.Single(calm).Target);
    }
}
