/*
 * Defines a fixed catalogue of per-game profiles. Each profile says where a game keeps its
 * settings files, how to find every copy (one per account or a single file), which file format
 * they use, and one group of value changes meant to lower graphics load. The profiles are static
 * readonly fields gathered into All. For picks the first profile whose AppliesTo accepts a game
 * entry, so the order of All settles overlaps. Find delegates build ConfigSet values through Set
 * and OneFile, which yield nothing when a file is absent, while UeScalability turns tuples into
 * Lower changes that share the same trailing arguments.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Perfis por jogo: onde ficam as configurações e que trocas fazer para ganhar FPS.</summary>
public static class GameProfiles
{
    /// <summary>
    /// Valorant keeps one settings folder per account under Saved/Config, so Find returns one set
    /// per account rather than a single file. Folder returns that root even when it does not exist.
    /// ExeRegex is anchored at both ends, so the whole name must match; besides game names it also
    /// accepts anything starting with riotclient or "riot client", and exactly vgc.
    /// </summary>
    public static readonly GameProfile Valorant = new()
    {
        Id = "valorant",
        Title = "VALORANT",
        Format = ConfigFormat.Ini,
        NameHints = new[] { "valorant" },
        ExeHints = new[] { "VALORANT", "VALORANT-Win64-Shipping" },
        ExeRegex = @"^(valorant.*|riotclient.*|riot client.*|vgc)$",
        Note = "A Riot guarda as configurações na nuvem. Se o jogo voltar ao que era depois de abrir, aplique de novo com o Riot Client fechado.",
        Folder = e => Path.Combine(e.LocalAppData, "VALORANT", "Saved", "Config"),
        Find = e =>
        {
            string root = Path.Combine(e.LocalAppData, "VALORANT", "Saved", "Config");
            // Directory.GetDirectories throws when the directory is missing, so an absent install
            // becomes an empty result instead of an exception.
            if (!Directory.Exists(root)) return [];
            // A subdirectory counts only if it contains Windows/RiotUserSettings.ini, and any
            // other subdirectory is skipped. The set name is "conta " plus the subdirectory's own
            // name, so a folder named abc gives "conta abc".
            return Directory.GetDirectories(root)
                .Select(d => (dir: d, file: Path.Combine(d, "Windows", "RiotUserSettings.ini")))
                .Where(x => File.Exists(x.file))
                .Select(x => Set("conta " + Path.GetFileName(x.dir), x.file))
                .ToList();
        },
        Groups =
        [
            new ConfigGroup
            {
                // The five integer quality keys use Lower with target "0", while the three boolean
                // keys use Set with literal text values. DisableDistortion is set to "True" while
                // the other two booleans get "False", because its name states the off case.
                Id = "gfx",
                Title = "Menos carga gráfica",
                Description = "Qualidade de material, textura, detalhe e interface no mínimo; sem bloom, distorção, vinheta nem sombras. É o que o jogo oferece para ganhar FPS sem mudar a visão da partida.",
                DefaultOn = true,
                Changes =
                [
                    new GameConfigChange("EAresIntSettingName::MaterialQuality", "0", "Qualidade dos materiais", ConfigMode.Lower),
                    new GameConfigChange("EAresIntSettingName::TextureQuality", "0", "Qualidade das texturas", ConfigMode.Lower),
                    new GameConfigChange("EAresIntSettingName::DetailQuality", "0", "Qualidade dos detalhes", ConfigMode.Lower),
                    new GameConfigChange("EAresIntSettingName::UIQuality", "0", "Qualidade da interface", ConfigMode.Lower),
                    new GameConfigChange("EAresIntSettingName::BloomQuality", "0", "Qualidade do brilho (bloom)", ConfigMode.Lower),
                    new GameConfigChange("EAresBoolSettingName::DisableDistortion", "True", "Desligar a distorção", ConfigMode.Set),
                    new GameConfigChange("EAresBoolSettingName::VignetteEnabled", "False", "Vinheta nas bordas da tela", ConfigMode.Set),
                    new GameConfigChange("EAresBoolSettingName::ShadowsEnabled", "False", "Sombras", ConfigMode.Set),
                ],
            },
        ],
    };

    /// <summary>
    /// Fortnite has a single GameUserSettings.ini under WindowsClient, so OneFile yields one set or
    /// nothing. The regex also accepts the Epic launcher and web helper process names.
    /// </summary>
    public static readonly GameProfile Fortnite = new()
    {
        Id = "fortnite",
        Title = "Fortnite",
        Format = ConfigFormat.Ini,
        NameHints = new[] { "fortnite" },
        ExeHints = new[] { "FortniteClient-Win64-Shipping", "FortniteLauncher" },
        ExeRegex = @"^(fortnite.*|epicgameslauncher|epicwebhelper)$",
        Folder = e => Path.Combine(e.LocalAppData, "FortniteGame", "Saved", "Config", "WindowsClient"),
        Find = e => OneFile("conta Epic", Path.Combine(e.LocalAppData, "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini")),
        Groups =
        [
            new ConfigGroup
            {
                // Eleven sg.* entries built by UeScalability, all Lower, are followed by two Set
                // booleans. View distance targets 2, textures 1 and the rest 0. ToList
                // materializes the concatenation so the group holds a concrete list rather than a
                // lazy query.
                Id = "gfx",
                Title = "Menos carga gráfica",
                Description = "Sombras, iluminação global, reflexos, pós-processamento, efeitos, folhagem e antisserrilhado no mínimo; textura e distância de visão em médio. Sem desfoque de movimento nem Nanite.",
                DefaultOn = true,
                Changes = UeScalability("",
                        ("sg.ViewDistanceQuality", "2", "Distância de visão"),
                        ("sg.AntiAliasingQuality", "0", "Antisserrilhado"),
                        ("sg.ShadowQuality", "0", "Sombras"),
                        ("sg.GlobalIlluminationQuality", "0", "Iluminação global"),
                        ("sg.ReflectionQuality", "0", "Reflexos"),
                        ("sg.PostProcessQuality", "0", "Pós-processamento"),
                        ("sg.TextureQuality", "1", "Texturas"),
                        ("sg.EffectsQuality", "0", "Efeitos"),
                        ("sg.FoliageQuality", "0", "Folhagem"),
                        ("sg.ShadingQuality", "0", "Sombreamento"),
                        ("sg.LandscapeQuality", "0", "Terreno"))
                    .Concat(
                    [
                        new GameConfigChange("bMotionBlur", "False", "Desfoque de movimento", ConfigMode.Set),
                        new GameConfigChange("bUseNanite", "False", "Nanite (geometria detalhada)", ConfigMode.Set),
                    ])
                    .ToList(),
            },
        ],
    };

    /// <summary>
    /// PUBG's settings sit under TslGame/Saved/Config/WindowsNoEditor, and either "pubg" or
    /// "battlegrounds" serves as a name hint.
    /// </summary>
    public static readonly GameProfile Pubg = new()
    {
        Id = "pubg",
        Title = "PUBG",
        Format = ConfigFormat.Ini,
        NameHints = new[] { "pubg", "battlegrounds" },
        ExeHints = new[] { "TslGame" },
        ExeRegex = @"^(tslgame.*|pubg.*)$",
        Folder = e => Path.Combine(e.LocalAppData, "TslGame", "Saved", "Config", "WindowsNoEditor"),
        Find = e => OneFile("perfil local", Path.Combine(e.LocalAppData, "TslGame", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini")),
        Groups =
        [
            new ConfigGroup
            {
                // Only six scalability keys are listed, and ViewDistanceQuality is not among them,
                // matching the description. Anti-aliasing and textures target 1, and the others
                // target 0.
                Id = "gfx",
                Title = "Menos carga gráfica",
                Description = "Sombras, pós-processamento, efeitos e folhagem no mínimo; textura e antisserrilhado em baixo. A distância de visão não é mexida para você continuar enxergando de longe. Sem desfoque de movimento nem V-Sync.",
                DefaultOn = true,
                Changes = UeScalability("",
                        ("sg.AntiAliasingQuality", "1", "Antisserrilhado"),
                        ("sg.ShadowQuality", "0", "Sombras"),
                        ("sg.PostProcessQuality", "0", "Pós-processamento"),
                        ("sg.TextureQuality", "1", "Texturas"),
                        ("sg.EffectsQuality", "0", "Efeitos"),
                        ("sg.FoliageQuality", "0", "Folhagem"))
                    .Concat(
                    [
                        new GameConfigChange("bMotionBlur", "False", "Desfoque de movimento", ConfigMode.Set),
                        new GameConfigChange("bUseVSync", "False", "Sincronização vertical (V-Sync)", ConfigMode.Set),
                    ])
                    .ToList(),
            },
        ],
    };

    /// <summary>
    /// ARC Raiders' executable and settings folder both use the PioneerGame name. The regex branch
    /// arc.*shipping matches any name that starts with arc and ends with shipping.
    /// </summary>
    public static readonly GameProfile ArcRaiders = new()
    {
        Id = "arcraiders",
        Title = "ARC Raiders",
        Format = ConfigFormat.Ini,
        NameHints = new[] { "arc raiders", "arcraiders" },
        ExeHints = new[] { "PioneerGame", "ArcRaiders" },
        ExeRegex = @"^(pioneergame.*|arcraiders.*|arc.*shipping)$",
        Folder = e => Path.Combine(e.LocalAppData, "PioneerGame", "Saved", "Config", "WindowsClient"),
        Find = e => OneFile("perfil local", Path.Combine(e.LocalAppData, "PioneerGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini")),
        Groups =
        [
            new ConfigGroup
            {
                // The same eleven keys as Fortnite are used, but with higher targets: view
                // distance and textures 2, global illumination and reflections 0, everything else
                // 1. No DLSS or resolution key appears in the list.
                Id = "gfx",
                Title = "Menos carga gráfica",
                Description = "Todos os grupos de qualidade saem do máximo para médio ou baixo (sombras, iluminação global e reflexos no mínimo) e a distorção de lente é desligada. O DLSS e a resolução ficam como você deixou.",
                DefaultOn = true,
                Changes = UeScalability("",
                        ("sg.ViewDistanceQuality", "2", "Distância de visão"),
                        ("sg.AntiAliasingQuality", "1", "Antisserrilhado"),
                        ("sg.ShadowQuality", "1", "Sombras"),
                        ("sg.GlobalIlluminationQuality", "0", "Iluminação global"),
                        ("sg.ReflectionQuality", "0", "Reflexos"),
                        ("sg.PostProcessQuality", "1", "Pós-processamento"),
                        ("sg.TextureQuality", "2", "Texturas"),
                        ("sg.EffectsQuality", "1", "Efeitos"),
                        ("sg.FoliageQuality", "1", "Folhagem"),
                        ("sg.ShadingQuality", "1", "Sombreamento"),
                        ("sg.LandscapeQuality", "1", "Terreno"))
                    .Concat(
                    [
                        new GameConfigChange("LensDistortionEnabled", "False", "Distorção de lente", ConfigMode.Set),
                        new GameConfigChange("bUseVSync", "False", "Sincronização vertical (V-Sync)", ConfigMode.Set),
                    ])
                    .ToList(),
            },
        ],
    };

    /// <summary>
    /// CS2 uses the Valve key-values format. Folder returns the userdata path of the first Steam
    /// root where that folder exists, or an empty string, never null, when none does.
    /// </summary>
    public static readonly GameProfile Cs2 = new()
    {
        Id = "cs2",
        Title = "Counter-Strike 2",
        Format = ConfigFormat.ValveKeyValues,
        NameHints = new[] { "counter-strike", "counter strike", "cs2" },
        ExeHints = new[] { "cs2" },
        ExeRegex = @"^(cs2.*)$",
        Folder = e => e.SteamRoots.Select(r => Path.Combine(r, "userdata")).FirstOrDefault(Directory.Exists) ?? "",
        Find = e =>
        {
            // Results follow SteamRoots order and then the order of the directory listing inside
            // each userdata folder.
            var list = new List<ConfigSet>();
            foreach (string root in e.SteamRoots)
            {
                string ud = Path.Combine(root, "userdata");
                // Roots without a userdata folder are skipped, which avoids the exception
                // GetDirectories would throw for them.
                if (!Directory.Exists(ud)) continue;
                foreach (string dir in Directory.GetDirectories(ud))
                {
                    // Each subfolder of userdata is treated as one account, and the config sits at
                    // a fixed relative path below it.
                    string file = Path.Combine(dir, "730", "local", "cfg", "cs2_video.txt");
                    // Accounts lacking the file are skipped. The set name appends the account
                    // folder's name, for example "conta Steam 123" for a folder named 123.
                    if (File.Exists(file)) list.Add(Set("conta Steam " + Path.GetFileName(dir), file));
                }
            }
            return list;
        },
        Groups =
        [
            new ConfigGroup
            {
                // All eight keys carry the "setting." prefix and use Lower. Shadows target 1 and
                // the rest target 0. Here V-Sync is a Lower change to "0" rather than a Set to
                // "False" as in the INI profiles.
                Id = "gfx",
                Title = "Menos carga gráfica",
                Description = "Sombras em médio; texturas, partículas, oclusão de ambiente, shaders, MSAA e CMAA no mínimo; sem V-Sync. É o que os jogadores competitivos usam para ganhar FPS sem perder a leitura do mapa.",
                DefaultOn = true,
                Changes =
                [
                    new GameConfigChange("setting.videocfg_shadow_quality", "1", "Qualidade das sombras", ConfigMode.Lower),
                    new GameConfigChange("setting.videocfg_texture_detail", "0", "Detalhe das texturas", ConfigMode.Lower),
                    new GameConfigChange("setting.videocfg_particle_detail", "0", "Detalhe das partículas", ConfigMode.Lower),
                    new GameConfigChange("setting.videocfg_ao_detail", "0", "Oclusão de ambiente", ConfigMode.Lower),
                    new GameConfigChange("setting.shaderquality", "0", "Qualidade dos shaders", ConfigMode.Lower),
                    new GameConfigChange("setting.msaa_samples", "0", "Antisserrilhado MSAA", ConfigMode.Lower),
                    new GameConfigChange("setting.r_csgo_cmaa_enable", "0", "Antisserrilhado CMAA", ConfigMode.Lower),
                    new GameConfigChange("setting.mat_vsync", "0", "Sincronização vertical (V-Sync)", ConfigMode.Lower),
                ],
            },
        ],
    };

    /// <summary>
    /// Battlefield 6 stores an extension-less profile file under Documents, read as space-separated
    /// text, and only the multiplayer profile is looked for. In the regex, "ea ?desktop" matches
    /// the name with or without a space.
    /// </summary>
    public static readonly GameProfile Battlefield6 = new()
    {
        Id = "bf6",
        Title = "Battlefield 6",
        Format = ConfigFormat.SpaceSeparated,
        NameHints = new[] { "battlefield 6", "battlefield6" },
        ExeHints = new[] { "bf6", "bf6event" },
        ExeRegex = @"^(bf6.*|battlefield.*|ea ?desktop|eadesktop|eaapp.*)$",
        Folder = e => Path.Combine(e.Documents, "Battlefield 6", "settings"),
        Find = e => OneFile("perfil multijogador", Path.Combine(e.Documents, "Battlefield 6", "settings", "PROFSAVEbf6mp_profile")),
        Groups =
        [
            new ConfigGroup
            {
                // Fifteen GstRender keys, all Lower. Mesh, textures and sun shadows target 2.
                // Ambient occlusion, screen-space reflections, undergrowth, lens distortion and
                // transparent shadows target 0. The remaining seven target 1.
                Id = "gfx",
                Title = "Menos carga gráfica",
                Description = "Oclusão de ambiente, reflexos, sombras, efeitos, iluminação, terreno e vegetação no mínimo ou em médio; malha e textura em alto. Sem distorção de lente nem sombras de transparência.",
                DefaultOn = true,
                Changes =
                [
                    new GameConfigChange("GstRender.AmbientOcclusion", "0", "Oclusão de ambiente", ConfigMode.Lower),
                    new GameConfigChange("GstRender.EffectsQuality", "1", "Qualidade dos efeitos", ConfigMode.Lower),
                    new GameConfigChange("GstRender.LightingQuality", "1", "Qualidade da iluminação", ConfigMode.Lower),
                    new GameConfigChange("GstRender.LocalLightShadowQuality", "1", "Sombras das luzes locais", ConfigMode.Lower),
                    new GameConfigChange("GstRender.PostProcessQuality", "1", "Pós-processamento", ConfigMode.Lower),
                    new GameConfigChange("GstRender.ReflectionQuality", "1", "Qualidade dos reflexos", ConfigMode.Lower),
                    new GameConfigChange("GstRender.ScreenSpaceReflections", "0", "Reflexos em espaço de tela", ConfigMode.Lower),
                    new GameConfigChange("GstRender.ShadowQuality", "1", "Qualidade das sombras", ConfigMode.Lower),
                    new GameConfigChange("GstRender.SunShadowQuality", "2", "Sombras do sol", ConfigMode.Lower),
                    new GameConfigChange("GstRender.TerrainQuality", "1", "Qualidade do terreno", ConfigMode.Lower),
                    new GameConfigChange("GstRender.UndergrowthQuality", "0", "Vegetação rasteira", ConfigMode.Lower),
                    new GameConfigChange("GstRender.MeshQuality", "2", "Qualidade dos modelos 3D", ConfigMode.Lower),
                    new GameConfigChange("GstRender.TextureQuality", "2", "Qualidade das texturas", ConfigMode.Lower),
                    new GameConfigChange("GstRender.LensDistortion", "0", "Distorção de lente", ConfigMode.Lower),
                    new GameConfigChange("GstRender.TransparentShadows", "0", "Sombras de transparência", ConfigMode.Lower),
                ],
            },
        ],
    };

    /// <summary>
    /// Static fields are initialized in textual order, so All must stay below every profile field,
    /// or it would capture nulls. Its order differs from declaration order, and it is this order
    /// that For searches.
    /// </summary>
    public static readonly IReadOnlyList<GameProfile> All = [Valorant, Cs2, Fortnite, Pubg, ArcRaiders, Battlefield6];

    /// <summary>
    /// The first profile whose AppliesTo returns true wins, and the result is null when none
    /// applies.
    /// </summary>
    public static GameProfile? For(GameEntry game) => All.FirstOrDefault(p => p.AppliesTo(game));

    // --- helpers de montagem ---

    private static ConfigSet Set(string name, params string[] files)
    {
        // The most recently written file becomes Primary. OrderByDescending is stable, so on equal
        // times the earlier argument wins, and First throws if no file is passed. Every caller
        // here passes exactly one path that has already been checked to exist.
        var newest = files.Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).First();
        // Files keeps the paths exactly as passed, while Primary is the full path that FileInfo
        // reports.
        return new ConfigSet { Name = name, Files = files, Primary = newest.FullName, LastWrite = newest.LastWriteTime };
    }

    /// <summary>
    /// Wraps the single-file games: an existing file gives one set, and a missing file gives an
    /// empty sequence, so a game that is not installed contributes nothing.
    /// </summary>
    private static IEnumerable<ConfigSet> OneFile(string name, string path) =>
        File.Exists(path) ? [Set(name, path)] : [];

    /// <summary>
    /// Each tuple keeps its order and becomes a Lower change with the same two trailing arguments.
    /// For example, ("sg.ShadowQuality","0","Sombras") becomes new
    /// GameConfigChange("sg.ShadowQuality","0","Sombras",ConfigMode.Lower,0,"ScalabilityGroups").
    /// </summary>
    private static IEnumerable<GameConfigChange> UeScalability(string label, params (string key, string target, string what)[] groups) =>
        groups.Select(g => new GameConfigChange(g.key, g.target, g.what, ConfigMode.Lower, 0, "ScalabilityGroups"));
}
