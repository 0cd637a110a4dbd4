using ObvoTor.SuperPack.Core.Tweaks;

using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.Core.Discovery;

/// <summary>
/// Fixa o Explorador, o Chrome e o SOLRITRA Clean na barra de tarefas rodando o FixarTaskbar.ps1
/// da pasta de trabalho pelo PowerShell. Falha vira aviso no resumo, nunca exceção.
/// </summary>
public sealed class TaskbarPinner
{
    public sealed record Outcome(string? Warning);

    private readonly string _script;
    private readonly ICommandRunner _runner;

    public TaskbarPinner(string scriptPath, ICommandRunner? runner = null)
    {
        _script = scriptPath;
        _runner = runner ?? new RealCommandRunner();
    }

    public Outcome Run(Action<string> progress)
    {
        if (!File.Exists(_script))
            return new Outcome("Não achei o FixarTaskbar.ps1 na pasta de trabalho: a barra de tarefas ficou como estava.");
        progress("Arrumando a barra de tarefas…");
        try
        {
            var r = _runner.Run("powershell.exe", ScriptInstallSteps.TaskbarArguments(_script), 120000);
            return r.TimedOut || r.ExitCode != 0
                ? new Outcome("A barra de tarefas não foi arrumada (código " + r.ExitCode + ").")
                : new Outcome(null);
        }
        catch (Exception ex) { return new Outcome("A barra de tarefas não foi arrumada: " + ex.Message); }
    }
}
