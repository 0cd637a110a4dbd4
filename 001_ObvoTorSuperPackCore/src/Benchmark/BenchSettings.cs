namespace ObvoTor.SuperPack.Core.Benchmark;

using System.Text.Json;

/// <summary>O que aparece no painel: o atalho, o canto, e quais linhas mostrar.</summary>
public sealed class BenchSettings
{
    /// <summary>A tecla (e o Ctrl, Alt, Shift junto dela) que começa uma sessão ou mede um teste.</summary>
    public HotKey StartHotKey { get; set; } = new(6, 121);

    /// <summary>O atalho que mostra e esconde o número de FPS na tela durante o jogo.</summary>
    public HotKey LiveHotKey { get; set; } = new(6, 122);

    public bool ShowCpu { get; set; } = true;

    public bool ShowGpu { get; set; } = true;

    public bool ShowRam { get; set; } = true;

    /// <summary>Mostra o nome do CPU e da placa de vídeo no painel.</summary>
    public bool ShowHardwareNames { get; set; } = true;

    public bool HotKeyMeasuresAfter { get; set; }

    public OverlayCorner Corner { get; set; }
}

public sealed class BenchSettingsStore
{
    public string Path { get; }

    public BenchSettingsStore(string? path = null)
    {
        Path = path ?? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "history", "benchmark-settings.json");
    }

    public BenchSettings Load()
    {
        try
        {
            if (!File.Exists(Path))
                return new();
            // Invalid or unreadable JSON falls to the catch below and yields defaults, so a
            // corrupt settings file never stops the panel from opening.
            var settings = JsonSerializer.Deserialize<BenchSettings>(File.ReadAllText(Path), Json) ?? new();
            // A JSON file with "null" for a hot key would leave the property null; these lines
            // restore a default so callers can rely on non-null keys.
            settings.StartHotKey ??= new();
            settings.LiveHotKey ??= new();
            return settings;
        }
        catch
        {
            return new();
        }
    }

    public void Save(BenchSettings settings)
    {
        try
        {
            // GetFullPath first so a bare file name still yields a directory; without it
            // GetDirectoryName could return empty and CreateDirectory would throw.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            // Write failures are swallowed: settings are lost for this run but the caller never
            // sees an exception.
            File.WriteAllText(Path, JsonSerializer.Serialize(settings, Json));
        }
        catch
        {
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
