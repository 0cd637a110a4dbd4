using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Formatacao;

public sealed class FormatState
{
    public string Stage { get; set; } = "";     // stage dir do recovery recolhida com o wim — prova de que queimou
    public int DiskNumber { get; set; }
    public int HelperPartition { get; set; }
    public long HelperBytes { get; set; }
    public string HelperLetter { get; set; } = "";
    public string BcdGuid { get; set; } = "";   // GUID da entrada SOLRITRA — pra desfazer
    public string IsoPath { get; set; } = "";
    /// <summary>
    /// Zero means no size was recorded.
    /// </summary>
    public long OriginalCBytes { get; set; }    // tamanho que a C tinha antes de encolher — pra REDIMENSIONAR de volta
    public bool CShrunk { get; set; }           // se a gente encolheu a C (le o wim do BACKUP na propria C, em vez do helper)
    public string Firmware { get; set; } = "";  // "UEFI" | "CSM"
    public DateTime CreatedUtc { get; set; }
}

/// <summary>Diz o que o SuperPack botou no disco. O pulo do gato: some com o PROGRAMDATA,
/// mas sobra isto — formatar a C inteira inclui essa pasta, e sem ela é cego desfazer.
/// O helper de verdade se acha pelo marcador, aqui é só o do que foi criado. == SOLRITRA.FormatState do HTML.</summary>
public sealed class FormatStateStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public FormatStateStore(string? path = null) =>
        _path = path ?? Path.Combine(SolritraInfo.ProgramDataDir, "formatacao", "estado.json");

    public FormatState? Load()
    {
        lock (_gate)
        {
            // A missing, unreadable or malformed file all yield null, so callers cannot tell
            // "never prepared" from "record damaged".
            try { return File.Exists(_path) ? JsonSerializer.Deserialize<FormatState>(File.ReadAllText(_path)) : null; }
            catch { return null; }
        }
    }

    public void Save(FormatState s)
    {
        lock (_gate)
        {
            // Creates the formatacao folder first, since ProgramData may not yet have it; unlike
            // Load, failures here propagate.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public void Clear()
    {
        // Deleting an already-missing file is a no-op, and errors are swallowed.
        lock (_gate) { try { if (File.Exists(_path)) File.Delete(_path); } catch { } }
    }
}
