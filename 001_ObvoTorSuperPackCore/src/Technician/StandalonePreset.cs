/*
 * Parses and runs the command line of the technician's desktop shortcut, which applies a game
 * preset without the main app. ParseArguments separates the game name and the comma- or
 * semicolon-separated group ids from the options. Run checks the groups against the game's preset
 * service and plans through TechGamePresets. It then simulates, refuses while the game is open, or
 * applies the preset, and reports the counts in a StandaloneResult.
 */
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>Resultado do PresetHelper: o desfecho e a mensagem para o usuário.</summary>
public sealed record StandaloneResult(StandaloneOutcome Outcome, string Message);

/// <summary>
/// O preset que o atalho do técnico aplica sem abrir o SuperPack:
/// <c>ObvoTor.PresetHelper.exe &lt;jogo&gt; &lt;grupos&gt; [--simular]</c>.
/// </summary>
public sealed class StandalonePreset
{
    /// <summary>Opções que levam um valor: não são posicionais.</summary>
    private static readonly string[] ValueOptions = ["--result", "--players", "--backups"];

    /// <summary>Ids dos grupos de ajustes escolhidos.</summary>
    public IReadOnlyList<string> Groups { get; init; } = [];
    /// <summary>Só mostra o que mudaria, sem gravar.</summary>
    public bool DryRun { get; init; }

    /// <summary>
    /// Built each time it is read. A game whose ServiceFactory returns null is listed with no
    /// groups.
    /// </summary>
    public static string Usage =>
        "Uso: ObvoTor.PresetHelper.exe <jogo> <grupos> [--simular] [--players PASTA] [--backups PASTA] [--result ARQUIVO]\n\n" +
        string.Join("\n", TechGames.All.Select(g => $"  {g.Id}  {g.Title}: grupos " +
            string.Join(", ", TechGames.ServiceFactory(g.Id)?.Groups.Select(x => x.Id) ?? []))) +
        "\n\nOs grupos vão separados por vírgula (ex.: cod gfx,efeitos). --simular mostra o que mudaria sem gravar.";

    /// <summary>Jogo e grupos dos argumentos; null quando falta um dos dois.</summary>
    public static (string Name, StandalonePreset Preset)? ParseArguments(string[] args)
    {
        var pos = new List<string>();
        var dry = false;
        for (var i = 0; i < args.Length; i++)
        {
            // An option that takes a value also skips the next argument, so in "cod --players X
            // gfx" the X is not read as a group list.
            if (ValueOptions.Contains(args[i])) i++;
            else if (args[i] is "--simular" or "--dry-run") dry = true;
            else if (!args[i].StartsWith("--")) pos.Add(args[i]);
        }
        // Every positional argument after the first is a group list, so "cod gfx,efeitos extra"
        // gives gfx, efeitos and extra. Blanks and duplicates are dropped; case is kept.
        var groups = pos.Skip(1).SelectMany(p => p.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
            .Select(g => g.Trim()).Where(g => g.Length > 0).Distinct().ToList();
        // The game name is lower-cased. With no game or no usable group, the result is null.
        return pos.Count == 0 || groups.Count == 0 ? null : (pos[0].ToLowerInvariant(), new StandalonePreset { Groups = groups, DryRun = dry });
    }

    public static StandaloneResult Run(IGamePresetService svc, StandalonePreset preset)
    {
        // Every requested group must exist for this game before anything is read or written.
        var unknown = preset.Groups.Where(g => svc.Groups.All(x => x.Id != g)).ToList();
        if (unknown.Count > 0)
            return new(StandaloneOutcome.Error, "Grupo desconhecido: " + string.Join(", ", unknown) + ". Os grupos de " + svc.GameTitle + " são: " + string.Join(", ", svc.Groups.Select(g => g.Id)) + ".");
        var tech = new TechGamePresets(svc);
        var plan = tech.Plan();
        if (!plan.Found) return new(StandaloneOutcome.NoFile, plan.MissingHint);
        var todo = preset.Groups.Sum(g => plan.ToDo.TryGetValue(g, out var n) ? n : 0);
        if (preset.DryRun)
            return new(StandaloneOutcome.DryRun, $"Simulação no {svc.GameTitle}: {todo} ajuste(s) mudariam em {plan.Sets} configuração(ões). Nada foi gravado.");
        // The open-game check comes after the dry run, so a simulation still works while the game
        // is open.
        if (svc.GameRunning())
            return new(StandaloneOutcome.GameRunning, "O " + svc.GameTitle + " está aberto. Feche o jogo e clique no atalho de novo.");
        var r = tech.Apply(preset.Groups);
        if (!r.Ok) return new(StandaloneOutcome.Error, string.Join(" ", r.Errors));
        // A Changed count of zero means every chosen setting already matched; this is reported as
        // AlreadyOk, not as an error.
        return r.Changed == 0
            ? new(StandaloneOutcome.AlreadyOk, $"Nada a mudar: o {svc.GameTitle} já estava com o preset ({r.AlreadyOk} ajuste(s) certos).")
            : new(StandaloneOutcome.Applied, $"Preset aplicado no {svc.GameTitle}: {r.Changed} ajuste(s) em {r.FilesWritten} arquivo(s), com backup. Abra o jogo e jogue.");
    }
}
