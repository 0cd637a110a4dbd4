/*
 * Reads, plans, applies and undoes line-based edits to a game's config files, with the paths, file
 * format and process pattern all taken from the GameProfile. Discover lists the config sets newest
 * first, and Plan previews changes against a set's primary file. Apply refuses while a matching
 * process is running, reads every file before writing any, copies the originals into a timestamped
 * backup folder with a manifest, then writes each changed file through a temp file and move,
 * putting back already written files if a later write fails. Undo replays the newest backup's
 * manifest and deletes that folder, and Prune keeps only the ten newest backups per set.
 */
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Funciona para qualquer jogo só trocando o perfil: os caminhos e os ajustes aplicam a cada uso.</summary>
public sealed class ProfileConfigService : IGamePresetService
{
    /// <summary>
    /// Consulted only when the constructor gets no env argument; if this is null too, the real
    /// environment is used.
    /// </summary>
    public static Func<ProfileEnv>? EnvProvider;
    public static Func<string>? BackupDirProvider;

    private readonly GameProfile _profile;
    private readonly ProfileEnv _env;
    private readonly string _backupDir;
    private readonly IProcessControl _procs;
    private readonly Regex _exeRx;

    public ProfileConfigService(GameProfile profile, ProfileEnv? env = null, string? backupDir = null, IProcessControl? procs = null)
    {
        _profile = profile;
        _env = env ?? EnvProvider?.Invoke() ?? ProfileEnv.Real();
        _backupDir = backupDir ?? BackupDirProvider?.Invoke() ?? Path.Combine(SolritraInfo.ProgramDataDir, "game-config-backups");
        _procs = procs ?? new RealProcessControl();
        // An empty ExeRegex becomes "^$", which matches only an empty name. Matching ignores case.
        _exeRx = new Regex(profile.ExeRegex.Length == 0 ? "^$" : profile.ExeRegex, RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    public GameProfile Profile => _profile;
    public string GameTitle => _profile.Title;
    public IReadOnlyList<ConfigGroup> Groups => _profile.Groups;

    /// <summary>Abre a pasta que existe (o próprio caminho, ou o pai quando ele já não está lá).</summary>
    public string FolderToOpen
    {
        get
        {
            // If the folder is gone, its parent is used; if neither exists, the original path is
            // still returned.
            var p = _profile.Folder(_env);
            if (Directory.Exists(p)) return p;
            var up = Path.GetDirectoryName(p);
            return up is not null && Directory.Exists(up) ? up : p;
        }
    }

    public string Note => _profile.Note;
    public string MissingHint => "Não achei o arquivo de configuração de " + _profile.Title + " em " + _profile.Folder(_env) + ". Abra o jogo uma vez, feche e clique em Atualizar.";

    public IReadOnlyList<ConfigSet> Discover()
    {
        // Any exception from the profile's search yields an empty list instead of propagating.
        try { return _profile.Find(_env).OrderByDescending(s => s.LastWrite).ToList(); }
        catch { return new List<ConfigSet>(); }
    }

    public bool GameRunning()
    {
        foreach (var name in _procs.RunningExeNames())
        {
            // Strips a trailing ".exe" regardless of case, so "Game.EXE" is tested as "Game" and
            // patterns can be written without the extension.
            var clean = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
            if (_exeRx.IsMatch(clean)) return true;
        }
        return false;
    }

    public List<PlannedChange> Plan(ConfigSet set, IEnumerable<ConfigGroup> groups)
    {
        try
        {
            // Only the primary file is read here; an unreadable file gives an empty plan, the same
            // as having nothing to change.
            var bytes = File.ReadAllBytes(set.Primary);
            var cfg = new LineConfigText(bytes, _profile.Format);
            return cfg.Plan(groups.SelectMany(g => g.Changes));
        }
        catch
        {
            return new List<PlannedChange>();
        }
    }

    /// <summary>
    /// Backups live under backupDir, then profile Id, then the sanitized set name.
    /// </summary>
    private string SetBackupRoot(ConfigSet set) => Path.Combine(_backupDir, _profile.Id, Safe(set.Name));

    private static string Safe(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes '_', so a set name can always be a
        // folder name.
        return new string(s.Select(c => bad.Contains(c) ? '_' : c).ToArray());
    }

    private List<string> Backups(ConfigSet set)
    {
        var root = SetBackupRoot(set);
        if (!Directory.Exists(root)) return new List<string>();
        // Folder names are yyyyMMdd-HHmmss-fff timestamps, so ordinal order is oldest to newest;
        // Undo takes the last entry and Prune deletes from the front.
        return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal).ToList();
    }

    public bool CanUndo(ConfigSet set)
    {
        try { return Backups(set).Count > 0; }
        catch { return false; }
    }

    public ApplyReport Apply(ConfigSet set, IEnumerable<ConfigGroup> groups)
    {
        var report = new ApplyReport();
        var changes = groups.SelectMany(g => g.Changes).ToList();
        if (changes.Count == 0) { report.Error = "Nenhum grupo de ajustes marcado."; return report; }
        if (GameRunning())
        {
            report.Error = "O " + _profile.Title + " (ou o programa que abre ele) está aberto. Feche tudo antes de aplicar: o jogo reescreve o arquivo ao fechar e desfaria a mudança.";
            return report;
        }

        // Tudo é lido antes de gravar qualquer coisa: um arquivo travado não derruba a aplicação pela metade.
        List<(string Path, LineConfigText Cfg, byte[] Bytes)> loaded;
        try
        {
            loaded = set.Files.Select(f =>
            {
                var bytes = File.ReadAllBytes(f);
                return (f, new LineConfigText(bytes, _profile.Format), bytes);
            }).ToList();
        }
        catch (Exception ex)
        {
            report.Error = "Não consegui ler o arquivo do jogo: " + ex.Message;
            return report;
        }

        // A situação dos ajustes é avaliada no arquivo principal.
        var primaryCfg = new LineConfigText(File.ReadAllBytes(set.Primary), _profile.Format);
        // Changed, AlreadyOk and Skipped are counted from the primary file only.
        var statuses = primaryCfg.Plan(changes);
        foreach (var s in statuses)
        {
            if (s.Status == PlanStatus.ToChange) report.Changed++;
            else if (s.Status == PlanStatus.AlreadyOk) report.AlreadyOk++;
            else report.Skipped++;
        }

        // Nada a mudar: não há arquivo para escrever.
        if (loaded.All(t => t.Cfg.Plan(changes).All(p => p.Status != PlanStatus.ToChange))) return report;

        var dir = Path.Combine(SetBackupRoot(set), DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        try
        {
            Directory.CreateDirectory(dir);
            var entries = new List<string>();
            for (var i = 0; i < loaded.Count; i++)
            {
                // The index prefix keeps two files with the same name from different folders
                // apart, e.g. "0_config.ini" and "1_config.ini".
                var name = i + "_" + Path.GetFileName(loaded[i].Path);
                File.WriteAllBytes(Path.Combine(dir, name), loaded[i].Bytes);
                // Each manifest line is "backupName|originalPath"; Undo splits it at the first
                // '|'.
                entries.Add(name + "|" + loaded[i].Path);
            }
            File.WriteAllLines(Path.Combine(dir, "manifest.txt"), entries, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            report.Error = "Não consegui guardar o backup, então não mexi no arquivo: " + ex.Message;
            return report;
        }
        report.Backup = dir;

        var done = new List<(string Path, byte[] Bytes)>();
        try
        {
            foreach (var (path, cfg, original) in loaded)
            {
                // A file whose Apply reports zero edits is left alone and not added to the
                // rollback list.
                if (cfg.Apply(changes) == 0) continue;
                WriteAtomic(path, cfg.ToBytes());
                done.Add((path, original));
                report.FilesWritten++;
            }
        }
        catch (Exception ex)
        {
            // Falhou pelo meio: devolve o que já tinha sido gravado.
            foreach (var (path, original) in done)
                try { WriteAtomic(path, original); } catch { }
            // On failure the new backup folder is removed and the counts reset, so the report
            // shows nothing written.
            try { Directory.Delete(dir, true); } catch { }
            report.Backup = "";
            report.FilesWritten = 0;
            report.Changed = 0;
            report.Error = "Não consegui gravar o arquivo (o jogo ou outro programa está com ele aberto?): " + ex.Message;
        }
        // Runs after success and after a rolled-back failure alike.
        Prune(set);
        return report;
    }

    public ApplyReport Undo(ConfigSet set)
    {
        var report = new ApplyReport();
        if (GameRunning())
        {
            report.Error = "O " + _profile.Title + " (ou o programa que abre ele) está aberto. Feche tudo antes de desfazer.";
            return report;
        }
        List<string> backups;
        try { backups = Backups(set); }
        catch (Exception ex) { report.Error = ex.Message; return report; }
        if (backups.Count == 0) { report.Error = "Não há backup para desfazer."; return report; }

        var latest = backups[^1];
        try
        {
            foreach (var line in File.ReadAllLines(Path.Combine(latest, "manifest.txt")))
            {
                var bar = line.IndexOf('|');
                // Lines with no '|' or starting with it are skipped.
                if (bar <= 0) continue;
                WriteAtomic(line[(bar + 1)..], File.ReadAllBytes(Path.Combine(latest, line[..bar])));
                report.FilesWritten++;
            }
            // Reached only after every file was restored; if any restore throws, the folder stays
            // and Undo can be retried. Deleting it makes the next Undo step back to the previous
            // backup.
            Directory.Delete(latest, true);
            report.Backup = latest;
        }
        catch (Exception ex)
        {
            report.Error = "Não consegui restaurar o backup: " + ex.Message;
        }
        return report;
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        // The temp file sits beside the target so the final step replaces it in a single move. If
        // the move fails, the temp file is removed and the exception rethrown so Apply's rollback
        // or Undo's error path runs.
        var tmp = path + ".solritra-tmp";
        File.WriteAllBytes(tmp, bytes);
        try { File.Move(tmp, path, overwrite: true); }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    private void Prune(ConfigSet set)
    {
        try
        {
            var all = Backups(set);
            // Deletes the oldest until ten remain, e.g. with 12 backups indexes 0 and 1 go. Errors
            // are ignored.
            for (var i = 0; i < all.Count - 10; i++) Directory.Delete(all[i], recursive: true);
        }
        catch { }
    }
}
