/*
 * Records unhandled exceptions in a daily log file and, for UI-thread errors, shows a warning
 * dialog while the app keeps running. Install connects the WinForms, AppDomain and task-scheduler
 * error events, and every handler goes through Write, which serializes appends under one lock.
 */
using System.Text;

namespace ObvoTor.SuperPack.App;

public static class CrashLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Counts the error dialogs open at once, so at most three show together.
    /// </summary>
    private static int _dialogsShown;

    /// <summary>
    /// Diretório da trilha técnica. Quando definido, substitui a pasta "logs" padrão
    /// ao lado da pasta de trabalho.
    /// </summary>
    public static string? OverrideDirectory { get; set; }

    public static string LogDirectory => OverrideDirectory
        ?? Path.Combine(Core.SolritraInfo.WorkDir, "..", "logs");

    /// <summary>
    /// Read again on every access, so writes after midnight go to a new file named by the local
    /// date.
    /// </summary>
    public static string LogPath => Path.GetFullPath(Path.Combine(
        LogDirectory, $"erro-{DateTime.Now:yyyyMMdd}.log"));

    public static void Install()
    {
        // WinForms only accepts this before any window is created, so Install must run early.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => OnUiThreadError(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)!), "thread de fundo");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write(e.Exception, "tarefa sem tratamento");
            // Marks the task exception as observed once it has been logged.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Grava no LogPath do dia. Devolve o caminho efetivo do arquivo, ou null se a gravação falhar.
    /// </summary>
    public static string? Write(Exception ex, string origem)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                var sb = new StringBuilder();
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] v{Core.SolritraInfo.Version} · {origem}");
                sb.AppendLine(ex.ToString());
                sb.AppendLine(new string('-', 60));
                File.AppendAllText(LogPath, sb.ToString(), Encoding.UTF8);
                return LogPath;
            }
        }
        catch
        {
            // Any failure, such as a permission error, gives null, so logging never throws out of
            // an error handler.
            return null;
        }
    }

    private static void OnUiThreadError(Exception ex)
    {
        var logged = Write(ex, "interface");
        // With three dialogs open the count goes to 4, is undone, and the error is only logged.
        if (Interlocked.Increment(ref _dialogsShown) > 3)
        {
            Interlocked.Decrement(ref _dialogsShown);
            return;
        }
        try
        {
            // The log path is added to the message only if Write succeeded.
            var onde = logged is null ? "" : "\n\nO detalhe técnico foi salvo em:\n" + logged;
            MessageBox.Show(
                "Algo inesperado aconteceu nesta tela, mas o SuperPack continua aberto.\n\n" +
                ex.GetType().Name + ": " + ex.Message + onde + "\n\n" +
                "Se isso se repetir, envie esse arquivo para o suporte.",
                "SuperPack Ultimate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch { }
        finally { Interlocked.Decrement(ref _dialogsShown); }
    }
}
