using System.Text.Json.Serialization;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Tipo do item da biblioteca: preset de jogo (escolhe os tweaks) ou algo que não é um .exe de jogo.</summary>
public enum GameType { Other, Competitive, OpenWorld, Racing, Light, Program, GameUrl, Link = GameUrl }

/// <summary>Um jogo da biblioteca, como fica guardado no library.json.</summary>
public sealed class GameEntry
{
    /// <summary>Caminho do .exe em minúsculas: o mesmo jogo achado de novo tem o mesmo id.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ExePath { get; set; } = "";
    /// <summary>Onde foi achado: "Steam", "Epic", "GOG", "Manual", "Detectado"...</summary>
    public string Source { get; set; } = "";
    public string? SteamAppId { get; set; }
    /// <summary>URI do launcher (steam://...), usada no lugar do .exe para iniciar.</summary>
    public string? LaunchUri { get; set; }
    public GameType Type { get; set; }
    public bool Favorite { get; set; }
    /// <summary>Ids dos tweaks de jogo aplicados (GameTweakEngine).</summary>
    public List<string> AppliedTweaks { get; set; } = [];
    public bool NoCpu0 { get; set; }
    public bool SingleCcd { get; set; }
    public bool NoSmt { get; set; }
    public bool NoFso { get; set; }
    /// <summary>Perfil de resposta (InputProfile) guardado como inteiro.</summary>
    public int InputMode { get; set; }

    [JsonIgnore] public bool IsOptimized => AppliedTweaks.Count > 0;
    /// <summary>Quantos ajustes de CPU deste jogo estão ligados.</summary>
    [JsonIgnore] public int SpecificCount => (NoCpu0 ? 1 : 0) + (SingleCcd ? 1 : 0) + (NoSmt ? 1 : 0);
    [JsonIgnore] public string SourceText => Source switch
    {
        "" => "PC",
        "Manual" => "Adicionado por você",
        _ => Source,
    };

    public static GameEntry Create(string name, string exePath, string source, string? steamAppId = null, string? launchUri = null) => new()
    {
        Id = exePath.ToLowerInvariant(),
        Name = name,
        ExePath = exePath,
        Source = source,
        SteamAppId = steamAppId,
        LaunchUri = launchUri,
    };
}
