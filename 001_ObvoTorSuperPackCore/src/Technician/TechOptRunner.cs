/*
 * Runs the technician optimization groups, where each TechOptGroup's Kind selects tweaks,
 * disabling services, the timer helper, the disk label, removing Windows.old, or script installs.
 * Plan only reads the current state and counts, per group, what is done, to do or blocked.
 * ApplyAsync can require a restore point first; it applies the selected groups and merges what it
 * changed into the TechOptRecord kept by TechOptStore. Undo reads that record and reverts tweaks,
 * services, the timer and the disk label. Windows.old removal and installs are never recorded, so
 * Undo does not touch them. RealDiskLabel and RealWindowsOld act on the drive that holds the
 * Windows folder.
 */
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// Executor da Otimização Técnica e do SOLRITRA UTIL: lê o que já está aplicado em cada grupo
/// (<see cref="Plan"/>), aplica os grupos marcados guardando o que mudou (<see cref="ApplyAsync"/>)
/// e volta exatamente isso (<see cref="Undo"/>). Só fala com o Core (motor de ajustes, serviços,
/// helper do timer); nada de tela aqui.
/// </summary>
public sealed class TechOptRunner
{
    private readonly TweakEngine _engine;
    private readonly WindowsServices _services;
    private readonly TechOptStore _store;
    private readonly IDiskLabel _disk;
    private readonly IWindowsOld _windowsOld;
    private readonly IInstallSteps _install;

    public IReadOnlyList<TechOptGroup> Groups { get; }
    public ITimerHelper Timer { get; }

    public TechOptRunner(TweakEngine engine, WindowsServices services, ITimerHelper timer, TechOptStore store,
        IReadOnlyList<TechOptGroup>? groups = null, IDiskLabel? disk = null, IWindowsOld? windowsOld = null,
        IInstallSteps? install = null)
    {
        _engine = engine;
        _services = services;
        Timer = timer;
        _store = store;
        // When no list is passed, the groups come from TechOptimization.Groups.
        Groups = groups ?? TechOptimization.Groups;
        _disk = disk ?? new RealDiskLabel();
        _windowsOld = windowsOld ?? new RealWindowsOld();
        _install = install ?? new ScriptInstallSteps();
    }

    public TechOptRecord? LastRecord() => _store.Load();

    /// <summary>
    /// Returns null for an id that is not in the catalog.
    /// </summary>
    private static SystemTweak? Tweak(string id) => TweakCatalog.All.FirstOrDefault(t => t.Id == id);

    /// <summary>Quanto cada grupo pedido faria e quanto já está pronto. Só consulta.</summary>
    public TechOptPlan Plan(IEnumerable<string> groupIds)
    {
        var plan = new TechOptPlan();
        // Follows the order of Groups, not the order of groupIds; ids that match no group are
        // ignored.
        foreach (var g in Groups.Where(g => groupIds.Contains(g.Id)))
        {
            var item = new TechOptPlan.Item { Group = g };
            switch (g.Kind)
            {
                case TechOptKind.Tweaks:
                    foreach (var id in g.Ids)
                    {
                        if (Tweak(id) is not { } t) { item.Blocked.Add((id, "ajuste desconhecido nesta versão.")); continue; }
                        if (_engine.Unavailable(t) is { } why) { item.Blocked.Add((t.Title, why)); continue; }
                        // Any status other than On counts as to do.
                        if (_engine.GetStatus(t) == TweakStatus.On) item.AlreadyDone++; else item.ToDo++;
                    }
                    break;
                case TechOptKind.Services:
                    var sp = _services.PlanDisable(g.Ids);
                    item.AlreadyDone = sp.AlreadyOff.Count;
                    item.ToDo = sp.TurnOff.Count;
                    item.Blocked.AddRange(sp.Blocked.Select(n => (n, "serviço essencial do Windows.")));
                    item.Blocked.AddRange(sp.Missing.Select(n => (n, "não existe nesta instalação.")));
                    item.Warnings.AddRange(sp.WithWarning.Select(w => w.Title + ": " + w.Warning));
                    break;
                case TechOptKind.TimerHelper:
                    if (Timer.Installed()) item.AlreadyDone = 1; else item.ToDo = 1;
                    break;
                case TechOptKind.DiskLabel:
                    var label = _disk.Get();
                    // An exact, case-sensitive comparison with the target label.
                    if (label == TechOptimization.DiskTargetLabel) item.AlreadyDone = 1; else item.ToDo = 1;
                    break;
                case TechOptKind.WindowsOld:
                    if (_windowsOld.Exists())
                    {
                        item.ToDo = 1;
                        // SizeBytes returns null when the scan runs past its time limit or fails;
                        // the note then says the size was not calculated.
                        item.Note = _windowsOld.SizeBytes() is { } b ? TechOptimization.FormatSize(b) : "tamanho não calculado";
                    }
                    else { item.AlreadyDone = 1; item.Note = "Não há Windows.old neste PC"; }
                    break;
                case TechOptKind.Install:
                    // Each script step counts as one item to do; for this kind nothing is ever
                    // counted as already done.
                    if (_install.Ready()) item.ToDo = g.ScriptSteps.Count;
                    else item.Blocked.Add((g.Title, "os instaladores não estão na pasta do app: baixe o pacote técnico."));
                    break;
            }
            // Blocked entries are left out of Total; for example, 3 to do, 2 done and 1 blocked
            // give a Total of 5.
            item.Total = item.ToDo + item.AlreadyDone;
            plan.Items.Add(item);
        }
        return plan;
    }

