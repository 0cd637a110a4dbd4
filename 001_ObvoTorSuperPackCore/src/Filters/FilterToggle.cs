using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Filters;

/// <summary>
/// O atalho "liga os filtros": o jogo que estiver rodando manda. Sem jogo,
/// o rascunho da aba; sem rascunho, o filtro escolhido; sem nada, Competitivo -- a tecla sempre faz algo.
/// </summary>
public static class FilterToggle
{
    public static bool Run(FilterEngine engine, FilterSettings settings, GameEntry? playing, out FilterReport report)
    {
        // The key toggles: when anything is active, including a user filter, it resets; returns
        // false for off.
        if (engine.Active) { report = engine.Reset(); return false; }
        var f = (playing != null ? GameFilterWatcher.Resolve(playing, settings) : null)
             ?? (settings.Draft is { IsNeutral: false } d ? d : null)
             ?? (FilterPresets.Find(settings.GameFilter, settings.Custom) is { IsNeutral: false } g ? g : null)
             ?? FilterPresets.Find("Competitivo", null);
        report = engine.Apply(f!);
        // Can be false when no monitor accepted the filter.
        return engine.Active;
    }
}
