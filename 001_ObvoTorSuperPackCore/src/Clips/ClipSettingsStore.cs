/*
 * Loads and saves ClipSettings as indented JSON, by default in a history folder under the program
 * data directory. Both directions pass through Normalized, so out-of-range values on disk come
 * back clamped. Read and write failures are swallowed.
 */
using System.IO;
using System.Text.Json;
using ObvoTor.SuperPack.Core.Boost;

namespace ObvoTor.SuperPack.Core.Clips;

public sealed class ClipSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Path { get; }

    public ClipSettingsStore(string? path = null) => Path = path ?? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "history", "clipes-config.json");

    public ClipSettings Load()
    {
        try { if (File.Exists(Path)) return (JsonSerializer.Deserialize<ClipSettings>(File.ReadAllText(Path), Json) ?? new ClipSettings()).Normalized(); }
        catch { }
        // A missing file, a failed read or a failed parse all give default settings.
        return new ClipSettings();
    }

    public void Save(ClipSettings settings)
    {
        try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!); File.WriteAllText(Path, JsonSerializer.Serialize(settings.Normalized(), Json)); }
        catch { }
    }
}
