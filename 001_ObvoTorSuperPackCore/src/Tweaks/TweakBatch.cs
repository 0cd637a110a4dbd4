/*
 * Runs a batch of tweaks, optionally after a restore point. When a restore point is requested and
 * creating it fails or throws, no tweak is applied and the result carries RestoreFailed with an
 * empty Run.
 */
namespace ObvoTor.SuperPack.Core.Tweaks;

// sequência de ajustes com ponto de restauração antes — não depende de janela nenhuma
public sealed class TweakBatchResult
{
    public TweakRunResult Run { get; init; } = new();
    public bool RestoreFailed { get; init; }
}

public static class TweakBatch
{
    public static async Task<TweakBatchResult> RunAsync(TweakEngine engine, IEnumerable<SystemTweak> tweaks, bool restorePoint, Func<Task<bool>> createRestorePoint, Action<int, int, string> progress = null)
    {
        if (restorePoint)
        {
            var ok = false;
            // An exception from the callback counts the same as a false return, so the batch stops
            // before any tweak is changed.
            try { ok = await createRestorePoint(); } catch { }
            if (!ok) return new TweakBatchResult { RestoreFailed = true };
        }

        return new TweakBatchResult { Run = engine.ApplyMany(tweaks, progress) };
    }
}
