using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Boost;

/// <summary>Grupo de tarefas na tela do Impulso.</summary>
public enum BoostSection { System, Games, Hardware }

/// <summary>Uma linha do "Ver o que será feito": o quê, onde e quanto ocupa.</summary>
public sealed record BoostItem(string Label, string Detail, long Bytes);

/// <summary>O que uma execução fez.</summary>
public sealed class BoostResult
{
    public bool Ok { get; set; } = true;
    public string Summary { get; set; } = "";
    public long Bytes { get; set; }
    public int Files { get; set; }
    public int Skipped { get; set; }
    public List<string> Notes { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}

/// <summary>Uma execução guardada nos relatórios.</summary>
public sealed class BoostEntry
{
    public string TaskId { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool Ok { get; set; }
    public long Bytes { get; set; }
    public int Files { get; set; }
    public int Skipped { get; set; }
    public string Summary { get; set; } = "";
    public List<string> Notes { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}

/// <summary>Os relatórios do Impulso (history/impulso.json), a execução mais nova primeiro.</summary>
public sealed class BoostLog
{
    private const int Keep = 200;
    private readonly string _path;
    /// <summary>True when the last read of the file failed.</summary>
    private bool _loadFailed;

    public BoostLog(string? path = null)
        => _path = path ?? Path.Combine(SolritraInfo.ProgramDataDir, "history", "impulso.json");

    public List<BoostEntry> Load()
    {
        _loadFailed = false;
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<List<BoostEntry>>(File.ReadAllText(_path)) ?? new() : new(); }
        catch (JsonException)
        {
            // A malformed file is copied aside first; if that fails, Add leaves the file alone.
            try { File.Copy(_path, _path + ".bak", true); } catch { _loadFailed = true; }
            return new();
        }
        catch { _loadFailed = true; return new(); }
    }

    public void Add(BoostEntry e)
    {
        var all = Load();
        if (_loadFailed) return;
        all.Insert(0, e);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(all.Take(Keep).ToList(), new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* sem relatório salvo, a tarefa continua feita */ }
    }

    /// <summary>A última execução de cada tarefa.</summary>
    public Dictionary<string, BoostEntry> LastByTask()
    {
        var d = new Dictionary<string, BoostEntry>();
        foreach (var e in Load()) if (!d.ContainsKey(e.TaskId)) d[e.TaskId] = e;
        return d;
    }
}

/// <summary>O que o Impulso faz no Windows: medir e apagar arquivos, rodar programas.</summary>
public interface IBoostSystem
{
    long Size(string dir, string pattern);
    /// <summary>Apaga o que der (em uso fica e conta em Skipped) e as subpastas que ficarem vazias.</summary>
    (long Bytes, int Files, int Skipped) Delete(string dir, string pattern);
    CommandResult Run(string exe, string args, int timeoutMs);
}

public sealed class RealBoostSystem : IBoostSystem
{
    private readonly Tweaks.ICommandRunner _runner = new Tweaks.RealCommandRunner();

    private static IEnumerable<FileInfo> Files(string dir, string pattern)
    {
        if (!Directory.Exists(dir)) return Enumerable.Empty<FileInfo>();
        try { return new DirectoryInfo(dir).EnumerateFiles(pattern, new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).ToList(); }
        catch { return new DirectoryInfo(dir).EnumerateFiles(pattern).ToList(); }
    }

    public long Size(string dir, string pattern) => Files(dir, pattern).Sum(f => { try { return f.Length; } catch { return 0L; } });

    public (long Bytes, int Files, int Skipped) Delete(string dir, string pattern)
    {
        long bytes = 0; int files = 0, skipped = 0;
        foreach (var f in Files(dir, pattern))
        {
            try { var len = f.Length; f.Delete(); bytes += len; files++; }
            catch { skipped++; }
        }
        if (Directory.Exists(dir))
            foreach (var sub in Directory.GetDirectories(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).OrderByDescending(s => s.Length))
                try { if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub); } catch { }
        return (bytes, files, skipped);
    }

    public CommandResult Run(string exe, string args, int timeoutMs) => _runner.Run(exe, args, timeoutMs);
}
