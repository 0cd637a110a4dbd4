/*
 * Holds the filter configuration (draft, auto-apply switch, default game filter, per-game map,
 * custom filters, toggle hotkey) and reads and writes it as indented JSON in the filters folder
 * under the program data directory. Load never throws: a missing file or any read or parse failure
 * gives fresh defaults. Save creates the folder first and swallows any write error.
 */
using Benchmark = ObvoTor.SuperPack.Core.Benchmark;

namespace ObvoTor.SuperPack.Core.Filters;

/// <summary>
/// Config de filtros: rascunho, auto e por jogo (jogo → filtro).
/// </summary>
public sealed class FilterSettings
{
    /// <summary>Rascunho da aba de filtros.</summary>
    public ColorFilter? Draft { get; set; }
    public bool AutoApply { get; set; } = true;
    public string GameFilter { get; set; } = "Competitivo";
    /// <summary>
    /// Key is a game Id and value a filter name; a blank value falls back to GameFilter when the
    /// filter is resolved.
    /// </summary>
    public Dictionary<string, string> PerGame { get; set; } = new();
    public List<ColorFilter> Custom { get; set; } = new();
    public Benchmark.HotKey ToggleKey { get; set; } = new(1, 0x77); // atalho que alterna o filtro
}

public sealed class FilterSettingsStore
{
    private readonly string _path;
    public FilterSettingsStore(string? path = null)
    { _path = path ?? Path.Combine(SolritraInfo.ProgramDataDir, "filtros", "config.json"); }

    public string FilePath => _path;

    public FilterSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new FilterSettings();
            var s = System.Text.Json.JsonSerializer.Deserialize<FilterSettings>(File.ReadAllText(_path)) ?? new FilterSettings();
            // A file holding an explicit null for these lists would otherwise leave them null for
            // every caller.
            s.PerGame ??= new(); s.Custom ??= new();
            // Loaded customs are forced to non-built-in and clamped. The next step drops entries
            // with empty or built-in names, and keeps only the first of any names that differ just
            // by case.
            foreach (var c in s.Custom) { c.BuiltIn = false; c.Clamp(); }
            // O que os padrões já entregam não entra em duas linhas (versão antiga salvava).
            s.Custom = s.Custom.Where(c => c.Name.Length > 0 && !FilterPresets.IsBuiltInName(c.Name))
                .GroupBy(c => c.Name.ToLowerInvariant()).Select(g => g.First()).ToList();
            s.Draft?.Clamp();
            // Restores the default hotkey when the file stores it as null.
            s.ToggleKey ??= new(1, 0x77);
            return s;
        }
        catch { return new FilterSettings(); }
    }

    public void Save(FilterSettings s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(
                s, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
