/*
 * Applies a game configuration preset from the command line. It parses the arguments, optionally
 * points GameConfigService's static directory providers elsewhere, builds a service for the named
 * game and runs the preset. The result goes to the --result file if given, otherwise to a Windows
 * message box. Exit codes: 0 for applied or dry run, 1 for other outcomes or exceptions, 2 for bad
 * arguments or an unknown game.
 */
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.PresetHelper;

internal static class Program
{
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    private static string? Opt(string[] a, string name)
    {
        // Stops one short of the end so a[i + 1] exists. A flag given last returns null, and the
        // first match wins.
        for (var i = 0; i < a.Length - 1; i++)
            if (a[i] == name) return a[i + 1];
        return null;
    }

    private static int Main(string[] args)
    {
        // atalho: --result <arquivo>
        var resultFile = Opt(args, "--result");

        // Icons use Win32 message box flags: 0x10 error, 0x30 warning, 0x40 information.
        void Show(string text, uint icon)
        {
            if (resultFile is not null) File.WriteAllText(resultFile, text);
            else MessageBoxW(0, text, "SOLRITRA · Preset de jogo", icon);
        }


        var parsed = StandalonePreset.ParseArguments(args);
        if (parsed is null)
        {
            Show(StandalonePreset.Usage, 0x10);
            return 2;
        }
        var (name, preset) = parsed.Value;

        try
        {
            var players = Opt(args, "--players");
            var backups = Opt(args, "--backups");
            // The providers are set before the service is created and run.
            if (players is not null)
                GameConfigService.PlayersDirProvider = () => players;
            // Always replaced: without --backups, it uses
            // LocalApplicationData\SOLRITRA\game-config-backups.
            GameConfigService.BackupDirProvider = () => backups
                ?? System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SOLRITRA", "game-config-backups");

            var svc = TechGames.ServiceFactory(name);
            if (svc is null) { Show(StandalonePreset.Usage, 0x10); return 2; }

            var r = StandalonePreset.Run(svc, preset);
            var ok = r.Outcome is StandaloneOutcome.Applied or StandaloneOutcome.DryRun;
            Show(r.Message, ok ? 0x40u : 0x30u);
            return ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            Show("Não consegui aplicar: " + ex.Message, 0x10);
            return 1;
        }
    }
}
