/*
 * Runs a chosen set of numbered install steps, reporting progress as text, with optional taskbar
 * pinning.
 */
namespace ObvoTor.SuperPack.Core.Technician;

public interface IInstallSteps
{
    bool Ready();
    Task<List<string>> RunAsync(IReadOnlyList<int> steps, Action<string> progress,
        CancellationToken ct = default, bool pinTaskbar = false);
}
