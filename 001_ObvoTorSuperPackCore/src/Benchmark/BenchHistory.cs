using System.Net.Http.Json;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Uma medição guardada no histórico, com o lado em que foi feita ("antes" ou "depois").</summary>
public sealed class BenchHistoryEntry
{
    public string Slot { get; set; } = "";
    public BenchSnapshot Snapshot { get; set; } = new();
    public string Id => Snapshot.Id;
}

/// <summary>Histórico de medições em history\benchmark-historico.json: cada medição uma vez, da mais nova para a mais velha.</summary>
public sealed class BenchHistoryStore
{
    public const int MaxEntries = 200;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private readonly object _gate = new();
    /// <summary>True when the last read of the file failed.</summary>
    private bool _loadFailed;
    public string Path { get; }

    public BenchHistoryStore(string? path = null) =>
        Path = path ?? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "history", "benchmark-historico.json");

    public static BenchSnapshot Clone(BenchSnapshot s) => JsonSerializer.Deserialize<BenchSnapshot>(JsonSerializer.Serialize(s, Json), Json)!;

    public List<BenchHistoryEntry> Load()
    {
        lock (_gate)
            try
            {
                _loadFailed = false;
                return File.Exists(Path)
                    ? (JsonSerializer.Deserialize<List<BenchHistoryEntry>>(File.ReadAllText(Path), Json) ?? new()).OrderByDescending(e => e.Snapshot.When).ToList()
                    : new();
            }
            catch (JsonException)
            {
                // A malformed file is copied aside first; if that fails, Upsert leaves the file alone.
                try { File.Copy(Path, Path + ".bak", true); } catch { _loadFailed = true; }
                return new();
            }
            catch { _loadFailed = true; return new(); }
    }

    private void Save(List<BenchHistoryEntry> all)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        File.WriteAllText(Path, JsonSerializer.Serialize(all.OrderByDescending(e => e.Snapshot.When).Take(MaxEntries).ToList(), Json));
    }

    /// <summary>Grava a medição (uma cópia), substituindo a de mesmo Id.</summary>
    public void Upsert(BenchSnapshot snap, string slot)
    {
        lock (_gate)
        {
            var all = Load();
            if (_loadFailed) return;
            all.RemoveAll(e => e.Id == snap.Id);
            all.Add(new BenchHistoryEntry { Slot = slot, Snapshot = Clone(snap) });
            Save(all);
        }
    }

    public bool Rename(string id, string label)
    {
        lock (_gate)
        {
            var all = Load();
            if (all.FirstOrDefault(e => e.Id == id) is not { } e) return false;
            e.Snapshot.Label = (label ?? "").Trim();
            Save(all);
            return true;
        }
    }

    public bool Delete(string id)
    {
        lock (_gate)
        {
            var all = Load();
            if (all.RemoveAll(e => e.Id == id) == 0) return false;
            Save(all);
            return true;
        }
    }
}

/// <summary>Cópia do histórico na nuvem, presa à chave da licença e ao PC.</summary>
public interface IBenchCloud
{
    Task<List<BenchHistoryEntry>> ListAsync(CancellationToken ct = default);
    Task UploadAsync(BenchHistoryEntry entry, CancellationToken ct = default);
}

public sealed class HttpBenchCloud : IBenchCloud
{
    private readonly string _baseUrl;
    private readonly Func<(string Key, string Machine)?> _credentials;
    private readonly HttpClient _http;

    public HttpBenchCloud(string baseUrl, Func<(string Key, string Machine)?> credentials, HttpClient? http = null)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _credentials = credentials;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    private (string Key, string Machine) Credentials() =>
        _credentials() ?? throw new InvalidOperationException("Ative a licença para guardar o histórico na nuvem.");

    public async Task<List<BenchHistoryEntry>> ListAsync(CancellationToken ct = default)
    {
        var (key, machineId) = Credentials();
        using var resp = await _http.PostAsJsonAsync(_baseUrl + "/bench/list", new { key, machineId }, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<BenchHistoryEntry>>(cancellationToken: ct).ConfigureAwait(false) ?? new();
    }

    public async Task UploadAsync(BenchHistoryEntry entry, CancellationToken ct = default)
    {
        var (key, machineId) = Credentials();
        using var resp = await _http.PostAsJsonAsync(_baseUrl + "/bench/upload", new { key, machineId, entry }, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
    }
}
