using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using ObvoTor.SuperPack.App.Ui;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.App.Ui.Pages;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Licensing;
using ObvoTor.SuperPack.Core.Support;
using ObvoTor.SuperPack.Core.Technician;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Tests;

/// <summary>
/// Assinatura, suporte, scripts grátis e a área do técnico, contra o stand-in do servidor de licença
/// (stubs/LicenseApi/license_api.py em 127.0.0.1), que recusa toda chave e todo login.
/// </summary>
public sealed class AccountTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp-account-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly Process _api;
    private readonly List<string> _requests = [];
    private readonly string _url;
    private readonly string _oldBase = LicenseConfig.ApiBaseUrl;
    private readonly string _oldSite = FreeScriptsService.SiteOrigin;

    public AccountTests()
    {
        _api = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "LicenseApi", "license_api.py") + "\" --port 0")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        _api.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_requests) _requests.Add(e.Data); };
        _api.BeginErrorReadLine();
        _url = "http://127.0.0.1:" + _api.StandardOutput.ReadLine()!.Split(' ')[1];
        LicenseConfig.ApiBaseUrl = _url;
        LicenseConfig.UseFakeServer = false;
        AccountStore.DefaultPathProvider = () => Tmp("account.dat");
        TechRunMarker.DefaultPathProvider = () => Tmp("estabilidade-em-andamento.json");
    }

    public void Dispose()
    {
        try { _api.Kill(); } catch { }
        _api.Dispose();
        LicenseConfig.ApiBaseUrl = _oldBase;
        AccountStore.DefaultPathProvider = null;
        TechRunMarker.DefaultPathProvider = null;
        FreeScriptsService.SiteOrigin = _oldSite;
        AppDialog.TestAnswer = null;
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static string Root
    {
        get
        {
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "LicenseApi"))) root = Path.GetDirectoryName(root)!;
            return root;
        }
    }

    private string Tmp(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Criado um controle, o WinForms assume o SynchronizationContext: a continuação dos awaits só
    /// roda pelo laço de mensagens, então o teste o bombeia enquanto espera.
    /// </summary>
    private static T Wait<T>(Task<T> task)
    {
        Wait((Task)task);
        return task.Result;
    }

    private static void Wait(Task task)
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!task.IsCompleted && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(5); }
        Assert.True(task.IsCompleted, "a operação não terminou em 60 s");
        task.GetAwaiter().GetResult();
    }

    /// <summary>O stand-in recebeu esta rota? (o log chega pelo stderr, com um pequeno atraso)</summary>
    private bool Saw(string path)
    {
        for (var i = 0; i < 40; i++, Thread.Sleep(50))
            lock (_requests) if (_requests.Any(l => l.Contains(" " + path + " "))) return true;
        return false;
    }

    [Fact]
    public void Subscription_shows_the_free_plan_and_the_server_refuses_key_and_sign_in()
    {
        using var shell = new AppShell();
        using var page = new SubscriptionPage(shell);
        Wait(page.LoadAsync());
        Assert.Equal("Gratis", page.PlanText);

        Wait(page.ActivateAsync());
        Assert.Equal("Digite a chave de ativação.", page.NoticeText);
        Assert.False(Saw("/activate"));

        page.KeyBox.Text = "ABCD-1234-EFGH-5678";
        Wait(page.ActivateAsync());
        Assert.True(Saw("/activate"));
        Assert.StartsWith("Não ativou: Chave inválida", page.NoticeText);

        page.EmailBox.Text = "ana@exemplo.com";
        page.PasswordBox.Text = "uma-senha";
        Wait(page.SignInAsync());
        Assert.True(Saw("/auth/login"));
        Assert.Equal("Não entrou: E-mail ou senha incorretos.", page.NoticeText);

        Wait(page.LoadAsync());
        Assert.Equal("Gratis", page.PlanText);
        Assert.Equal("", shell.License.CurrentKey);
    }

    [Fact]
    public void Home_licence_card_and_key_card_show_the_free_state()
    {
        using var shell = new AppShell();
        Wait(shell.EvaluateLicenseAsync());
        Assert.True(shell.LastLicenseResult!.IsFree);

        using var home = new StartPage(shell, StartData.Real(shell), _ => { });
        home.Reload(slow: false);
        Assert.Equal("Validade indisponível", home.LicenseHead);
        Assert.StartsWith("Plano Gratis", home.LicenseBody);

        shell.OpenKeyCard();
        Assert.Equal("Sem chave", shell.KeyCard.MaskedKey);
        Assert.Equal("Validade indisponível", shell.KeyCard.Headline);
    }

    [Fact]
    public void Promo_strip_and_free_scripts_show_what_the_stand_in_serves_and_downloads_are_checked()
    {
        var promo = new PromoService(Tmp("promo.json"));
        Assert.True(Wait(promo.RefreshAsync()));
        using var strip = new PromoStrip(promo);
        Assert.StartsWith("OFERTA DE TESTE · anual R$ 99,90 (50% OFF", strip.StripText);
        Assert.Equal("https://pay.kiwify.com.br/CHECKOUT_YEARLY_ID", promo.YearlyUrl);

        // A lista mora no site dos scripts (https://freescripts.example): o mesmo stand-in responde por ele.
        FreeScriptsService.SiteOrigin = _url;
        var scripts = new FreeScriptsService(Tmp("free-scripts.json"), downloadsDir: Tmp("Downloads"));
        Assert.True(Wait(scripts.RefreshAsync()));
        Assert.True(Saw("/scripts.json") && Saw("/scripts-config"));
        using var page = new FreeScriptsPage(scripts);
        Assert.Equal(new[] { "limpeza-rapida" }, page.ScriptIds);
        Assert.Equal("Apaga os temporários do usuário (lista do stand-in).", scripts.Scripts[0].Summary);
        // The server turns a script off with "ativo": 0.
        Assert.Empty(FreeScriptConfig.Apply(scripts.Scripts, FreeScriptConfig.Parse("{\"ok\":true,\"scripts\":{\"limpeza-rapida\":{\"ativo\":0}}}")));

        var ok = Wait(scripts.DownloadAsync(scripts.Scripts[0]));
        Assert.True(ok.Ok, ok.Message);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "stubs", "LicenseApi", "files", "packs", "limpeza-rapida.zip")), File.ReadAllBytes(ok.Path));

        // Um SHA-256 que não bate com o arquivo: nada é salvo.
        var refused = Wait(scripts.DownloadAsync(scripts.Scripts[0] with { Sha256 = new string('0', 64) }));
        Assert.False(refused.Ok);
        Assert.Contains("SHA-256", refused.Message);
        Assert.Single(Directory.GetFiles(Tmp("Downloads")));
    }

    [Fact]
    public void Support_shows_the_contacts_and_restart_to_bios_asks_before_calling_shutdown()
    {
        var svc = new SupportService(Tmp("support.json"));
        Assert.True(Wait(svc.RefreshAsync()));
        using var page = new SupportPage(svc);
        Assert.True(page.VideoButton.Enabled);
        Assert.Equal("Assistir ao vídeo", page.VideoButton.Text);
        using var form = new Form();
        form.Controls.Add(page);
        form.Show();
        var opened = new List<string>();
        var launcher = SupportService.Launcher;
        SupportService.Launcher = opened.Add;
        try
        {
            page.DiscordButton.PerformClick();
            page.WhatsAppButton.PerformClick();
        }
        finally { SupportService.Launcher = launcher; }
        Assert.Equal(new[] { "https://discord.gg/DISCORD_INVITE_ID", "https://wa.me/WHATSAPP_NUMBER" }, opened);

        var log = Environment.GetEnvironmentVariable("SUPERPACK_STANDIN_LOG") ?? "/tmp/superpack-standins.log";
        string Calls() => File.Exists(log) ? File.ReadAllText(log) : "";
        var before = Calls().Length;
        var answers = new Queue<DialogResult>([DialogResult.No, DialogResult.Yes, DialogResult.OK]);
        var asked = new List<string>();
        AppDialog.TestAnswer = (text, _) => { asked.Add(text); return answers.Dequeue(); };

        Wait(page.RestartToBiosAsync());
        Assert.Single(asked);
        Assert.DoesNotContain("shutdown.exe /r /fw", Calls()[before..]);

        Wait(page.RestartToBiosAsync());
        Assert.Contains("shutdown.exe /r /fw /t 15", Calls()[before..]);
        Assert.StartsWith("O PC vai reiniciar em 15 segundos", page.BiosNotice);
    }

    [Fact]
    public void Technician_is_locked_on_the_free_plan_and_attendance_refuses_a_wrong_code()
    {
        using var shell = new AppShell();
        Wait(shell.EvaluateLicenseAsync());
        shell.NavigateTo("n-tecnico");
        Assert.IsType<UpgradeView>(shell.CurrentPage);

        var svc = new TechSessionService(Tmp("atendimento.txt"), "1A2B-3C4D-5E6F-7A8B-9C0D");
        using var dialog = new AttendanceDialog(svc, "1A2B-3C4D-5E6F-7A8B-9C0D");
        dialog.Show();
        Assert.Same(dialog, dialog.CodeBox.FindForm());
        dialog.CodeBox.Text = "eyJtYWNoaW5lSWQiOiIxQTJCIn0.QUJDRA";
        dialog.UnlockButton.PerformClick();
        Assert.StartsWith("Código inválido", dialog.StatusText);
        Assert.False(svc.IsActive);
        Assert.False(dialog.ConcludeButton.Enabled);
        Assert.False(File.Exists(Tmp("atendimento.txt")));
    }

    [Fact]
    public void Remote_attendance_opens_rustdesk_on_the_client_and_keeps_the_visit_in_the_history()
    {
        var rustdesk = Tmp("rustdesk.exe");
        File.WriteAllText(rustdesk, "#!/bin/sh\necho \"$*\" > \"" + Tmp("rustdesk-args.txt") + "\"\n");
        Process.Start("chmod", "+x \"" + rustdesk + "\"")!.WaitForExit();
        TechRemoteView.ServiceFactory = () => new RemoteAttendanceService(new RemoteSupportService(Tmp("remoto"), findInstalled: () => rustdesk),
            new AttendanceStore(Tmp("atendimentos.json")), null);
        try
        {
            using var view = new TechRemoteView();
            Assert.Equal("RustDesk pronto neste PC (o que já está instalado).", view.StatusText);
            (view.CustomerBox.Text, view.IdBox.Text, view.PasswordBox.Text) = ("João", "123 456 789", "k9x2");
            view.ConnectButton.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(view.ConnectButton, [EventArgs.Empty]);
            for (var t = DateTime.Now.AddSeconds(10); !File.Exists(Tmp("rustdesk-args.txt")) && DateTime.Now < t; ) Thread.Sleep(20);
            Thread.Sleep(100);
            Assert.Equal("--connect 123456789 --password k9x2", File.ReadAllText(Tmp("rustdesk-args.txt")).Trim());
            Assert.StartsWith("Atendendo: João  ·  123 456 789  ·  desde ", view.ActiveText);
            Assert.Equal("", view.PasswordBox.Text);

            view.NotesBox.Text = "Trocou o driver de vídeo";
            view.EndButton.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(view.EndButton, [EventArgs.Empty]);
            Assert.False(view.ActiveVisible);
            var visit = Assert.Single(new AttendanceStore(Tmp("atendimentos.json")).Load());
            Assert.Equal(("João", "123456789", "Trocou o driver de vídeo"), (visit.Customer, visit.RemoteId, visit.Notes));
            Assert.NotNull(visit.EndedLocal);
            Assert.Equal(1, view.RowCount);
        }
        finally { TechRemoteView.ServiceFactory = () => new RemoteAttendanceService(null, null, null); }
    }

    [Fact]
    public void Technician_optimization_plans_applies_and_undoes_its_items()
    {
        var reg = new MemoryRegistry();
        var state = new CommandStateStore(Tmp("state.json"));
        var runner = new TechOptRunner(
            new TweakEngine(reg, new BackupStore(Tmp("ajustes.json")), null, false, new CommandContext(new RealCommandRunner(), reg, state), null),
            new WindowsServices(reg, state, new RealCommandRunner(), null, null),
            new TaskTimerHelper(), new TechOptStore(Tmp("util.json")), TechUtil.AsGroups(), null, null, null);
        string[] ids = ["dark", "ext", "hidden"];

        var plan = runner.Plan(ids);
        Assert.Equal(3, plan.ToDoTotal);
        var applied = Wait(runner.ApplyAsync(ids, false, () => Task.FromResult(false)));
        Assert.True(applied.Ok, string.Join(" ", applied.Errors));
        Assert.Equal(3, applied.TweaksOn);
        Assert.Equal(0, runner.Plan(ids).ToDoTotal);
        Assert.Equal(new[] { "dark-mode", "file-ext", "show-hidden" }, runner.LastRecord()!.TweakIds);

        var undone = runner.Undo();
        Assert.True(undone.Ok, string.Join(" ", undone.Errors));
        Assert.Equal(3, undone.TweaksOn);
        Assert.Equal(3, runner.Plan(ids).ToDoTotal);
        Assert.Null(runner.LastRecord());

        // Com ponto de restauração que o Windows não cria, nada muda.
        var noPoint = Wait(runner.ApplyAsync(ids, true, () => Task.FromResult(false)));
        Assert.True(noPoint.RestoreFailed);
        Assert.Equal(3, runner.Plan(ids).ToDoTotal);
    }

    [Fact]
    public void Stability_explains_the_windows_errors_of_the_last_days_and_of_an_interrupted_test()
    {
        var now = DateTime.Now;
        var events = new MadeEvents(
            new RawWinEvent { TimeLocal = now.AddDays(-3), Provider = "Microsoft-Windows-WHEA-Logger", Id = 18 },
            new RawWinEvent { TimeLocal = now.AddDays(-1), Provider = "Microsoft-Windows-Kernel-Power", Id = 41, Props = ["292"] },
            new RawWinEvent { TimeLocal = now.AddDays(-1).AddMinutes(1), Provider = "EventLog", Id = 6008 },
            new RawWinEvent { TimeLocal = now.AddHours(-2), Provider = "Display", Id = 4101 },
            new RawWinEvent { TimeLocal = now.AddHours(-2), Provider = "Service Control Manager", Id = 7036 });

        using (var view = new TechStabilityView(() => new NoSensors(), events))
        {
            Wait(view.CheckRecentAsync());
            Assert.Equal(TechVerdict.Attention, view.ErrorCard.Level);
            Assert.Equal("O Windows registrou queda do PC nos últimos 7 dias", view.ErrorCard.Headline);
            Assert.Equal(new[] { "Erro grave de hardware no processador", "O PC reiniciou ou desligou sozinho", "A placa de vídeo parou de responder e se recuperou" },
                view.ErrorCard.Earlier.Select(g => g.Title));
        }

        // Um teste que começou antes da queda e não terminou: ao abrir a aba, vira problema.
        new TechRunMarker().Write(new TechRunMarker.Data { StartLocal = now.AddDays(-1).AddMinutes(-20), Title = "Processador" });
        using (var view = new TechStabilityView(() => new NoSensors(), events))
        {
            Assert.Equal(TechVerdict.Problem, view.ErrorCard.Level);
            Assert.StartsWith("O PC reiniciou ou travou no meio do teste das", view.ErrorCard.Headline);
            Assert.Null(new TechRunMarker().Read());
        }

        // The same interrupted test when Windows doesn't let the log be read: the page says so.
        new TechRunMarker().Write(new TechRunMarker.Data { StartLocal = now.AddMinutes(-20), Title = "Processador" });
        using (var view = new TechStabilityView(() => new NoSensors(), new UnreadableEvents()))
            Assert.Equal("Não consegui ler o registro de erros do Windows", view.ErrorCard.Headline);
    }

    private sealed class MadeEvents(params RawWinEvent[] all) : IWinEventSource
    {
        public IReadOnlyList<RawWinEvent> Read(DateTime fromLocal, DateTime toLocal) =>
            all.Where(e => e.TimeLocal >= fromLocal && e.TimeLocal <= toLocal).ToList();
        public string LastError => null!;
    }

    private sealed class UnreadableEvents : IWinEventSource
    {
        public IReadOnlyList<RawWinEvent> Read(DateTime fromLocal, DateTime toLocal) => [];
        public string LastError => "Acesso negado";
    }

    private sealed class NoSensors : ITechSensorSource
    {
        public IReadOnlyList<TechReading> Read() => [];
        public void Dispose() { }
    }

    /// <summary>Registro em memória: os ajustes do técnico mexem só aqui.</summary>
    private sealed class MemoryRegistry : IRegistryAccess
    {
        private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);
        private static string K(RegHive h, string p, string n) => h + "\\" + p + "\\" + n;
        public object? Get(RegHive hive, string path, string name) => _values.TryGetValue(K(hive, path, name), out var v) ? v : null;
        public void Set(RegHive hive, string path, string name, RegKind kind, object value) => _values[K(hive, path, name)] = value;
        public void Delete(RegHive hive, string path, string name) => _values.Remove(K(hive, path, name));
        public IReadOnlyList<string> SubKeys(RegHive hive, string path) => [];
        public IReadOnlyList<string> ValueNames(RegHive hive, string path) => [];
        public void DeleteKeyTree(RegHive hive, string path) { }
        public bool CanWrite(RegHive hive, string path) => true;
        public bool CanWriteAsSystem => false;
    }

    [Fact]
    public void A_hand_written_license_json_stays_on_the_free_plan_and_a_refused_key_carries_no_cached_plan()
    {
        const string Json = "{\"Key\":\"ABCD-1234-EFGH-5678\",\"Token\":\"t\",\"Plan\":\"tecnico\",\"ValidUntilUtc\":\"2099-01-01T00:00:00Z\"";
        // Escrito à mão, e selado como o App sela mas com o MachineId de outro PC.
        File.WriteAllText(Tmp("license.json"), Json + "}");
        File.WriteAllBytes(Tmp("outro-pc.json"), ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(Json + ",\"MachineId\":\"OUTRO-PC\"}"), null, DataProtectionScope.LocalMachine));
        var factory = AppShell.LicenseFactory;
        foreach (var file in new[] { "license.json", "outro-pc.json" })
        foreach (var answer in new[] { "offline", "invalid" })
        {
            AppShell.LicenseFactory = () => new LicenseManager(new KeyServer(answer), keyFile: Tmp(file));
            try
            {
                using var shell = new AppShell();
                Wait(shell.EvaluateLicenseAsync());
                Assert.True(shell.LastLicenseResult!.IsFree, file + " " + answer);
                Assert.True(UpgradeGate.Locked("tweaks.all") && UpgradeGate.Locked("technician"), file + " " + answer);
            }
            finally { AppShell.LicenseFactory = factory; }
        }

        // Uma chave ativada por este código neste PC ainda vale; recusada depois, não leva o plano guardado.
        var granted = new LicenseManager(new KeyServer("ok"), keyFile: Tmp("license.json"));
        Assert.True(Wait(granted.ActivateAsync("ABCD-1234-EFGH-5678")).Ok);
        var offline = Wait(new LicenseManager(new KeyServer("offline"), keyFile: Tmp("license.json")).CheckAsync());
        Assert.Equal(LicenseState.GraceOffline, offline.State);
        Assert.True(TweakAccess.IsTechnician(offline));
        var refused = Wait(new LicenseManager(new KeyServer("invalid"), keyFile: Tmp("license.json")).CheckAsync());
        Assert.Equal(LicenseState.Invalid, refused.State);
        Assert.False(refused.Can("tweaks.all") || TweakAccess.IsTechnician(refused));
    }

    /// <summary>O servidor de chaves deste teste: "offline" não responde, "ok" libera o Técnico, o resto recusa com esse erro.</summary>
    private sealed class KeyServer(string answer) : ILicenseClient
    {
        private Task<LicenseServerResponse> Answer() => answer == "offline"
            ? throw new LicenseNetworkException("sem rede")
            : Task.FromResult(answer == "ok"
                ? new LicenseServerResponse { Ok = true, Plan = "tecnico", Token = "tk", ValidUntilUtc = DateTime.UtcNow.AddDays(30) }
                : new LicenseServerResponse { Error = answer });
        public Task<LicenseServerResponse> ActivateAsync(string key, string machineId, string appVersion, CancellationToken ct = default) => Answer();
        public Task<LicenseServerResponse> ValidateAsync(string key, string machineId, string token, string appVersion, CancellationToken ct = default) => Answer();
        public Task<bool> DeactivateAsync(string key, string machineId, CancellationToken ct = default) => Task.FromResult(answer == "ok");
    }
}
