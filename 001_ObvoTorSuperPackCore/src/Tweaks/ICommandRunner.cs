namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Runs an external command, so it can be faked in tests.
/// </summary>
public interface ICommandRunner
{
    /// <summary>
    /// The default timeout is 60000 ms, one minute.
    /// </summary>
    Boost.CommandResult Run(string exe, string args, int timeoutMs = 60000);
}

/// <summary>
/// The per-process timer resolution seam, so it can be faked.
/// </summary>
public interface ITimerResolution
{
    /// Returns the achieved resolution in 100ns units.
    uint Set(uint hundredNs, bool request);
}
