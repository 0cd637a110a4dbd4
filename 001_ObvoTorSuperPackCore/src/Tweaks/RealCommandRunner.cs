/*
 * Starts a program without a window and merges its stdout and stderr lines into one text, in the
 * order they arrive. The exit code is -1 when the start fails or the time runs out, and the last
 * flag is true only on timeout.
 */
using System.Diagnostics;
using System.Text;
using ObvoTor.SuperPack.Core.Boost;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>Runs a program hidden, collects stdout and stderr, and kills it when the time runs out.</summary>
public sealed class RealCommandRunner : ICommandRunner
{
    public CommandResult Run(string exe, string args, int timeoutMs = 60000)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var output = new StringBuilder();
        using var p = new Process { StartInfo = psi };
        // Both handlers run on other threads, so they append under the same lock.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        try { p.Start(); }
        catch (Exception ex) { return new CommandResult(-1, ex.Message, false); }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        if (!p.WaitForExit(timeoutMs))
        {
            try { p.Kill(); } catch { }
            lock (output) return new CommandResult(-1, output.ToString(), true);
        }
        // The wait without a limit lets the asynchronous readers deliver their last lines before
        // the text is read.
        p.WaitForExit();
        lock (output) return new CommandResult(p.ExitCode, output.ToString(), false);
    }
}
