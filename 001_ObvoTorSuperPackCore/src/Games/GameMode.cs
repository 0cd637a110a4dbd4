using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Perfil do Modo de Jogo: Normal = desligado.</summary>
public enum ModeProfile { Normal, GamingMode }

/// <summary>Programa que o Modo de Jogo sabe fechar (Exe sem ".exe", minúsculo).</summary>
public sealed record KnownApp(string Exe, string Label, bool Default);

public static class ModeProfiles
{
    public static readonly IReadOnlyList<KnownApp> Known =
    [
        new("onedrive", "OneDrive", true),
        new("ms-teams", "Microsoft Teams", true),
        new("teams", "Microsoft Teams (clássico)", true),
        new("skype", "Skype", true),
        new("googleupdate", "Atualizador do Google", true),
        new("adobearm", "Atualizador do Adobe Reader", true),
        new("acrotray", "Adobe Acrobat (bandeja)", true),
        new("ccleaner64", "CCleaner", true),
        new("spotify", "Spotify", false),
        new("discord", "Discord", false),
    ];

    /// <summary>Nunca fechados: Windows e lojas de jogos.</summary>
    public static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "dwm", "csrss", "winlogon", "wininit", "services", "lsass", "smss", "svchost", "system",
        "steam", "steamwebhelper", "epicgameslauncher", "battle.net", "eadesktop", "eaapp", "riotclientservices",
        "upc", "ubisoftconnect", "galaxyclient", "xboxapp", "gamingservices", "superpack ultimate",
    };

    public static List<string> DefaultApps() => Known.Where(k => k.Default).Select(k => k.Exe).ToList();
}

public sealed class GameModeConfig
{
    public ModeProfile Active { get; set; }
    /// <summary>Null = lista padrão (segue as mudanças do padrão).</summary>
    public List<string>? CloseApps { get; set; }
    [JsonIgnore] public IReadOnlyList<string> AppsToClose => CloseApps ?? ModeProfiles.DefaultApps();
}

/// <summary>Configuração do Modo de Jogo em JSON; sem arquivo (ou ilegível) = desligado.</summary>
public sealed class GameModeStore(string? path = null)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    public string Path { get; } = path ?? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "modo-jogo", "config.json");

    public GameModeConfig Load()
    {
        try { return File.Exists(Path) ? JsonSerializer.Deserialize<GameModeConfig>(File.ReadAllText(Path), Json) ?? new() : new(); }
        catch { return new(); }
    }

    public void Save(GameModeConfig cfg)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(cfg, Json));
        }
        catch { }
    }
}

/// <summary>Uma partida com o Modo de Jogo ativo: o que mudou, o que já estava certo e o que falhou.</summary>
public sealed class SessionEntry
{
    public string Game { get; set; } = "";
    public string Profile { get; set; } = "";
    public DateTime Start { get; set; }
    public DateTime? End { get; set; }
    public List<string> Applied { get; set; } = [];
    public List<string> AlreadyOk { get; set; } = [];
    public List<string> Errors { get; set; } = [];
    public string Note { get; set; } = "";
}

/// <summary>Relatórios das sessões (mais recente primeiro), guardando as 50 últimas.</summary>
public sealed class GameModeLog(string? path = null)
{
    public string Path { get; } = path ?? System.IO.Path.Combine(SolritraInfo.ProgramDataDir, "modo-jogo", "sessoes.json");

    public List<SessionEntry> Load()
    {
        try { return File.Exists(Path) ? JsonSerializer.Deserialize<List<SessionEntry>>(File.ReadAllText(Path)) ?? [] : []; }
        catch { return []; }
    }

    /// <summary>Grava a sessão: a mesma (pelo início e jogo) é trocada, uma nova entra no topo.</summary>
    public void Save(SessionEntry s)
    {
        var all = Load();
        all.RemoveAll(x => x.Start == s.Start && x.Game == s.Game);
        all.Insert(0, s);
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(all.Take(50).ToList()));
        }
        catch { }
    }
}
