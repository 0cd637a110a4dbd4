using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// O que os ajustes por comando guardam para desfazer (valor de antes, o que foi mexido), em
/// backups/comandos.json. Texto por chave; o arquivo é lido e gravado a cada uso.
/// </summary>
public sealed class CommandStateStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public CommandStateStore(string? path = null) =>
        _path = path ?? Path.Combine(SolritraInfo.ProgramDataDir, "backups", "comandos.json");

    private Dictionary<string, string> Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    private void Change(Action<Dictionary<string, string>> edit)
    {
        lock (_gate)
        {
            // Read without Load's fallback: a file that can't be read now throws here, before the
            // command acts, instead of being overwritten with this one change. A malformed file is
            // copied aside first.
            Dictionary<string, string> d;
            try { d = File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new() : new(); }
            catch (JsonException) { File.Copy(_path, _path + ".bak", true); d = new(); }
            edit(d);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public bool Has(string key) { lock (_gate) return Load().ContainsKey(key); }

    public string? Get(string key) { lock (_gate) return Load().TryGetValue(key, out var v) ? v : null; }

    public void Set(string key, string value) => Change(d => d[key] = value);

    /// <summary>Guarda só a primeira vez: aplicar de novo não troca o original pelo valor já mudado.</summary>
    public void Remember(string key, string value) => Change(d => { if (!d.ContainsKey(key)) d[key] = value; });

    public void Remove(string key) => Change(d => d.Remove(key));

    /// <summary>Cópia das entradas cujo nome começa com o prefixo (pode remover enquanto percorre).</summary>
    public List<KeyValuePair<string, string>> WithPrefix(string prefix)
    {
        lock (_gate) return Load().Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal)).ToList();
    }
}
