using Xunit;
using System.Diagnostics;
using System.Net;
using ObvoTor.SuperPack.App.Ui;
using ObvoTor.SuperPack.App.Ui.Pages;
using ObvoTor.SuperPack.Core.Filters;
using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Tests;

public sealed class GamesTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp-games-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<Process> _procs = [];

    public void Dispose()
    {
        foreach (var p in _procs) try { if (!p.HasExited) p.Kill(); } catch { }
        try { Directory.Delete(_dir, true); } catch { }
    }

    private string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([_dir, .. parts])).FullName;

    /// <summary>Nada sai da máquina: capas e informações da loja respondem "não achei".</summary>
    private sealed class NoNet : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    private sealed class CatalogueTimesOut : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            if (r.RequestUri!.Host == "api.steampowered.com") return Task.FromException<HttpResponseMessage>(new TaskCanceledException());
            var jpeg = new byte[GameCoverService.MinImageBytes];
            jpeg[0] = 0xFF; jpeg[1] = 0xD8;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(jpeg) });
        }
    }

    private sealed class NoMemoryPressure : IMemoryCleaner
    {
        public MemoryState Read() => new(8L << 30, 6L << 30, 0);
        public bool PurgeStandby() => false;
    }

    private sealed class Running(params string[] exes) : IProcessControl
    {
        public ISet<string> RunningExeNames() => new HashSet<string>(exes, StringComparer.OrdinalIgnoreCase);
        public int Close(string exeName) => 0;
        public int Prioritize(string exeName, bool high) => 0;
    }

    /// <summary>Ajustes do sistema com o estado para desfazer na pasta do teste.</summary>
    private TweakEngine Tweaks() => new(backup: new BackupStore(Path.Combine(_dir, "ajustes.json")), liveMouse: false, deniedFile: Path.Combine(_dir, "negadas.json"),
        commands: new CommandContext(new RealCommandRunner(), new RealRegistry(), new CommandStateStore(Path.Combine(_dir, "comandos.json"))));

    /// <summary>Um processo de verdade com o nome pedido (uma cópia do sleep).</summary>
    private Process StartExe(string name)
    {
        var exe = Path.Combine(_dir, name);
        File.Copy("/bin/sleep", exe);
        Process.Start("chmod", "+x \"" + exe + "\"")!.WaitForExit();
        var p = Process.Start(new ProcessStartInfo(exe, "120") { UseShellExecute = false })!;
        _procs.Add(p);
        return p;
    }

    [Fact]
    public void Library_finds_a_steam_game_and_opens_its_page()
    {
        var steam = Dir("steam");
        var game = Dir("steam", "steamapps", "common", "JogoTeste");
        File.WriteAllText(Path.Combine(steam, "steamapps", "appmanifest_4000.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"4000\"\n\t\"name\"\t\t\"Jogo Teste\"\n\t\"installdir\"\t\t\"JogoTeste\"\n}\n");
        File.WriteAllBytes(Path.Combine(game, "JogoTeste.exe"), new byte[4096]);

        var store = new GameLibraryStore(Path.Combine(_dir, "library.json"));
        var lib = store.Load();
        Assert.Equal(1, GameLibraryStore.Merge(lib, GameDiscovery.ScanSteam(steam)));
        store.Save(lib);

        var covers = new GameCoverService(new NoNet(), Dir("covers"));
        var view = new GameLibraryView(store, covers, new GameInfoService(covers, new NoNet(), Dir("info")));
        var g = Assert.Single(view.Games);
        Assert.Equal(("Jogo Teste", "Steam", "4000"), (g.Name, g.Source, g.SteamAppId));
        Assert.Equal("Jogo Teste", Assert.Single(view.AllRow.Cards).Title);

        view.OpenDetail(g);
        Assert.Same(g, view.Detail!.Game);
        view.CloseDetail();
        Assert.Null(view.Detail);

        // The store catalogue times out: the cover still comes from the CDN.
        SynchronizationContext.SetSynchronizationContext(null);
        var slow = new GameCoverService(new CatalogueTimesOut(), Dir("covers-cdn"));
        Assert.NotNull(slow.GetCoverPathAsync(g.Id, g.Name, g.SteamAppId).GetAwaiter().GetResult());
    }

    [Fact]
    public void GameMode_is_locked_on_free_plan_and_applies_while_the_game_runs_until_turned_off()
    {
        var can = UpgradeGate.Can;
        var libFactory = GamesHubPage.LibraryFactory;
        try
        {
            UpgradeGate.Can = f => !f.StartsWith("games.");
            GamesHubPage.LibraryFactory = () => new GameLibraryStore(Path.Combine(_dir, "hub-library.json"));
            var hub = new GamesHubPage();
            hub.Open("modo");
            Assert.Equal("games.mode", Assert.IsType<UpgradeView>(hub.Current).Feature);
        }
        finally { UpgradeGate.Can = can; GamesHubPage.LibraryFactory = libFactory; }

        var game = StartExe("trygame.exe");
        var other = StartExe("trybg.exe");
        var store = new GameModeStore(Path.Combine(_dir, "mode.json"));
        store.Save(new GameModeConfig { Active = ModeProfile.GamingMode, CloseApps = ["trybg"] });
        var log = new GameModeLog(Path.Combine(_dir, "sessions.json"));
        var engine = new GameModeEngine(store, log, new RealProcessControl(), new RealServicePauser(), new NoMemoryPressure(),
            tweaks: Tweaks, gameTweaks: () => new GameTweakEngine(backup: new BackupStore(Path.Combine(_dir, "tweaks.json"))));
        var lib = new List<GameEntry> { GameEntry.Create("Jogo Teste", Path.Combine(_dir, "trygame.exe"), "Manual") };
        var watcher = new GameLaunchWatcher(() => lib);
        watcher.Started += (g, _) => engine.Started(g);
        watcher.Ended += engine.Ended;

        watcher.Tick();
        var s = Assert.Single(log.Load());
        Assert.Equal("Jogo Teste", s.Game);
        Assert.Contains("Prioridade alta no jogo", s.Applied);
        Assert.Contains("Programa fechado: trybg", s.Applied);
        Assert.True(other.WaitForExit(5000));
        game.Refresh();
        Assert.Equal(ProcessPriorityClass.High, game.PriorityClass);

        var cfg = store.Load();
        cfg.Active = ModeProfile.Normal;
        store.Save(cfg);
        engine.EndAll();
        game.Refresh();
        Assert.Equal(ProcessPriorityClass.Normal, game.PriorityClass);
        Assert.NotNull(Assert.Single(log.Load()).End);
        Assert.Equal(ModeProfile.Normal, new GameModeStore(store.Path).Load().Active);
    }

    [Fact]
    public void GameMode_applies_power_plan_and_each_listed_game_tweak_and_the_games_end_restores_them()
    {
        const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e", Mmcss = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        var run = new RealCommandRunner();
        var reg = new RealRegistry();
        var game = GameEntry.Create("Jogo Teste", Path.Combine(_dir, "jogo.exe"), "Manual");
        // Each value the Game Mode page's tweaks write (dvr, foreground, responsiveness, mmcss-games, gpu): Windows' own value, then the applied one.
        var values = new (RegHive Hive, string Path, string Name, RegKind Kind, object? Before, object Applied)[]
        {
            (RegHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", RegKind.DWord, 1, 0),
            (RegHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", RegKind.DWord, 1, 0),
            (RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", RegKind.DWord, 2, 0x26),
            (RegHive.LocalMachine, Mmcss, "SystemResponsiveness", RegKind.DWord, 20, 10),
            (RegHive.LocalMachine, Mmcss + @"\Tasks\Games", "GPU Priority", RegKind.DWord, 2, 8),
            (RegHive.LocalMachine, Mmcss + @"\Tasks\Games", "Priority", RegKind.DWord, 2, 6),
            (RegHive.LocalMachine, Mmcss + @"\Tasks\Games", "Scheduling Category", RegKind.String, "Medium", "High"),
            (RegHive.LocalMachine, Mmcss + @"\Tasks\Games", "SFIO Priority", RegKind.String, "Normal", "High"),
            (RegHive.CurrentUser, @"Software\Microsoft\DirectX\UserGpuPreferences", game.ExePath, RegKind.String, null, "GpuPreference=2;"),
        };
        var kept = Now().ToList();
        void Put((RegHive Hive, string Path, string Name, RegKind Kind, object?, object) v, object? value)
        {
            if (value is null) reg.Delete(v.Hive, v.Path, v.Name);
            else reg.Set(v.Hive, v.Path, v.Name, v.Kind, value);
        }
        IEnumerable<object?> Now() => values.Select(v => reg.Get(v.Hive, v.Path, v.Name));
        run.Run("powercfg.exe", "/setactive " + Balanced);
        var hadWork = Directory.Exists(SolritraInfo.WorkDir);
        var pow = Path.Combine(Directory.CreateDirectory(SolritraInfo.WorkDir).FullName, "SOLRITRA.pow");
        var hadPow = File.Exists(pow);
        if (!hadPow) File.WriteAllText(pow, "plano");
        try
        {
            foreach (var v in values) Put(v, v.Before);
            var store = new GameModeStore(Path.Combine(_dir, "mode.json"));
            store.Save(new GameModeConfig { Active = ModeProfile.GamingMode, CloseApps = [] });
            var log = new GameModeLog(Path.Combine(_dir, "sessions.json"));
            var engine = new GameModeEngine(store, log, new Running(), new RealServicePauser(), new NoMemoryPressure(), tweaks: Tweaks,
                gameTweaks: () => new GameTweakEngine(backup: new BackupStore(Path.Combine(_dir, "tweaks.json")), liveMouse: false));

            engine.Started(game);
            Assert.Contains("Plano de energia SOLRITRA", Assert.Single(log.Load()).Applied);
            Assert.Contains(PowerPlanTweak.PlanGuid, run.Run("powercfg.exe", "/getactivescheme").Output);
            Assert.Equal(values.Select(v => v.Applied), Now());

            engine.Ended(game);
            Assert.Contains(Balanced, run.Run("powercfg.exe", "/getactivescheme").Output);
            Assert.Equal(values.Select(v => v.Before), Now());
            Assert.NotNull(Assert.Single(log.Load()).End);
        }
        finally
        {
            for (var i = 0; i < values.Length; i++) Put(values[i], kept[i]);
            if (!hadPow) File.Delete(pow);
            if (!hadWork) Directory.Delete(SolritraInfo.WorkDir, true);
        }
    }

    private const string FortniteIni = "[ScalabilityGroups]\r\nsg.ShadowQuality=3\r\nsg.TextureQuality=0\r\n\r\n[/Script/FortniteGame.FortGameUserSettings]\r\nbMotionBlur=True\r\n";

    private string FortniteFile()
    {
        var file = Path.Combine(Dir("local", "FortniteGame", "Saved", "Config", "WindowsClient"), "GameUserSettings.ini");
        File.WriteAllText(file, FortniteIni);
        return file;
    }

    [Fact]
    public void Preset_changes_the_config_keeps_a_backup_and_undo_restores_it()
    {
        var ini = FortniteFile();
        var svc = new ProfileConfigService(GameProfiles.Fortnite, new ProfileEnv { LocalAppData = Dir("local") }, Dir("backups"));
        var set = Assert.Single(svc.Discover());

        var r = svc.Apply(set, svc.Groups);
        Assert.True(r.Ok, r.Error);
        Assert.Equal((2, 1), (r.Changed, r.AlreadyOk));
        var text = File.ReadAllText(ini);
        // Lower: o que já está abaixo do preset (texturas em 0) não sobe.
        Assert.Contains("sg.ShadowQuality=0\r\nsg.TextureQuality=0\r\n", text);
        Assert.Contains("bMotionBlur=False", text);
        Assert.True(svc.CanUndo(set));
        Assert.Equal(FortniteIni, File.ReadAllText(Path.Combine(r.Backup, "0_GameUserSettings.ini")));

        var u = svc.Undo(set);
        Assert.True(u.Ok, u.Error);
        Assert.Equal(FortniteIni, File.ReadAllText(ini));
        Assert.False(svc.CanUndo(set));
    }

    [Fact]
    public void Preset_is_refused_while_the_game_is_open()
    {
        var ini = FortniteFile();
        var svc = new ProfileConfigService(GameProfiles.Fortnite, new ProfileEnv { LocalAppData = Dir("local") }, Dir("backups"),
            new Running("FortniteClient-Win64-Shipping.exe"));
        var r = svc.Apply(Assert.Single(svc.Discover()), svc.Groups);
        Assert.Contains("está aberto", r.Error);
        Assert.Equal(FortniteIni, File.ReadAllText(ini));
    }

    /// <summary>Roda o PresetHelper compilado (como o atalho do técnico) e devolve o código e o texto do --result.</summary>
    private (int Code, string Text) Helper(params string[] args)
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "003_ObvoTorPresetHelper"))) root = Path.GetDirectoryName(root)!;
        var exe = Directory.GetFiles(Path.Combine(root, "003_ObvoTorPresetHelper", "bin"), "ObvoTor.PresetHelper.exe", SearchOption.AllDirectories).First();
        var result = Path.Combine(_dir, "result-" + Guid.NewGuid().ToString("N") + ".txt");
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")) + " --result \"" + result + "\"") { UseShellExecute = false };
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, File.ReadAllText(result));
    }

    [Fact]
    public void PresetHelper_applies_cod_groups_and_shows_usage_without_arguments()
    {
        var players = Dir("players");
        var cfg = Path.Combine(players, "s.1.0.cod24.txt0");
        File.WriteAllText(cfg, "// Gráficos\nShadowQuality@0;1111;2222 = High // Qualidade das sombras\nDepthOfField@0;3333;4444 = true // Profundidade de campo\n");

        var (code, text) = Helper("cod", "gfx,efeitos", "--players", players, "--backups", Dir("bk"));
        Assert.Equal(0, code);
        Assert.StartsWith("Preset aplicado no Call of Duty: 2 ajuste(s)", text);
        Assert.Equal("// Gráficos\nShadowQuality@0;1111;2222 = Low // Qualidade das sombras\nDepthOfField@0;3333;4444 = false // Profundidade de campo\n", File.ReadAllText(cfg));

        (code, text) = Helper();
        Assert.Equal(2, code);
        Assert.StartsWith("Uso: ObvoTor.PresetHelper.exe <jogo> <grupos>", text);
    }

    [Fact]
    public async Task Nvidia_filters_and_input_views_read_and_answer_without_drivers()
    {
        var can = UpgradeGate.Can;
        var nvFactory = GameNvidiaView.ServiceFactory;
        try
        {
            UpgradeGate.Can = _ => true;
            GameNvidiaView.ServiceFactory = () => new NvidiaGamePower(null, Path.Combine(_dir, "nv.json"), Dir("drs"), Dir("nvbk"));
            var nv = new GameNvidiaView(GameEntry.Create("Jogo Teste", Path.Combine(_dir, "jogo.exe"), "Manual"));
            Assert.Equal(GamePowerStatus.Unavailable, nv.State);
            nv.OptionToggles["latency"].Checked = true;
            Assert.Contains("não tem placa NVIDIA", nv.ExtraNoteText);
        }
        finally { UpgradeGate.Can = can; GameNvidiaView.ServiceFactory = nvFactory; }

        var kit = new FilterKit
        {
            Engine = new FilterEngine(new Win32ColorDevice(), [new NvapiSaturation(), new AdlSaturation(), new WindowsColorEffect()], Dir("filtros")),
            Store = new FilterSettingsStore(Path.Combine(_dir, "filtros.json")),
        };
        var filters = new GameFiltersView(kit);
        filters.SelectFilter("Competitivo");
        filters.ApplyNow();
        Assert.Equal("Não achei nenhuma tela ligada.", filters.StatusText);
        Assert.False(kit.Engine.Active);

        var input = new GameInputView();
        await input.MeasureAsync(controller: true);
        Assert.StartsWith("Não achei um controle ligado", input.PadSummary);
    }
}
