using ObvoTor.SuperPack.Core.Benchmark;
using System.Text.Json;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>Definições do monitor de jogo: activar o overlay, a tecla de abrir/fechar, o registo automático,
/// o relatório no fim da sessão, sensores e latência. A tecla nunca fica fixa no código.</summary>
public sealed class GameMonitorSettings
{
    /// <summary>Overlay activo.</summary>
    public bool Overlay { get; set; } = true;
    /// <summary>Tecla que abre/fecha o painel — por defeito F8 (0x77), configurável.</summary>
    public HotKey ToggleKey { get; set; } = new(6, 0x77);
    /// <summary>Inicia/para o registo automaticamente.</summary>
    public bool AutoRecord { get; set; } = true;
    /// <summary>Tratamento automático da janela do jogo.</summary>
    public bool AutoWindow { get; set; } = true;
    /// <summary>Relatório no fim da sessão.</summary>
    public bool AutoReport { get; set; } = true;
    /// <summary>Leitura de sensores (temperaturas) enquanto o monitor está aberto.</summary>
    public bool Sensors { get; set; } = true;
    /// <summary>Mostra o bloco avançado de latência.</summary>
    public bool LatencyAdvanced { get; set; }
    /// <summary>Latência no overlay e no relatório.</summary>
    public bool Latency { get; set; } = true;
}

/// <summary>Guarda/carrega as definições do monitor num ficheiro JSON próprio.</summary>
public sealed class GameMonitorSettingsStore
{
    /// <summary>
    /// The same options serve reading and writing; indented output keeps the file editable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Consulted only when no path is passed; a null provider or a null result falls back to the
    /// ProgramData history file.
    /// </summary>
    public static Func<string?>? DefaultPathProvider;
    public string Path { get; }
    public GameMonitorSettingsStore(string? path = null)
        => Path = path ?? DefaultPathProvider?.Invoke() ?? System.IO.Path.Combine(ObvoTor.SuperPack.Core.SolritraInfo.ProgramDataDir, "history", "monitor-jogo.json");

    public GameMonitorSettings Load()
    {
        try
        {
            // A missing file gives all defaults and is not created here; only Save writes.
            if (!File.Exists(Path)) return new();
            // Properties absent from the JSON keep their initializer defaults; a file holding null
            // yields fresh defaults.
            var s = JsonSerializer.Deserialize<GameMonitorSettings>(File.ReadAllText(Path), Json) ?? new();
            // A JSON null key becomes HotKey's parameterless value, not the F8 default of the
            // initializer.
            s.ToggleKey ??= new();
            return s;
        }
        catch { return new(); } // definições inválidas não bloqueiam o monitor — caem no defeito seguro
    }

    public void Save(GameMonitorSettings s)
    {
        // GetFullPath first so a bare relative file name still yields a directory; CreateDirectory
        // is harmless when it exists.
        try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!); File.WriteAllText(Path, JsonSerializer.Serialize(s, Json)); }
        catch { /* sem disco de gravação, o monitor funciona na mesma com os defeitos */ }
    }
}
