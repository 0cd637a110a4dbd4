namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Como a mudanca é aplicada.</summary>
public enum ConfigMode { Set, Append, Lower }

/// <summary>
/// Uma mudanca de configuracao de um jogo.
/// Set: defenir key=value, substituir se ja existe (a norma).
/// Append: acrescentar uma entrada ao fim de uma lista repetida com a mesma key.
/// </summary>
public sealed record GameConfigChange(string Key, string Value, string Label, ConfigMode Mode = ConfigMode.Set,
    int Index = 0, string Section = "");

/// <summary>Um grupo de mudancas, com titulo e descricao para a UI.</summary>
public sealed class ConfigGroup
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// True means the group starts selected unless set otherwise.
    /// </summary>
    public bool DefaultOn { get; init; } = true;
    public IReadOnlyList<GameConfigChange> Changes { get; init; } = Array.Empty<GameConfigChange>();
}
