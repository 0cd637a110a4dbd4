/*
 * Holds a fixed list of game tweaks, each found by its string Id. Most entries are RegistryTweak
 * objects whose Settings delegate builds the registry values for a given GameEntry, and one is a
 * CpuPriorityTweak. ForType turns a GameType preset into an ordered list of Ids and resolves each
 * one through ById, so every Id named in a preset must exist in All. The Global entries ignore the
 * game argument, while the gpu entry uses the game's ExePath as the registry value name. Nothing
 * here changes after type initialization builds All.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Catálogo dos tweaks de jogo.</summary>
public static class GameTweakCatalog
{
    // SystemProfile (MMCSS/Responsiveness) é global do Windows e não suporta HKCU.
    private const string Mmcss = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    /// <summary>
    /// Matches the shape of a Settings delegate and returns an empty list of registry values for
    /// any game.
    /// </summary>
    private static IReadOnlyList<RegSetting> None(GameEntry _) => Array.Empty<RegSetting>();

    /// <summary>
    /// Each Id shown here is distinct, and that matters because ById takes the first match. The
    /// group ties to presets only through ForType, whose arrays set the order in which the engine
    /// applies tweaks. The extra lambda on responsiveness accepts any current value of 10 or less:
    /// 5 passes, while 20 or a missing value (null) fails. The gpu lambda accepts any string that
    /// contains GpuPreference=2, in any case, so "gpupreference=2;" also passes. The values under
    /// Mmcss go to LocalMachine because of the global-only rule noted on that constant. The mouse
    /// entry is the only one that sets TouchesMouse.
    /// </summary>
    public static readonly IReadOnlyList<GameTweak> All = new GameTweak[]
    {
        // Global - sistema
        // HKCU, não HKLM: no Windows 11 o estado do Game DVR fica em HKCU.
        new RegistryTweak { Id = "dvr", Group = TweakGroup.Game, Scope = TweakScope.Global,
            Title = "Desativar a gravação em segundo plano",
            Description = "Desliga a captura automática da Barra de Jogos do Xbox, que consome CPU e GPU enquanto você joga.",
            Settings = _ => new[]
            {
                new RegSetting(RegHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", RegKind.DWord, 0),
                new RegSetting(RegHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", RegKind.DWord, 0),
            } },
        new RegistryTweak { Id = "mmcss-games", Group = TweakGroup.Game, Scope = TweakScope.Global,
            Title = "Prioridade de CPU e GPU para jogos",
            Description = "Dá prioridade alta às tarefas de jogo no agendador multimídia do Windows.",
            Settings = _ => new[]
            {
                new RegSetting(RegHive.LocalMachine, Mmcss + @"\Tasks\Games", "GPU Priority", RegKind.DWord, 8),
                new RegSetting(RegHive.LocalMachine, Mmcss + @"\Tasks\Games", "Priority", RegKind.DWord, 6),
                new RegSetting(RegHive.LocalMachine, Mmcss + @"\Tasks\Games", "Scheduling Category", RegKind.String, "High"),
                new RegSetting(RegHive.LocalMachine, Mmcss + @"\Tasks\Games", "SFIO Priority", RegKind.String, "High"),
            } },
        new RegistryTweak { Id = "foreground", Group = TweakGroup.Game, Scope = TweakScope.Global,
            Title = "Prioridade de CPU para o programa em primeiro plano",
            Description = "O programa que está na tela recebe fatias de CPU maiores que os programas de fundo.",
            Settings = _ => new[] { new RegSetting(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", RegKind.DWord, 0x26) } },
        new RegistryTweak { Id = "responsiveness", Group = TweakGroup.Game, Scope = TweakScope.Global,
            Title = "Menos tempo reservado a tarefas de fundo multimídia",
            Description = "Reduz a parte da CPU separada para tarefas de fundo (padrão do Windows: 20%).",
            Settings = _ => new[]
            {
                new RegSetting(RegHive.LocalMachine, Mmcss, "SystemResponsiveness", RegKind.DWord, 10,
                    v => v != null && Convert.ToInt64(v) <= 10),
            } },
        new RegistryTweak { Id = "mouse", Group = TweakGroup.Game, Scope = TweakScope.Global, TouchesMouse = true,
            Title = "Desligar a aceleração do mouse",
            Description = "O ponteiro anda sempre a mesma distância para o mesmo movimento da mão (mira consistente).",
            Settings = _ => new[]
            {
                new RegSetting(RegHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", RegKind.String, "0"),
                new RegSetting(RegHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", RegKind.String, "0"),
                new RegSetting(RegHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", RegKind.String, "0"),
            } },
        new RegistryTweak { Id = "input-sticky", Group = TweakGroup.Game, Scope = TweakScope.Global,
            Title = "Sem aviso de Teclas de Aderência",
            Description = "Apertar Shift cinco vezes no meio do jogo deixa de abrir aquela janela e minimizar o jogo.",
            Settings = _ => new[]
            {
                new RegSetting(RegHive.CurrentUser, @"Control Panel\Accessibility\StickyKeys", "Flags", RegKind.String, "506"),
                new RegSetting(RegHive.CurrentUser, @"Control Panel\Accessibility\ToggleKeys", "Flags", RegKind.String, "58"),
                new RegSetting(RegHive.CurrentUser, @"Control Panel\Accessibility\Keyboard Response", "Flags", RegKind.String, "122"),
            } },
        new RegistryTweak { Id = "input-gamebar", Group = TweakGroup.Game, Scope = TweakScope.Global,
            Title = "Botão Xbox do controle sem a Barra de Jogos",
            Description = "Apertar o botão Xbox do controle no meio da partida deixa de abrir a Barra de Jogos por cima do jogo.",
            Settings = _ => new[] { new RegSetting(RegHive.CurrentUser, @"Software\Microsoft\GameBar", "UseNexusForGameBarEnabled", RegKind.DWord, 0) } },
        new RegistryTweak { Id = "gpu", Group = TweakGroup.Game, Scope = TweakScope.PerGame,
            Title = "Placa de vídeo usada pelo jogo",
            Description = "Força este programa a usar a placa de vídeo de alto desempenho (importante em notebook com gráfico integrado).",
            Settings = g => new[]
            {
                new RegSetting(RegHive.CurrentUser, @"Software\Microsoft\DirectX\UserGpuPreferences", g.ExePath, RegKind.String, "GpuPreference=2;",
                    v => v is string s && s.Contains("GpuPreference=2", StringComparison.OrdinalIgnoreCase)),
            } },
        new CpuPriorityTweak { Id = "cpu-priority", Group = TweakGroup.Game, Scope = TweakScope.PerGame,
            Title = "Prioridade de CPU do jogo",
            Description = "O Windows abre este jogo sempre com prioridade \"Acima do normal\"." },
        new RegistryTweak { Id = "net-throttle", Group = TweakGroup.Network, Scope = TweakScope.Global,
            Title = "Remover o limite de pacotes do agendador multimídia",
            Description = "Tira o limite de pacotes de rede por milissegundo aplicado enquanto há áudio/vídeo tocando.",
            Settings = _ => new[] { new RegSetting(RegHive.LocalMachine, Mmcss, "NetworkThrottlingIndex", RegKind.DWord, 0xFFFFFFFFu) } },
    };

    /// <summary>
    /// Does a linear search with First, so an unknown Id throws InvalidOperationException instead
    /// of returning null. ForType and every engine method that takes an Id rely on it. So does
    /// Revert, which reads Ids stored in a game's AppliedTweaks, and any stored Id that is missing
    /// from All makes that call throw.
    /// </summary>
    public static GameTweak ById(string id) => All.First(t => t.Id == id);

    /// <summary>Tweaks aplicáveis a um tipo de jogo (preset).</summary>
    public static IReadOnlyList<GameTweak> ForType(GameType type) => (type switch
    {
        GameType.Competitive => new[] { "dvr", "mmcss-games", "foreground", "responsiveness", "mouse", "gpu", "cpu-priority", "net-throttle" },
        GameType.OpenWorld => new[] { "dvr", "mmcss-games", "foreground", "responsiveness", "gpu", "cpu-priority" },
        GameType.Racing => new[] { "dvr", "mmcss-games", "foreground", "mouse", "gpu", "cpu-priority" },
        GameType.Light => new[] { "dvr", "gpu" },
        _ => new[] { "gpu" }, // "Outro/genérico": só a placa de vídeo
    }).Select(ById).ToList();
}
