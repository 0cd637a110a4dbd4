using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Health;

/// <summary>
/// Registro local do indice de saude do teu PC (Health Score) ao longo do tempo.
/// Disco + JSON, sem rede, sem login — os dados nunca saem do PC.
/// </summary>
public sealed class HealthStore
{
    public sealed class DayScore
    {
        public string Date { get; set; } = ""; // yyyy-MM-dd
        public int Score { get; set; }
    }

    private sealed class Data
    {
        public int? LastScore { get; set; }
        public DateTime? LastAt { get; set; }
        public string? DiskHealth { get; set; }
        public DateTime? DiskHealthAt { get; set; }
        public List<DayScore> History { get; set; } = new();
    }

    public static Func<string>? DefaultPathProvider; // injectado pelos apps; mantem a classe pura

    private readonly string _path;
    private readonly object _gate = new();

    public HealthStore(string? path = null)
    {
        // An explicit path wins, then the app-injected provider, then the shared ProgramData
        // folder.
        _path = path ?? DefaultPathProvider?.Invoke() ?? Path.Combine(SolritraInfo.ProgramDataDir, "history", "saude-pc.json");
    }

    private Data Load()
    {
        try
        {
            // A missing file is the first run: empty data, so LastScore is null.
            if (!File.Exists(_path)) return new Data();
            return JsonSerializer.Deserialize<Data>(File.ReadAllText(_path), JsonOpts) ?? new Data();
        }
        catch { return new Data(); } // nunca deixa o motor cair por causa do historico
    }

    private void Save(Data d)
    {
        try
        {
            // GetFullPath makes a relative file name still give a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(d, JsonOpts));
        }
        catch { /* best-effort */ }
    }

    /// <summary>Ultimo score guardado (a base da comparacao), ou null se e a primeira vez.</summary>
    public int? LastScore { get { lock (_gate) return Load().LastScore; } }

    /// <summary>Os dias registados, do mais antigo para o mais recente.</summary>
    public IReadOnlyList<DayScore> History { get { lock (_gate) return Load().History.ToList(); } }

    /// <summary>
    /// Regista o score de hoje e devolve o anterior (para a comparacao do delta).
    /// Um registo por dia — um novo score no mesmo dia substitui, nao duplica.
    /// O historico fica limitado aos ultimos 90 dias para nao crescer sem fim.
    /// </summary>
    public int? Record(int score, DateTime now)
    {
        lock (_gate)
        {
            // The whole read-modify-write runs under the lock, so two Record calls in this
            // instance cannot lose each other's update.
            var d = Load();
            int? previous = d.LastScore;

            d.LastScore = score;
            d.LastAt = now;

            // Invariant culture keeps the day key as yyyy-MM-dd under any locale, so same-day
            // lookups match.
            var day = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var existing = d.History.FirstOrDefault(h => h.Date == day);
            if (existing is not null) existing.Score = score; else d.History.Add(new DayScore { Date = day, Score = score });

            // Entries are appended in call order, so trimming from the front drops the oldest: 95
            // entries lose the first 5.
            if (d.History.Count > 90) d.History.RemoveRange(0, d.History.Count - 90);

            Save(d);
            return previous;
        }
    }

    /// <summary>
    /// Estado de disco guardado, se houver leitura recente (ate <paramref name="maxHours"/>).
    /// null = nunca medido ou ja obsoleto.
    /// </summary>
    public bool? RecentDiskHealth(DateTime now, int maxHours = 12)
    {
        lock (_gate)
        {
            var d = Load();
            if (d.DiskHealth is null || d.DiskHealthAt is null) return null;
            // With the default 12, a reading taken 12.5 hours ago counts as obsolete and gives
            // null.
            if ((now - d.DiskHealthAt.Value).TotalHours > maxHours) return null;
            // Any stored text other than "ok" reads as unhealthy.
            return d.DiskHealth == "ok";
        }
    }

    public void RecordDiskHealth(bool healthy, DateTime now)
    {
        lock (_gate)
        {
            var d = Load();
            d.DiskHealth = healthy ? "ok" : "atencao";
            d.DiskHealthAt = now;
            Save(d);
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
}
