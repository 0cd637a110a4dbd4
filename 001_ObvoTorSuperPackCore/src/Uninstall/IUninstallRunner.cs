namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>
/// The seam to the live uninstaller process.
/// </summary>
public interface IUninstallRunner
{
    /// (exit code or null on timeout, open windows' titles at that moment).
    (int? ExitCode, string LiveTitles) Run(string commandLine, int timeoutMs);
}
