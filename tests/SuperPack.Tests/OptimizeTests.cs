using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.Ui;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.App.Ui.Pages;
using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Licensing;
using ObvoTor.SuperPack.Core.Payload;
using ObvoTor.SuperPack.Core.Restore;
using ObvoTor.SuperPack.Core.Startup;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Tests;

/// <summary>Optimize area: the Optimize tabs, Boost, Restore, the wizard and --prepare, as a free-plan user meets them.</summary>
public sealed class OptimizeTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp-opt-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly Func<string, bool> _can = UpgradeGate.Can;
    private readonly Func<IWin32Window, string, bool> _ask = UpgradeGate.Ask;
    private readonly List<string> _prompts = new();
    private readonly RealRegistry _reg = new();
    private readonly List<Action> _cleanup = new();

    public OptimizeTests()
    {
        OptimizePage.Async = false;
        BoostPage.Async = false;
        UpgradeGate.Can = _ => false;                  // the free plan: every paid feature locked
        UpgradeGate.Ask = (_, text) => { _prompts.Add(text); return false; };
    }

    public void Dispose()
    {
        UpgradeGate.Can = _can;
        UpgradeGate.Ask = _ask;
        AppDialog.TestAnswer = null;
        foreach (var a in Enumerable.Reverse(_cleanup)) try { a(); } catch { }
        Directory.Delete(_dir, true);
    }

    private string Tmp(string name) => Path.Combine(_dir, name);

    /// <summary>A registry value the test writes or the program writes for it, put back as it was at the end.</summary>
    private void Keep(RegHive hive, string path, string name)
    {
        var was = _reg.Get(hive, path, name);
        _cleanup.Add(() =>
        {
            if (was is null) _reg.Delete(hive, path, name);
            else _reg.Set(hive, path, name, was is byte[] ? RegKind.Binary : was is string ? RegKind.String : RegKind.DWord, was is int i ? (uint)i : was);
        });
    }

    /// <summary>A file of the program's own folders, removed at the end (or put back as it was).</summary>
    private void KeepFile(string path)
    {
        var was = File.Exists(path) ? File.ReadAllBytes(path) : null;
        _cleanup.Add(() => { if (was is null) File.Delete(path); else File.WriteAllBytes(path, was); });
    }

    private static void Raise(object control, string evt)
        => ((EventHandler?)control.GetType().GetField(evt, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(control))?.Invoke(control, EventArgs.Empty);

    private static Task Call(object o, string method)
        => (Task)o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(o, null)!;

    private static T Field<T>(object o, string name)
        => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    private OptimizePage Page(CommandStateStore? state = null) => new(
        engine: new TweakEngine(backup: new BackupStore(Tmp("ajustes.json")), liveMouse: false, deniedFile: Tmp("negadas.json")),
        technician: false, startup: new StartupService(),
        services: new WindowsServices(state: state ?? new CommandStateStore(Tmp("comandos.json"))),
        presets: new TweakPresetStore(Tmp("presets.json")));

    private static string StandinLog => Environment.GetEnvironmentVariable("SUPERPACK_STANDIN_LOG") ?? "/tmp/superpack-standins.log";

    private static long LogSize => File.Exists(StandinLog) ? new FileInfo(StandinLog).Length : 0;

    private static string LogSince(long from)
    {
        using var fs = File.Open(StandinLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        fs.Position = from;
        return new StreamReader(fs).ReadToEnd();
    }

    /// <summary>A payload pack made for the try: the files, their manifest, zipped as the .rmspack.</summary>
    private string MakePack(string packPath, Dictionary<string, string> files)
    {
        var src = Directory.CreateDirectory(Tmp("pack-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (var f in files)
        {
            var p = Path.Combine(src, f.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, f.Value);
        }
        PayloadManifest.FromDirectory(src).Save(Path.Combine(src, PayloadManifest.FileName));
        ZipFile.CreateFromDirectory(src, packPath);
        return packPath;
    }

    /// <summary>The test works on an empty work folder; the one that was there (a prepared pack, say) comes back at the end.</summary>
    private void KeepWorkDir()
    {
        var dir = SolritraInfo.WorkDir;
        var aside = dir + "-antes-do-teste";
        if (Directory.Exists(dir)) Directory.Move(dir, aside);
        _cleanup.Add(() =>
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (Directory.Exists(aside)) Directory.Move(aside, dir);
        });
    }

    // Geral. A free-plan tweak is applied and reverted (registry written, then removed); a paid one asks for the plan.
    [Fact]
    public void Geral_FreeTweakAppliesAndReverts_PaidTweakShowsThePrompt()
    {
        const string Path1 = @"System\GameConfigStore", Path2 = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
        Keep(RegHive.CurrentUser, Path1, "GameDVR_Enabled");
        Keep(RegHive.CurrentUser, Path2, "AppCaptureEnabled");
        _reg.Delete(RegHive.CurrentUser, Path1, "GameDVR_Enabled");
        _reg.Delete(RegHive.CurrentUser, Path2, "AppCaptureEnabled");

        var page = Page();
        var dvr = page.Cards.Single(c => c.Tweak.Id == "dvr");
        Assert.Contains("dvr", FreePlan.TweakIds);
        Assert.Equal(TweakStatus.Off, dvr.Status);

        Raise(dvr, "ToggleRequested");
        Assert.Equal(TweakStatus.On, dvr.Status);
        Assert.Equal(0, Convert.ToInt32(_reg.Get(RegHive.CurrentUser, Path1, "GameDVR_Enabled")));
        Assert.Equal(0, Convert.ToInt32(_reg.Get(RegHive.CurrentUser, Path2, "AppCaptureEnabled")));

        Raise(dvr, "ToggleRequested");
        Assert.Equal(TweakStatus.Off, dvr.Status);
        Assert.Null(_reg.Get(RegHive.CurrentUser, Path1, "GameDVR_Enabled"));
        Assert.Null(_reg.Get(RegHive.CurrentUser, Path2, "AppCaptureEnabled"));
        Assert.Empty(_prompts);

        var paid = page.Cards.First(c => !FreePlan.TweakIds.Contains(c.Tweak.Id) && c.Tweak.Command is null && c.Status == TweakStatus.Off);
        Raise(paid, "ToggleRequested");
        Assert.Single(_prompts);
        Assert.StartsWith(UpgradeGate.Title("tweaks.all"), _prompts[0]);
        Assert.Equal(TweakStatus.Off, paid.Status);
    }

    // Startup programs. Locked on the free plan; the list shows a Run entry, and switched off it stays off the next time.
    [Fact]
    public void Startup_RunEntryIsListed_AndSwitchedOffStaysOff()
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "SuperPackTesteInicio";
        Keep(RegHive.CurrentUser, Run, Name);
        Keep(RegHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", Name);
        _reg.Set(RegHive.CurrentUser, Run, Name, RegKind.String, @"""C:\Teste\teste.exe"" /min");

        var page = Page();
        page.SelectTab(OptimizePage.TabStartup);
        Assert.True(page.TabLocked);

        UpgradeGate.Can = _ => true;
        page.SelectTab(OptimizePage.TabStartup);
        Assert.False(page.TabLocked);
        var card = page.StartupCards.Single(c => c.Tag is StartupItem s && s.Name == Name);
        Assert.True(card.Checked);
        card.Checked = false;

        var again = new StartupService().List().Single(i => i.Name == Name);
        Assert.False(again.Enabled);
        Assert.Contains("teste.exe", again.Command);
    }

    // Services and presets. Locked on the free plan; a service is switched off and a saved preset is applied.
    [Fact]
    public async Task ServicesAndPresets_SetAServiceAndApplyASavedPreset()
    {
        const string Svc = @"SYSTEM\CurrentControlSet\Services\";
        foreach (var name in new[] { "Fax", "RemoteRegistry" })
            foreach (var (v, val) in new (string, object)[] { ("Start", 3u), ("Type", 16u) })
            {
                Keep(RegHive.LocalMachine, Svc + name, v);
                _reg.Set(RegHive.LocalMachine, Svc + name, v, RegKind.DWord, val);
            }
        Keep(RegHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled");
        Keep(RegHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled");
        _reg.Delete(RegHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled");
        var log = LogSize;

        var page = Page();
        page.SelectTab(OptimizePage.TabServices);
        Assert.True(page.TabLocked);
        page.SelectTab(OptimizePage.TabPresets);
        Assert.True(page.TabLocked);

        UpgradeGate.Can = _ => true;
        page.SelectTab(OptimizePage.TabServices);
        Assert.Contains(page.ServiceItems, s => s.Service.Name == "Fax" && s.Enabled);
        page.ServiceCards.Single(c => c.Tag is ServiceState s && s.Service.Name == "Fax").Checked = false;
        Assert.Equal(4, Convert.ToInt32(_reg.Get(RegHive.LocalMachine, Svc + "Fax", "Start")));
        Assert.Contains("sc.exe stop Fax", LogSince(log));

        page.SelectTab(OptimizePage.TabGeneral);
        page.TogglePreset("dvr");
        page.TogglePreset(TweakPresets.ServiceId("RemoteRegistry"));
        Assert.Null(page.SavePreset("Meu preset"));
        Assert.Equal(2, new TweakPresetStore(Tmp("presets.json")).Get("Meu preset")!.Ids.Count);

        await page.ApplyPresetAsync(page.PresetIds.ToList(), "Meu preset", withRestorePoint: false);
        Assert.Equal(TweakStatus.On, page.Cards.Single(c => c.Tweak.Id == "dvr").Status);
        Assert.Equal(4, Convert.ToInt32(_reg.Get(RegHive.LocalMachine, Svc + "RemoteRegistry", "Start")));

        await page.UndoPresetAsync("Meu preset");
        Assert.Equal(3, Convert.ToInt32(_reg.Get(RegHive.LocalMachine, Svc + "RemoteRegistry", "Start")));
        Assert.Null(_reg.Get(RegHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled"));

        // A presets file that can't be read is kept aside before the next change is saved over it.
        var saved = File.ReadAllText(Tmp("presets.json"));
        File.WriteAllText(Tmp("presets.json"), saved.Substring(0, saved.Length / 2));
        page.TogglePreset("dvr");
        Assert.Equal(saved.Substring(0, saved.Length / 2), File.ReadAllText(Tmp("presets.json.bak")));
    }

    // Boost. A free task cleans the files made for it and reports what it freed; an advanced one asks for the plan.
    [Fact]
    public void Boost_FreeTaskFreesItsFiles_AdvancedTaskShowsThePrompt()
    {
        var temp = Directory.CreateDirectory(Tmp("temp")).FullName;
        var win = Tmp("windows");
        Directory.CreateDirectory(Path.Combine(temp, "sub"));
        Directory.CreateDirectory(Path.Combine(win, "Temp"));
        File.WriteAllBytes(Path.Combine(temp, "a.tmp"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(temp, "sub", "b.log"), new byte[500]);
        File.WriteAllBytes(Path.Combine(win, "Temp", "c.tmp"), new byte[2048]);
        var (tasks, logs) = (BoostPage.TaskFactory, BoostPage.LogFactory);
        BoostPage.TaskFactory = () => BoostCatalog.Create(new RealBoostSystem(), temp, Tmp("perfil"), win);
        BoostPage.LogFactory = () => new BoostLog(Tmp("impulso.json"));
        try
        {
            var page = new BoostPage();
            Assert.Contains("junk", FreePlan.BoostTaskIds);
            page.RunClicked("junk");

            Assert.Empty(Directory.GetFiles(temp, "*", SearchOption.AllDirectories));
            Assert.False(File.Exists(Path.Combine(win, "Temp", "c.tmp")));
            var entry = new BoostLog(Tmp("impulso.json")).Load().Single();
            Assert.Equal(3548, entry.Bytes);
            Assert.Equal(3, entry.Files);
            Assert.StartsWith("Liberou " + BoostFormat.Bytes(3548) + " em 3 arquivos", page.CardOf("junk").Status);

            page.RunClicked("shaders");
            Assert.Single(_prompts);
            Assert.Single(new BoostLog(Tmp("impulso.json")).Load());
        }
        finally { (BoostPage.TaskFactory, BoostPage.LogFactory) = (tasks, logs); }
    }

    // Restore. A point created with a name is listed; an empty name is not refused: it becomes "ponto manual".
    [Fact]
    public async Task Restore_CreatedPointIsListed()
    {
        KeepFile(Path.Combine(SolritraInfo.ProgramDataDir, "pontos-de-restauracao.json"));
        var page = new RestorePage();
        page.NameBox.Text = "Antes do teste";
        await page.CreateAsync();
        Assert.Equal("Ponto criado: SuperPack - Antes do teste", page.NoticeText);
        Assert.Contains(page.Rows, r => r.Point.Description == "SuperPack - Antes do teste");
        Assert.Equal("", page.NameBox.Text);

        await page.CreateAsync();
        Assert.Equal("Ponto criado: SuperPack - ponto manual", page.NoticeText);
        Assert.Equal("SuperPack - ponto manual", page.Rows[0].Point.Description);
    }

    // The wizard. Preparar extracts the pack beside the program; the run page then runs the steps to their end.
    [Fact]
    public async Task Wizard_PrepareExtractsThePack_AndTheRunReachesTheEnd()
    {
        var files = new Dictionary<string, string>
        {
            ["SOLRITRA.pow"] = "plano", ["ajustes-teste.reg"] = "Windows Registry Editor Version 5.00",
            ["FixMenuIniciar.cmd"] = "@echo off", ["7z2301-x64.msi"] = "msi",
        };
        KeepWorkDir();
        KeepFile(Path.Combine(SolritraInfo.ProgramDataDir, "pontos-de-restauracao.json"));
        var pack = Path.Combine(AppContext.BaseDirectory, PayloadInstaller.PackFileName);
        _cleanup.Add(() => File.Delete(pack));
        MakePack(pack, files);
        AppDialog.TestAnswer = (_, _) => DialogResult.Yes;

        var prepare = new PreparePage(null!);
        // No message loop here: the pages' awaits must not resume on the WinForms context creating them installed.
        SynchronizationContext.SetSynchronizationContext(null);
        await Call(prepare, "PrepareAsync");
        Assert.Equal("Pronto para uso.", Field<Label>(prepare, "_status").Text);
        Assert.Equal(PayloadState.Ok, new PayloadInstaller().CheckState());
        Assert.True(File.Exists(Path.Combine(SolritraInfo.WorkDir, "SOLRITRA.pow")));

        var log = LogSize;
        var run = new OptimizationRunPage(null!);
        SynchronizationContext.SetSynchronizationContext(null);
        await Call(run, "StartAsync");
        var text = Field<RichTextBox>(run, "_log").Text;
        Assert.Contains("✓ Plano de energia SOLRITRA Ultra Low Latency", text);
        Assert.Contains("✓ 7-Zip", text);
        Assert.Contains("K-Lite Codec Pack — não está nos arquivos preparados", text);
        Assert.Contains("Concluído. Etapa 2 registrada no fluxo.", text);
        Assert.Equal("100%", Field<Label>(run, "_percent").Text);
        var calls = LogSince(log);
        Assert.Contains("powercfg.exe /setactive " + PowerPlanTweak.PlanGuid, calls);
        Assert.Contains("reg.exe import", calls);
    }

    // --prepare from the command line: 0 with a pack beside the run (progress printed), 2 without one.
    [Fact]
    public void Prepare_CommandLine_ExitsZeroWithAPack_AndTwoWithout()
    {
        var exe = Path.Combine(RepoRoot(), "002_ObvoTorSuperPackAppUi", "bin", "Debug", "net48", "SuperPackUltimate.exe");
        var files = Enumerable.Range(0, 150).ToDictionary(i => Path.Combine("teste-prepare", i + ".txt"), i => "arquivo " + i);
        KeepWorkDir();
        _cleanup.Add(() => Directory.Delete(Path.Combine(SolritraInfo.WorkDir, "teste-prepare"), true));
        var empty = Directory.CreateDirectory(Tmp("sem-pacote")).FullName;
        var withPack = Directory.CreateDirectory(Tmp("com-pacote")).FullName;
        MakePack(Path.Combine(withPack, PayloadInstaller.PackFileName), files);

        var (code, output) = Run(exe, empty);
        Assert.Equal(2, code);
        Assert.Contains("não encontrado", output);

        (code, output) = Run(exe, withPack);
        Assert.Equal(0, code);
        Assert.Contains("Extracting 100/150", output);   // every hundredth item, and more work after it
        Assert.Contains("Verifying 100/150", output);
        Assert.Contains("Preparado em " + SolritraInfo.WorkDir, output);
        Assert.True(File.Exists(Path.Combine(SolritraInfo.WorkDir, "teste-prepare", "149.txt")));
    }

    // The engine's error path: a step whose program cannot run is an error (not a skip), and the run ends non-zero.
    [Fact]
    public async Task Engine_StepThatCannotRun_IsAnErrorAndTheRunFails()
    {
        var root = Directory.CreateDirectory(Tmp("raiz")).FullName;
        File.WriteAllText(Path.Combine(root, "SetUserFTA.exe"), "não é um programa");
        var steps = new List<ObvoTor.SuperPack.Core.Engine.SolritraStepEventArgs>();
        var engine = new ObvoTor.SuperPack.Core.Engine.SolritraEngine();
        engine.StepChanged += (_, e) => steps.Add(e);

        Assert.NotEqual(0, await engine.RunAsync(root, false, CancellationToken.None, new[] { 13, 2 }));
        Assert.Equal(ObvoTor.SuperPack.Core.Engine.SolritraStepState.Skip, steps.Single(e => e.Text.StartsWith("7-Zip") && e.Index == 1).State);
        Assert.Equal(ObvoTor.SuperPack.Core.Engine.SolritraStepState.Error, steps.Last().State);
        Assert.Equal((2, 2), (steps.Last().Index, steps.Last().Total));
    }

    // A command tweak keeps the value from before it changed anything, and turning it off puts that value back.
    [Fact]
    public void PowerPlan_RevertGoesBackToThePlanActiveBefore()
    {
        var ctx = new CommandContext(new RealCommandRunner(), _reg, new CommandStateStore(Tmp("comandos.json")));
        const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";
        ctx.Runner.Run("powercfg.exe", "/setactive " + Balanced);
        var pow = Path.Combine(SolritraInfo.WorkDir, "SOLRITRA.pow");
        KeepWorkDir();
        Directory.CreateDirectory(SolritraInfo.WorkDir);
        File.WriteAllText(pow, "plano");
        var engine = new TweakEngine(backup: new BackupStore(Tmp("ajustes.json")), liveMouse: false, commands: ctx, deniedFile: Tmp("n.json"));
        var tweak = TweakCatalog.All.Single(t => t.Id == "power-plan");

        Assert.True(engine.Apply(tweak).Ok);
        Assert.Equal(TweakStatus.On, engine.GetStatus(tweak));
        Assert.True(engine.Apply(tweak).Ok);                 // again: the plan from before stays the one kept
        Assert.True(engine.Revert(tweak).Ok);
        Assert.Equal(TweakStatus.Off, engine.GetStatus(tweak));
        Assert.Contains(Balanced, ctx.Runner.Run("powercfg.exe", "/getactivescheme").Output);
        Assert.False(engine.CanRevert(tweak));
    }

    // Restoring: a listed point is queued and the PC restart is asked for; a point Windows does not know is refused.
    [Fact]
    public async Task Restore_KnownPointRestartsThePc_UnknownPointIsRefused()
    {
        var svc = new RestorePointService(new FileRestoreBackend(Tmp("pontos.json")), pollDelay: TimeSpan.Zero);
        var made = await svc.CreateAsync("Antes");
        var log = LogSize;

        var ok = await svc.RestoreAsync(made.Point!);
        Assert.True(ok.Ok);
        Assert.Equal("O PC vai reiniciar para terminar a restauração.", ok.Message);
        for (var i = 0; i < 50 && !LogSince(log).Contains("shutdown.exe /r /t 10"); i++) await Task.Delay(100);   // started, not awaited
        Assert.Contains("shutdown.exe /r /t 10", LogSince(log));

        var bad = await svc.RestoreAsync(new RestorePoint { SequenceNumber = 999 });
        Assert.False(bad.Ok);
    }

    private static string RepoRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "SuperPack.sln"))) d = d.Parent!;
        return d.FullName;
    }

    private static (int Code, string Output) Run(string exe, string workDir)
    {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --prepare")
        {
            WorkingDirectory = workDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd() + err.Result;
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, output);
    }
}
