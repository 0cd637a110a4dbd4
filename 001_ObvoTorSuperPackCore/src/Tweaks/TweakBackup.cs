using System.Text.Json.Serialization;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// Uma variação SALVA de ajustes: as Ids dela e as Ids que de fato mudaram quando foi usada.
/// Guarda Id, não o ajuste: o catálogo evolui e a variação é só a referência.
public sealed class TweakPreset
{
    public string Name { get; set; } = "";
    public List<string> Ids { get; set; } = new();
    /// Ids que mudaram de fato no último uso.
    public List<string> Applied { get; set; } = new();
    [JsonIgnore] public bool BuiltIn { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

/// O rascunho da seleção e as <b>variações salvas</b>, guardados juntos.
public sealed class TweakPresetData
{
    public List<string> Draft { get; set; } = new();
    public string DraftName { get; set; } = "";
    public List<TweakPreset> Presets { get; set; } = new();
}

/// Resultado da leitura de uma variação importada.
public sealed class PresetImport
{
    public TweakPreset? Preset { get; init; }
    /// Erro para mostrar.
    public string? Error { get; init; }
    /// Ids que NÃO existem neste catálogo (mudou entre versões do SuperPack). As
    /// reconhecidas seguem: o técnico decide, em vez de perder tudo.
    public List<string> Unknown { get; init; } = new();
}

/// Plano de aplicar uma variação, calculado sem mudar registro nenhum, para mostrar antes de aplicar.
/// Aplicar só soma ao que já está ligado, não desliga nada.
public sealed class PresetPlan
{
    public List<SystemTweak> TurnOn { get; } = new();     // ligam agora
    public List<SystemTweak> AlreadyOn { get; } = new();  // já estão ligados (aplicar não desliga nada)
    public List<(SystemTweak, string)> Blocked { get; } = new();    // o Windows se recusa a mudar neste PC: fica de fora, com o motivo
    public List<string> Unknown { get; } = new();         // Ids desta variação que não existem mais no catálogo
    public IEnumerable<SystemTweak> WithWarning => TurnOn.Where(t => t.Risk != TweakRisk.Safe);
    /// Algum ajuste de risco perigoso entre os que ligam agora.
    public bool HasDanger => TurnOn.Any(t => t.Risk == TweakRisk.Danger);
}
