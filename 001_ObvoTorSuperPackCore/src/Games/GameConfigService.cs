using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Preset SOLRITRA FPS do Call of Duty: arquivos em Documentos\Call of Duty\players.</summary>
public static class GameConfigPresets
{
    /// <summary>Os arquivos de opções que o jogo lê (txt0/txt1 são o mesmo arquivo em duas cópias).</summary>
    private static readonly Regex Options = new(@"^(options\..*\.cst|s\.\d.*\.txt\d?)$", RegexOptions.IgnoreCase);

    public static string PlayersDir(ProfileEnv e) =>
        GameConfigService.PlayersDirProvider?.Invoke() ?? Path.Combine(e.Documents, "Call of Duty", "players");

    public static readonly GameProfile Cod = new()
    {
        Id = "cod",
        Title = "Call of Duty",
        Format = ConfigFormat.Cod,
        NameHints = ["call of duty"],
        ExeHints = ["cod", "cod22-cod", "cod23-cod", "cod24-cod", "BlackOps6", "BlackOpsColdWar", "ModernWarfare"],
        ExeRegex = @"^(cod\d*(-cod)?|blackops.*|modernwarfare.*|warzone.*)$",
        Note = "O jogo regrava o arquivo ao fechar: aplique com ele fechado.",
        Folder = PlayersDir,
        Find = e =>
        {
            var root = PlayersDir(e);
            if (!Directory.Exists(root)) return [];
            // A pasta players e as subpastas de conta; cada nome de arquivo (sem o dígito do fim) é um conjunto.
            return new[] { root }.Concat(Directory.GetDirectories(root))
                .SelectMany(d => Directory.GetFiles(d).Where(f => Options.IsMatch(Path.GetFileName(f))))
                .GroupBy(f => Path.Combine(Path.GetDirectoryName(f)!, Path.GetFileName(f).TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9')), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var newest = g.Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).First();
                    var dir = Path.GetDirectoryName(g.Key)!;
                    return new ConfigSet
                    {
                        Name = Path.GetFileName(g.Key).TrimEnd('.') + (dir.Equals(root, StringComparison.OrdinalIgnoreCase) ? "" : " (conta " + Path.GetFileName(dir) + ")"),
                        Files = g.ToList(), Primary = newest.FullName, LastWrite = newest.LastWriteTime,
                    };
                }).ToList();
        },
        Groups =
        [
            new ConfigGroup
            {
                Id = "gfx", Title = "Menos carga gráfica",
                Description = "Sombras, partículas, reflexos, oclusão de ambiente e volumétricos no baixo: o que mais pesa na placa de vídeo.",
                Changes =
                [
                    new GameConfigChange("ShadowQuality", "Low", "Qualidade das sombras"),
                    new GameConfigChange("ScreenSpaceShadowQuality", "Off", "Sombras de espaço de tela"),
                    new GameConfigChange("ParticleQuality", "Low", "Qualidade das partículas"),
                    new GameConfigChange("SSRQuality", "Off", "Reflexos de espaço de tela"),
                    new GameConfigChange("AmbientOcclusion", "Off", "Oclusão de ambiente"),
                    new GameConfigChange("VolumetricQuality", "Low", "Qualidade volumétrica"),
                ],
            },
            new ConfigGroup
            {
                Id = "efeitos", Title = "Sem efeitos de câmera",
                Description = "Desfoque de movimento, profundidade de campo e granulado desligados: imagem mais limpa e um pouco mais de FPS.",
                Changes =
                [
                    new GameConfigChange("WorldMotionBlur", "false", "Desfoque de movimento do mundo"),
                    new GameConfigChange("WeaponMotionBlur", "false", "Desfoque de movimento da arma"),
                    new GameConfigChange("DepthOfField", "false", "Profundidade de campo"),
                    new GameConfigChange("FilmGrain", "0", "Granulado de filme"),
                ],
            },
            new ConfigGroup
            {
                Id = "latencia", Title = "Menos atraso", DefaultOn = false,
                Description = "NVIDIA Reflex ligado e V-Sync desligado, para a imagem responder mais rápido ao mouse.",
                Changes =
                [
                    new GameConfigChange("NvidiaReflex", "Enabled", "NVIDIA Reflex"),
                    new GameConfigChange("VSync", "false", "Sincronização vertical (V-Sync)"),
                ],
            },
        ],
    };

    public static bool AppliesTo(GameEntry? game) => Cod.AppliesTo(game);
}

/// <summary>O preset do Call of Duty; as pastas vêm dos provedores (o PresetHelper troca pelos argumentos).</summary>
public sealed class GameConfigService : IGamePresetService
{
    public static Func<string>? PlayersDirProvider;
    public static Func<string>? BackupDirProvider;

    private readonly ProfileConfigService _p;

    public GameConfigService(ProfileEnv? env = null, IProcessControl? procs = null) =>
        _p = new ProfileConfigService(GameConfigPresets.Cod, env, BackupDirProvider?.Invoke(), procs);

    public string GameTitle => _p.GameTitle;
    public IReadOnlyList<ConfigGroup> Groups => _p.Groups;
    public string FolderToOpen => _p.FolderToOpen;
    public string Note => _p.Note;
    public string MissingHint => _p.MissingHint;
    public IReadOnlyList<ConfigSet> Discover() => _p.Discover();
    public bool GameRunning() => _p.GameRunning();
    public List<PlannedChange> Plan(ConfigSet set, IEnumerable<ConfigGroup> groups) => _p.Plan(set, groups);
    public bool CanUndo(ConfigSet set) => _p.CanUndo(set);
    public ApplyReport Apply(ConfigSet set, IEnumerable<ConfigGroup> groups) => _p.Apply(set, groups);
    public ApplyReport Undo(ConfigSet set) => _p.Undo(set);
}
