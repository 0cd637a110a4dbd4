/*
 * Turns start with Windows on and off through schtasks.exe, by querying, creating or deleting one
 * logon task that runs the executable (by default the entry assembly's location) at the highest
 * run level. Every call goes through Run, which captures stdout and stderr and returns the exit
 * code, or -1 if the process is still running 15 seconds after its output closes.
 */
using System.Diagnostics;

namespace ObvoTor.SuperPack.Core.Settings;

/// <summary>Início com o Windows por uma tarefa agendada no logon (com privilégio elevado, sem o aviso do UAC).</summary>
public sealed class TaskSchedulerAutostart : IAutostart
{
    public const string TaskName = "SuperPack Ultimate";

    private readonly string _exe;

    public TaskSchedulerAutostart(string? exePath = null) =>
        _exe = exePath ?? System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "";

    public bool IsEnabled()
    {
        try { return Run("/Query /TN \"" + TaskName + "\"", out _) == 0; }
        catch { return false; }
    }

    /// <summary>
    /// The path sits in escaped quotes so a path with spaces stays one /TR value; /F replaces any
    /// existing task of the same name.
    /// </summary>
    public bool Enable(out string error) =>
        Try("/Create /TN \"" + TaskName + "\" /TR \"\\\"" + _exe + "\\\"\" /SC ONLOGON /RL HIGHEST /F", out error);

    public bool Disable(out string error) => Try("/Delete /TN \"" + TaskName + "\" /F", out error);

    private static bool Try(string args, out string error)
    {
        try
        {
            var code = Run(args, out var output);
            error = code == 0 ? "" : (output.Length > 0 ? output : "o agendador de tarefas recusou (código " + code + ")");
            return code == 0;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    private static int Run(string args, out string output)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("schtasks não abriu");
        // Stderr is read asynchronously while stdout is read to the end, so a full stderr pipe
        // cannot stall the child.
        var err = p.StandardError.ReadToEndAsync();
        output = (p.StandardOutput.ReadToEnd() + err.Result).Trim();
        if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return -1; }
        return p.ExitCode;
    }
}
