/*
 * Keeps AppSettings as indented JSON at one path. Load swallows every error, so a missing,
 * unreadable or invalid file, or a JSON null, yields a new defaults object.
 */
using System.IO;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Settings;

/// <summary>Guarda as preferências em JSON; arquivo ausente ou inválido dá os padrões.</summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Path { get; }

    public AppSettingsStore(string? path = null) =>
        Path = path ?? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "history", "preferencias.json");

    public AppSettings Load()
    {
        try { if (File.Exists(Path)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path), Json) ?? AppSettings.Defaults; }
        catch { }
        return AppSettings.Defaults;
    }

    public void Save(AppSettings settings)
    {
        // Unlike Load, Save catches nothing: a failure to create the folder or to write reaches
        // the caller.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, JsonSerializer.Serialize(settings, Json));
    }
}