    /// <summary>
    /// Aplica os grupos marcados. Com ponto de restauração, nada muda se o Windows não o criar
    /// (<see cref="TechOptResult.RestoreFailed"/>). O que mudou entra no registro do Desfazer.
    /// </summary>
    public async Task<TechOptResult> ApplyAsync(IReadOnlyList<string> groupIds, bool withRestorePoint,
        Func<Task<bool>> restorePoint, Action<string>? progress = null, CancellationToken ct = default)
    {
        var res = new TechOptResult();
        progress ??= _ => { };
        // When a restore point is requested and the callback returns false, nothing is applied and
        // the stored record is left untouched.
        if (withRestorePoint && !await restorePoint().ConfigureAwait(false))
        {
            res.RestoreFailed = true;
            return res;
        }

        // Starts from the previous record, so repeated applies add to what Undo must revert and
        // earlier changes are kept.
        var rec = _store.Load() ?? new TechOptRecord();
        rec.WhenLocal = DateTime.Now;
        foreach (var g in Groups.Where(g => groupIds.Contains(g.Id)))
        {
            // Cancellation is checked once per group; the install step also receives ct.
            ct.ThrowIfCancellationRequested();
            progress("Aplicando: " + g.Title + "…");
            switch (g.Kind)
            {
                case TechOptKind.Tweaks:
                    foreach (var id in g.Ids)
                    {
                        if (Tweak(id) is not { } t) continue;
                        if (_engine.Unavailable(t) is not null) { res.Blocked.Add(TweakEngine.BlockedText(t)); continue; }
                        // A tweak that is already On is skipped and not recorded, so Undo never
                        // reverts a tweak this runner did not turn on.
                        if (_engine.GetStatus(t) == TweakStatus.On) continue;
                        var r = _engine.Apply(t);
                        res.Blocked.AddRange(r.Blocked);
                        res.Errors.AddRange(r.RealErrors);
                        if (r.Changed > 0)
                        {
                            res.TweaksOn++;
                            // A tweak enters the record only when Apply reports a real change, and
                            // only once.
                            if (!rec.TweakIds.Contains(t.Id)) rec.TweakIds.Add(t.Id);
                        }
                    }
                    break;
                case TechOptKind.Services:
                    var off = _services.DisableMany(g.Ids);
                    res.ServicesOff += off.Count;
                    // Only the services that DisableMany actually turned off are recorded, each
                    // once.
                    rec.Services.AddRange(off.Where(s => !rec.Services.Contains(s)));
                    break;
                case TechOptKind.TimerHelper:
                    // A timer that is already installed is not recorded, so Undo does not
                    // uninstall it.
                    if (Timer.Installed()) break;
                    if (Timer.Install(out var terr)) { res.TimerInstalled = true; rec.Timer = true; }
                    else res.Errors.Add("Relógio de 0,5 ms: " + terr);
                    break;
                case TechOptKind.DiskLabel:
                    var before = _disk.Get();
                    if (before == TechOptimization.DiskTargetLabel) break;
                    if (_disk.Set(TechOptimization.DiskTargetLabel, out var derr))
                    {
                        res.DiskRenamed = true;
                        // The previous label is stored only on the first rename, so Undo brings
                        // back the earliest label even after later applies.
                        if (!rec.DiskRenamed) { rec.DiskRenamed = true; rec.PreviousDiskLabel = before; }
                    }
                    else res.Errors.Add("Nome do disco C:: " + derr);
                    break;
                case TechOptKind.WindowsOld:
                    if (!_windowsOld.Exists()) break;
                    // The removal is not recorded, because it cannot be reverted.
                    if (_windowsOld.Remove(out var werr)) res.WindowsOldRemoved = true;
                    else res.Errors.Add("Windows.old: " + werr);
                    break;
                case TechOptKind.Install:
                    if (!_install.Ready()) { res.Blocked.Add(g.Title + ": os instaladores não estão na pasta do app."); break; }
                    var warnings = await _install.RunAsync(g.ScriptSteps, progress, ct, g.PinTaskbar).ConfigureAwait(false);
                    res.Errors.AddRange(warnings);
                    // Steps are counted only when the run returned no warnings; any warnings are
                    // reported as errors.
                    if (warnings.Count == 0) res.ProgramSteps += g.ScriptSteps.Count;
                    break;
            }
        }
        // The record is saved only when it holds something revertible; Windows.old or install
        // results alone never create one.
        if (rec.TweakIds.Count > 0 || rec.Services.Count > 0 || rec.Timer || rec.DiskRenamed) _store.Save(rec);
        return res;
    }

