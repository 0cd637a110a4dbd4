/*
 * Entry point that picks one of three modes from the arguments: a timer helper process, a
 * console-only payload preparation, or the single-instance WinForms shell. A second interactive
 * launch signals the running instance through a named event and exits. Preparation reports exit
 * codes: 0 ready, 1 failed, 2 pack missing.
 */
using System.Runtime.InteropServices;
using ObvoTor.SuperPack.App.Ui;
using ObvoTor.SuperPack.Core.Licensing;
using ObvoTor.SuperPack.Core.Payload;
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.App;

internal static class Program
{
    /// <summary>
    /// Lets a windowed executable write to the console of the terminal that started it; -1 means
    /// the parent process.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [STAThread]
    private static int Main(string[] args)
    {
        // Checked first, so the helper skips theme, mutex and crash-log setup.
        if (args.Any(a => a.Equals("--hold-timer", StringComparison.OrdinalIgnoreCase)))
            return TimerHelperProcess.Run();

        // Reading this member forces Theme to initialize before either the prepare or UI path.
        _ = Ui.Theme.Family;
        if (args.Any(a => a.Equals("--prepare", StringComparison.OrdinalIgnoreCase)
            || a.Equals("/prepare", StringComparison.OrdinalIgnoreCase)))
            return RunPrepare();

        // Disposed only when Main returns, so ownership lasts for the whole UI session; created is
        // false when another instance already holds it.
        using var single = new Mutex(true, @"Local\SuperPackUltimate.Single", out bool created);
        if (!created)
        {
            try
            {
                // Any failure, such as the event not existing yet, is ignored, and the second
                // instance exits anyway.
                EventWaitHandle.OpenExisting(@"Local\SuperPackUltimate.Show").Set();
            }
            catch { }
            return 0;
        }

        LicenseConfig.ApplyEnvironmentOverrides();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        CrashLog.Install();
        Application.Run(new AppShell());
        return 0;
    }

    private static int RunPrepare()
    {
        AttachConsole(-1);
        var pack = PayloadInstaller.LocatePack();
        if (pack == null)
        {
            Console.Error.WriteLine("Pacote SuperPack-Payload.rmspack não encontrado ao lado do executável.");
            return 2;
        }
        var installer = new PayloadInstaller();
        // Skips reinstalling when the work directory is ready and matches this pack.
        if (installer.CheckState() == PayloadState.Ready && installer.MatchesPack(pack))
        {
            Console.WriteLine($"Já preparado em {Core.SolritraInfo.WorkDir}");
            return 0;
        }
        try
        {
            var progress = new Progress<PayloadProgress>(p =>
            {
                // Prints only every hundredth item, and only when the total is known.
                if (p.Total > 0 && p.Current % 100 == 0)
                    Console.WriteLine($"{p.Phase} {p.Current}/{p.Total}");
            });
            installer.InstallAsync(pack, progress).GetAwaiter().GetResult();
            Console.WriteLine($"Preparado em {Core.SolritraInfo.WorkDir}");
            // Re-checks the state after install, so a run that completes without becoming ready
            // still returns 1.
            return installer.CheckState() == PayloadState.Ready && installer.MatchesPack(pack) ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Falha ao preparar: " + ex.Message);
            return 1;
        }
    }
}
