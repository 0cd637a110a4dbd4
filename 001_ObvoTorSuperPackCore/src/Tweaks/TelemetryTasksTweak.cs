using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Scheduled tasks that upload diagnostic data and telemetry, disabled while
/// the switch is on and enabled again only the ones it disabled (those that
/// already were off stay off). Only the paths the Windows image ships with,
/// each looked up through <c>Get-ScheduledTask -ErrorAction SilentlyContinue</c>
/// — one PowerShell call lists the ones that are still active.
/// </summary>
public sealed class TelemetryTasksTweak : CommandTweak
{
    private const string Key = "tasks.names";
    /// <summary>
    /// PowerShell fragment that splits $x at its last '\': $p keeps the trailing slash, e.g.
    /// "\A\B\Task" gives $p "\A\B\" and $n "Task".
    /// </summary>
    private const string Split = "$i = $x.LastIndexOf('\\'); $p = $x.Substring(0, $i + 1); $n = $x.Substring($i + 1); ";

    public static readonly string[] Tasks =
    [
        @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser",
        @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser Exp",
        @"\Microsoft\Windows\Application Experience\ProgramDataUpdater",
        @"\Microsoft\Windows\Application Experience\StartupAppTask",
        @"\Microsoft\Windows\Application Experience\PcaPatchDbTask",
        @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator",
        @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip",
        @"\Microsoft\Windows\Customer Experience Improvement Program\KernelCeipTask",
        @"\Microsoft\Windows\DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector"
    ];

    /// <summary>Names of the <see cref="Tasks"/> that are active on this PC.</summary>
    private static List<string> Enabled(CommandContext c)
    {
        var names = string.Join(",", Tasks.Select(CommandContext.Q));
        // SilentlyContinue drops tasks missing from this image; each active one prints
        // "path|State".
        var o = c.Ps($"foreach ($x in @({names})) {{ {Split}Get-ScheduledTask -TaskPath $p -TaskName $n -ErrorAction SilentlyContinue | Where-Object {{ $_.State -ne 'Disabled' }} | ForEach-Object {{ $x + '|' + $_.State }} }}", 60000);
        // Only lines that start with '\' and contain '|' are kept, which filters out stray output.
        return o.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(l => l.StartsWith("\\") && l.Contains('|')).Select(l => l.Split('|')[0]).ToList();
    }

    private static string Switch(IEnumerable<string> names, bool enable)
    {
        // The task path ends in the task name: split it before passing to the cmdlet.
        var list = string.Join(",", names.Select(CommandContext.Q));
        // ErrorAction Stop ends the loop at the first failure, so the remaining tasks are not
        // switched.
        return $"foreach ($x in @({list})) {{ {Split}" +
               (enable ? "Enable" : "Disable") + "-ScheduledTask -TaskPath $p -TaskName $n -ErrorAction Stop | Out-Null }";
    }

    public override TweakStatus Status(CommandContext c) => Enabled(c).Count == 0 ? TweakStatus.On : TweakStatus.Off;

    public override IReadOnlyList<string> Describe(CommandContext c)
    {
        var on = Enabled(c);
        var lines = new List<string>();
        if (on.Count == 0) { lines.Add("já está certo: nenhuma das tarefas de telemetria está ativa neste PC."); }
        else { lines.Add($"{on.Count} {(on.Count == 1 ? "tarefa ativa vai ser desabilitada:" : "tarefas ativas vão ser desabilitadas:")}"); lines.AddRange(on.Select(n => "      " + n)); }
        lines.Add("As tarefas não são apagadas. Ao desligar o ajuste, o SuperPack habilita de novo só as que ele desabilitou.");
        return lines;
    }

    public override bool CanRevert(CommandContext c) => c.State.Has(Key);

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var list = Enabled(c);
        if (list.Count == 0) { return; }
        var old = c.State.Get(Key) ?? "";
        // Names are merged with the earlier record before disabling, so repeated Applies keep the
        // whole set and a failed run can still be reverted.
        c.State.Set(Key, string.Join("\n", old.Split('\n', StringSplitOptions.RemoveEmptyEntries).Union(list)));
        var run = c.PsRun(Switch(list, false));
        if (run.ExitCode != 0) { r.Errors.Add("O Windows não deixou desabilitar: " + run.Output.Trim()); }
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var list = (c.State.Get(Key) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (list.Count > 0)
        {
            var run = c.PsRun(Switch(list, true));
            // On failure the record is kept so Revert can be tried again.
            if (run.ExitCode != 0) { r.Errors.Add("O Windows não deixou habilitar: " + run.Output.Trim()); return; }
        }
        c.State.Remove(Key);
    }
}
