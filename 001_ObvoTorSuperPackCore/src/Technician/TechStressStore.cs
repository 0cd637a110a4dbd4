using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// Últimos resultados do teste de estresse, gravados em %PROGRAMDATA%\SOLRITRA\history\estabilidade.json.
/// </summary>
public sealed class TechStressStore
{
    /// <summary>Quantos relatórios ficam guardados.</summary>
    public const int Keep = 20;

    private readonly string _path;

    public TechStressStore(string? path = null)
    {
        _path = path ?? Path.Combine(SolritraInfo.ProgramDataDir, "history", "estabilidade.json");
    }

    public List<TechStressReport> Load()
    {
        try
        {
            // A missing, empty or unreadable file yields an empty list, so a corrupt history is
            // replaced on the next save.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<TechStressReport>>(File.ReadAllText(_path)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    /// <summary>Reduz as amostras do relatório a no máximo ~900 pontos (mais a última) antes de guardar. Os números da análise já foram calculados antes.</summary>
    public static TechStressReport Thin(TechStressReport r)
    {
        if (r.Samples.Count <= 900) return r;
        // Works on a JSON copy so the caller's report keeps every sample.
        var copy = JsonSerializer.Deserialize<TechStressReport>(JsonSerializer.Serialize(r))!;
        // Step rounds up so the result never exceeds 900 plus the last sample: 2000 samples use
        // step 3, keeping 667 plus the final one.
        var step = (int)Math.Ceiling(r.Samples.Count / 900.0);
        copy.Samples = r.Samples.Where((_, i) => i % step == 0 || i == r.Samples.Count - 1).ToList();
        return copy;
    }

    public void Add(TechStressReport r)
    {
        try
        {
            var all = Load();
            // Newest first; trimming past Keep drops the oldest. Write errors are swallowed so a
            // failed save never breaks the test.
            all.Insert(0, Thin(r));
            if (all.Count > Keep) all.RemoveRange(Keep, all.Count - Keep);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = false }));
        }
        catch { }
    }
}
