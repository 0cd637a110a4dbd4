/*
 * Keeps one benchmark session as indented JSON in a single file, by default under the program data
 * history folder. Load returns a new empty session when the file is missing, unreadable or holds
 * null. Save creates the folder first and drops any write error silently.
 */
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Benchmark;

public sealed class BenchStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Path { get; }

    public BenchStore(string? path = null)
    {
        Path = path ?? System.IO.Path.Combine(
            SolritraInfo.ProgramDataDir, "history", "benchmark.json");
    }

    public BenchSession Load()
    {
        try
        {
            if (!File.Exists(Path)) return new BenchSession();
            // A JSON literal null deserializes to null, so this fallback keeps callers from
            // getting null.
            return JsonSerializer.Deserialize<BenchSession>(File.ReadAllText(Path), Json) ?? new BenchSession();
        }
        catch
        {
            return new BenchSession();
        }
    }

    public void Save(BenchSession session)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            File.WriteAllText(Path, JsonSerializer.Serialize(session, Json));
        }
        catch
        {
        }
    }
}
