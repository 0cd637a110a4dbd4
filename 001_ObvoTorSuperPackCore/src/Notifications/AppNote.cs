using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoTor.SuperPack.Core.Notifications;

/// <summary>Uma notificação do SuperPack: aviso do sistema (SMART/disco), URGENTE de atualização,
/// nova versão, erro. Vai para o sininho da interface E fica salva para consulta depois.</summary>
public sealed class AppNote
{
    /// <summary>
    /// Id is a GUID with no hyphens; MarkRead finds notes by it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Local time is used both here and in the center's default clock, so ages and "ontem" compare
    /// like with like.
    /// </summary>
    public DateTime At { get; set; } = DateTime.Now;
    public NoteLevel Level { get; set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>Rótulo curto do botão no sininho (ex.: "Verificar" no alerta de disco). Vazio = sem botão.</summary>
    public string Action { get; set; } = "";
    public bool Read { get; set; }
}

/// <summary>Persistência das notificações em arquivo JSON (sobrevive ao fechar o SuperPack).
/// Caminho default já é por máquina; em teste é trocado à vontade.</summary>
public sealed class NotificationStore
{
    /// <summary>Caminho alternativo do arquivo de notificações. Null = pasta de histórico padrão.</summary>
    public static Func<string>? DefaultPathProvider;

    public string Path { get; }
    public NotificationStore(string? path = null)
        => Path = path ?? DefaultPathProvider?.Invoke() ?? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "history", "notificacoes.json");

    public List<AppNote> Load()
    {
        try
        {
            if (!File.Exists(Path)) return new();
            // A missing, empty or corrupt file yields an empty list instead of an error, so the
            // app still starts.
            return JsonSerializer.Deserialize<List<AppNote>>(File.ReadAllText(Path), Json) ?? new();
        }
        catch { return new(); }
    }

    public void Save(IEnumerable<AppNote> notes)
    {
        try
        {
            // Creates the history folder on first save; a relative Path is resolved against the
            // current directory.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            // The list is copied before serializing so the caller's collection is enumerated once.
            File.WriteAllText(Path, JsonSerializer.Serialize(notes.ToList(), Json));
        }
        catch { /* gravar histórico nunca derruba o app */ }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
