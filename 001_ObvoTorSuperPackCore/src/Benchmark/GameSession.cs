/*
 * Keeps a history of monitoring sessions in one JSON file, holding at most the 60 newest by start
 * time. GameSessionStore reads the whole file, changes the list in memory and writes the whole
 * file back. One lock per store instance covers each read and write. A read failure is recorded in
 * a flag that Add checks before it writes.
 */
namespace ObvoTor.SuperPack.Core.Benchmark;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Linha da tabela de comparação de sessões.</summary>
public sealed class SessionRow
{
    public string Label { get; init; } = "";

    public string Unit { get; init; } = "";

    public int Decimals { get; init; }

    public bool LowerIsBetter { get; init; }

    public bool IsSensor { get; init; }

    public bool Neutral { get; init; }

    public double?[] Values { get; init; } = Array.Empty<double?>();

    public double[] Percents { get; init; } = Array.Empty<double>();

    public BenchVerdict[] Verdicts { get; init; } = Array.Empty<BenchVerdict>();

    /// <summary>
    /// The default of -1 is outside any valid index into Values.
    /// </summary>
    public int BestIndex { get; init; } = -1;
}

/// <summary>Uma sessão de monitoramento, salva em disco e listada entre os resultados.</summary>
public sealed class GameSession
{
    /// <summary>Identificador único.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Rótulo opcional dado pelo usuário. Vazio até personalizar.</summary>
    public string Label { get; set; } = "";

    public DateTime StartedLocal { get; set; } = DateTime.Now;

    /// <summary>O jogo identificado, ou o processo quando não há nome.</summary>
    public string GameName => Fps.GameName.Length > 0 ? Fps.GameName : Fps.Process;

    /// <summary>
    /// Rename trims the label, so a label of only spaces becomes empty and the title falls back to
    /// GameName.
    /// </summary>
    public string Title => Label.Length > 0 ? Label : GameName;

    public BenchHardware Hardware { get; set; } = new();

    /// <summary>FPS medido com o presentmon durante a sessão (ou vazio se não houve medição).</summary>
    public FpsResult Fps { get; set; } = new();

    public double WallSeconds { get; set; }

    public int MonitorHz { get; set; }

    public List<SessionAlertRecord> Alerts { get; set; } = new();

    public List<SessionProcessRecord> Processes { get; set; } = new();

    /// <summary>Anti-cheat detectado.</summary>
    public string AntiCheat { get; set; } = "";
}

public sealed class SessionAlertRecord
{
    public int Level { get; set; }

    public string Title { get; set; } = "";

    public string Message { get; set; } = "";

    /// <summary>Segundo da gravação em que aconteceu.</summary>
    public double AtSeconds { get; set; }

    /// <summary>Quando aconteceu, no relógio local.</summary>
    public DateTime WhenLocal { get; set; }
}

public sealed class SessionProcessRecord
{
    public string Name { get; set; } = "";

    public int Count { get; set; }

    public double AvgCpu { get; set; }

    public bool Background { get; set; }
}

public sealed class GameSessionData
{
    public List<GameSession> Sessions { get; set; } = new();
}

public sealed class GameSessionStore
{
    public const int MaxSessions = 60;

    /// <summary>Onde guarda.</summary>
    public string Path { get; }

    public static Func<string?>? DefaultPathProvider;

    private readonly object _gate = new();

    /// <summary>True when the last read of the file under the lock failed.</summary>
    private bool _loadFailed;

    public GameSessionStore(string? path = null)
    {
        // An explicit path comes first, then the static provider. If the provider is unset or
        // returns null, the fixed file under ProgramDataDir is used.
        Path = path ?? (DefaultPathProvider?.Invoke() ?? System.IO.Path.Combine(
            SolritraInfo.ProgramDataDir, "history", "sessoes-de-jogo.json"));
    }

    public List<GameSession> Load()
    {
        lock (_gate)
            return LoadUnlocked();
    }

    private List<GameSession> LoadUnlocked()
    {
        // The flag is reset on every read, so it only ever describes the most recent read.
        _loadFailed = false;
        try
        {
            if (!File.Exists(Path)) return new List<GameSession>();
            var data = JsonSerializer.Deserialize<GameSessionData>(File.ReadAllText(Path), Json)
                       ?? new GameSessionData();
            // Sessions come back newest first; Get and Rename depend on that order only through
            // FirstOrDefault on a unique Id.
            return data.Sessions.OrderByDescending(s => s.StartedLocal).ToList();
        }
        catch (JsonException)
        {
            // A malformed file is copied aside first; if that fails, Add leaves the file alone.
            try { File.Copy(Path, Path + ".bak", true); } catch { _loadFailed = true; }
            // When the backup copy succeeds, the flag stays false and an empty list is returned.
            // The next Add then writes a file holding only the new session, replacing the
            // malformed one.
            return new List<GameSession>();
        }
        catch
        {
            _loadFailed = true;
            return new List<GameSession>();
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private void Save(List<GameSession> list)
    {
        try
        {
            // GetFullPath gives a bare file name a directory, so GetDirectoryName does not return
            // an empty value.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            // Any exception here is discarded, so callers such as Rename still report success even
            // if nothing was written.
            File.WriteAllText(Path, JsonSerializer.Serialize(new GameSessionData { Sessions = list }, Json));
        }
        catch
        {
        }
    }

    public void Add(GameSession session)
    {
        lock (_gate)
        {
            var all = LoadUnlocked();
            // Writing after a failed read would overwrite the existing sessions with just this
            // one.
            if (_loadFailed) return;
            // A session already stored with the same Id is replaced rather than duplicated.
            all.RemoveAll(s => s.Id == session.Id);
            all.Add(session);
            // With 60 stored sessions and a newer 61st added, the oldest is dropped. If the added
            // session is older than all 60, it is the one dropped.
            var keep = all.OrderByDescending(s => s.StartedLocal).Take(MaxSessions).ToList();
            Save(keep);
        }
    }

    public GameSession? Get(string id) => Load().FirstOrDefault(s => s.Id == id);

    public bool Rename(string id, string label)
    {
        lock (_gate)
        {
            // Load takes the same lock again, which is allowed because Monitor locks are reentrant
            // on the same thread.
            var all = Load();
            var session = all.FirstOrDefault(x => x.Id == id);
            if (session is null) return false;
            // A null label is treated as empty, which clears the custom title.
            session.Label = (label ?? "").Trim();
            Save(all);
            return true;
        }
    }

    public bool Delete(string id)
    {
        lock (_gate)
        {
            var all = Load();
            var removed = all.RemoveAll(s => s.Id == id) > 0;
            if (removed) Save(all);
            return removed;
        }
    }

    /// <summary>
    /// Writes an empty list instead of deleting the file, so later loads find a valid file with no
    /// sessions.
    /// </summary>
    public void Clear() { lock (_gate) Save(new List<GameSession>()); }
}
