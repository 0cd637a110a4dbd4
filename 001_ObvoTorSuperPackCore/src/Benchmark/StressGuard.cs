using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>
/// Refuses to load the machine while a known game is running.
/// </summary>
public static class StressGuard
{
    /// <summary>
    /// Matched against the whole process name without ".exe", case-insensitively; patterns ending
    /// in .* also cover suffixed builds.
    /// </summary>
    private static readonly Regex Games = new(
        @"^(cod\d*|blackops.*|modernwarfare.*|warzone.*|fc\d+.*|fifa\d*|r5apex.*|arcraiders.*|pioneergame|tslgame|cs2|valorant-win64-shipping|fortniteclient-win64-shipping|bf6.*|rocketleague|overwatch|apex.*legends|gta5|rdr2|cyberpunk2077|eldenring)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Name of the first detected game, or null when the machine is idle for load.</summary>
    public static string? RunningGame(IProcessControl procs)
    {
        try
        {
            foreach (var exe in procs.RunningExeNames())
            {
                // Strips only a trailing ".exe", so a name without it is tested as it stands.
                var name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;
                if (Games.IsMatch(name)) return name;
            }
        }
        catch { /* if we can't enumerate, don't block the user */ }
        return null;
    }
}