    /// <summary>Volta o que o registro guardado diz que a aplicação mudou. Tudo voltou: o registro sai.</summary>
    public TechOptResult Undo()
    {
        var res = new TechOptResult();
        // With no stored record, Undo returns a new result with nothing counted.
        if (_store.Load() is not { } rec) return res;
        foreach (var id in rec.TweakIds)
        {
            if (Tweak(id) is not { } t) continue;
            var r = _engine.Revert(t);
            res.Errors.AddRange(r.Errors);
            // In this path TweaksOn counts the tweaks that were reverted.
            if (r.Changed > 0) res.TweaksOn++;
        }
        // ServicesOff here counts the services that were restored.
        res.ServicesOff = _services.UndoDisable(rec.Services).Count;
        if (rec.Timer)
        {
            // Here TimerInstalled set to true means the uninstall succeeded.
            if (Timer.Uninstall(out var terr)) res.TimerInstalled = true;
            else res.Errors.Add("Relógio de 0,5 ms: " + terr);
        }
        // Skipped when no previous label was recorded.
        if (rec.DiskRenamed && rec.PreviousDiskLabel is { } prev)
        {
            if (_disk.Set(prev, out var derr)) res.DiskRenamed = true;
            else res.Errors.Add("Nome do disco C:: " + derr);
        }
        // RestoreFailed is reused to signal that at least one revert failed.
        res.RestoreFailed = res.Errors.Count > 0;
        // The record is cleared only when res.Ok holds; otherwise it stays stored and a later Undo
        // reads it again.
        if (res.Ok) _store.Clear();
        return res;
    }
}

/// <summary>O nome (rótulo) do disco do Windows.</summary>
public sealed class RealDiskLabel : IDiskLabel
{
    /// <summary>
    /// Uses the root of the Windows folder's path, such as C:\, and falls back to C:\ when there is
    /// no root. A new DriveInfo is made on each access.
    /// </summary>
    private static DriveInfo Drive => new(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\");

    public string Get()
    {
        // Any read error gives "", which Plan treats as not matching the target label.
        try { return Drive.VolumeLabel ?? ""; } catch { return ""; }
    }

    public bool Set(string label, out string error)
    {
        error = "";
        try { Drive.VolumeLabel = label; return true; }
        catch (Exception ex) { error = ex.Message; return false; }
    }
}

/// <summary>A pasta C:\Windows.old que sobra depois de atualizar ou reinstalar o Windows.</summary>
public sealed class RealWindowsOld : IWindowsOld
{
    /// <summary>
    /// Windows.old at the root of the drive that holds the Windows folder.
    /// </summary>
    private static string Dir => Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\", "Windows.old");

    public bool Exists()
    {
        try { return Directory.Exists(Dir); } catch { return false; }
    }

    public long? SizeBytes(int maxMs = 6000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long total = 0;
        try
        {
            foreach (var f in Directory.EnumerateFiles(Dir, "*", SearchOption.AllDirectories))
            {
                // Returns null once the walk has taken more than maxMs (6 s by default), so a
                // partial total is never reported as the size; unreadable files are skipped.
                if (sw.ElapsedMilliseconds > maxMs) return null;
                try { total += new FileInfo(f).Length; } catch { }
            }
            return total;
        }
        catch { return null; }
    }

    public bool Remove(out string error)
    {
        error = "";
        // Deletes the whole tree. A failure stops the delete and returns its message, and files
        // already removed stay removed.
        try { Directory.Delete(Dir, recursive: true); return true; }
        catch (Exception ex) { error = ex.Message; return false; }
    }
}
