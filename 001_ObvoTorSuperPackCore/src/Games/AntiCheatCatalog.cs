/*
 * Detects which kernel-mode anti-cheats a game probably uses, from three sources: running process
 * names checked against WithGame, the game's exe file name checked against Games and the EA regex,
 * and the entries beside the exe checked against InGameFolder. Detect collects results through a
 * local add helper that drops overlapping names. Join formats the list for display. ProcessNames
 * is the flat, deduplicated list of processes worth watching.
 */
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>
/// Deteta se um jogo multiplayer tem um anti-cheat kernel-mode, e qual.
/// So deteta e avisa; nunca desativa um anti-cheat.
/// </summary>
public static class AntiCheatCatalog
{
    private static readonly (string name, string[] procs)[] WithGame =
    {
        ("Easy Anti-Cheat", new[] { "easyanticheat.exe", "easyanticheat_eos.exe", "easyanticheat_launcher.exe", "eac_launcher.exe" }),
        ("BattlEye", new[] { "beservice.exe", "beservice_x64.exe", "battleyelauncher.exe" }),
        ("EA Javelin Anticheat", new[] { "eaanticheat.gameservice.exe", "eaanticheat.gameservicelauncher.exe" }),
        ("Anti-Cheat Expert (Tencent)", new[] { "sguard64.exe", "sguardsvc64.exe", "ace-service.exe" }),
        ("XIGNCODE3", new[] { "xigncode.exe", "xxd.exe" }),
        ("PunkBuster", new[] { "pnkbstra.exe", "pnkbstrb.exe" }),
    };

    // Processos a observar em segundo plano.
    public static IReadOnlyList<string> ProcessNames { get; } = WithGame
        .SelectMany(w => w.procs)
        .Concat(new[] { "vgc.exe", "vgtray.exe", "faceitservice.exe", "faceit.exe" })
        .Distinct()
        .ToList();

    private static readonly (string exe, string name)[] Games =
    {
        ("valorant-win64-shipping.exe", "Vanguard (Riot)"),
        ("valorant.exe", "Vanguard (Riot)"),
        ("league of legends.exe", "Vanguard (Riot)"),
        ("leagueclient.exe", "Vanguard (Riot)"),
        ("cod.exe", "Ricochet (Call of Duty)"),
        ("modernwarfare.exe", "Ricochet (Call of Duty)"),
        ("blackopscoldwar.exe", "Ricochet (Call of Duty)"),
        ("fortniteclient-win64-shipping.exe", "Easy Anti-Cheat / BattlEye"),
        ("tslgame.exe", "BattlEye"),
        ("r5apex.exe", "Easy Anti-Cheat"),
        ("r5apex_dx12.exe", "Easy Anti-Cheat"),
        ("rainbowsix.exe", "BattlEye"),
        ("rainbowsix_vulkan.exe", "BattlEye"),
    };

    /// <summary>
    /// Matches lowercased names such as "fc24.exe", "bf2042.exe" or "battlefield 6.exe".
    /// </summary>
    private static readonly Regex EaJavelinExe = new(@"^(fc\d{2}|bf\d{4}|battlefield ?\d+)\.exe$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly (string name, string[] files)[] InGameFolder =
    {
        ("Easy Anti-Cheat", new[] { "easyanticheat", "easyanticheat_eos", "easyanticheat_setup.exe", "easyanticheat_eos_setup.exe" }),
        ("BattlEye", new[] { "battleye", "beclient_x64.dll", "beclient.dll" }),
        ("EA Javelin Anticheat", new[] { "eaanticheat.cfg", "eaanticheat.gameservicelauncher.exe" }),
        ("XIGNCODE3", new[] { "xigncode", "xigncode3" }),
    };

    /// <summary>
    /// The table entries are lowercase with ".exe", and running.Contains uses the set's own
    /// comparer, so running should hold names in that same form to match.
    /// </summary>
    public static IReadOnlyList<string> Detect(ISet<string>? running, string? gameExe)
    {
        var found = new List<string>();

        void add(string a)
        {
            // The overlap check runs both ways and the process scan comes first. If Easy
            // Anti-Cheat is running, Fortnite's later "Easy Anti-Cheat / BattlEye" is skipped
            // because it contains that name. If the combined name came first, a later "BattlEye"
            // would be skipped instead.
            if (!found.Any(f => f.Contains(a, StringComparison.OrdinalIgnoreCase) || a.Contains(f, StringComparison.OrdinalIgnoreCase)))
                found.Add(a);
        }

        if (running != null)
            foreach (var (name, procs) in WithGame)
                if (procs.Any(running.Contains)) add(name);

        if (!string.IsNullOrEmpty(gameExe))
        {
            var exe = Path.GetFileName(gameExe).ToLowerInvariant();
            foreach (var (e, n) in Games)
                if (exe == e) add(n);

            if (EaJavelinExe.IsMatch(exe)) add("EA Javelin Anticheat");

            // The folder is scanned only for a rooted path, so a bare file name never probes the
            // working directory.
            if (System.IO.Path.IsPathRooted(gameExe))
                foreach (var name in FromFolder(Path.GetDirectoryName(gameExe)))
                    add(name);
        }

        return found;
    }

    private static IEnumerable<string> FromFolder(string? dir)
    {
        var found = new List<string>();
        if (string.IsNullOrEmpty(dir)) return found;
        // Any I/O or permission error here is swallowed and yields an empty list.
        try
        {
            if (!Directory.Exists(dir)) return found;
            // Both files and subfolders are collected, lowercased to match the table entries.
            var entries = new HashSet<string>(Directory.EnumerateFileSystemEntries(dir).Select(p => Path.GetFileName(p).ToLowerInvariant()));
            foreach (var (name, files) in InGameFolder)
                if (files.Any(entries.Contains)) found.Add(name);
        }
        catch { }
        return found;
    }

    /// <summary>
    /// For example, ["BattlEye", "XIGNCODE3"] gives "BattlEye e XIGNCODE3", and an empty list gives
    /// an empty string.
    /// </summary>
    public static string Join(IReadOnlyList<string> names) => string.Join(" e ", names);
}
