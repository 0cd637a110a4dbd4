using ObvoTor.SuperPack.Core.Discovery;
using ObvoTor.SuperPack.Core.Engine;

namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>Runs the technician install through the same engine that handles interactive installs.</summary>
public sealed class ScriptInstallSteps : IInstallSteps
{
    /// <summary>The offline payloads that must be present in the work folder.</summary>
    public static readonly string[] Needed =
    [
        "7z2301-x64.msi",
        "K-Lite_Codec_Pack_1955_Standard.exe",
        "VisualCppRedist_AIO_x86_x64.exe",
        @"DirectX\DXSETUP.exe",
        "GoogleChromeStandaloneEnterprise64.msi",
        "SetUserFTA.exe",
    ];

    private readonly string _root;

    /// <summary>
    /// A null root falls back to the shared work folder, so tests can point the checks and the
    /// engine at another tree.
    /// </summary>
    public ScriptInstallSteps(string? root = null) => _root = root ?? SolritraInfo.WorkDir;

    public bool Ready()
    {
        // Ready is false if any listed payload is missing, or if the path check itself throws (for
        // example on a bad root), rather than letting the exception reach the caller.
        try { return Needed.All(f => File.Exists(Path.Combine(_root, f))); }
        catch { return false; }
    }

    /// <summary>PowerShell command-line arguments for running the given script.</summary>
    public static string TaskbarArguments(string scriptPath)
        => $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"";

    /// <param name="pinTaskbar">Pin to the taskbar afterwards.</param>
    public async Task<List<string>> RunAsync(
        IReadOnlyList<int> steps, Action<string> progress, CancellationToken ct = default,
        bool pinTaskbar = false)
    {
        var warnings = new List<string>();
        var engine = new SolritraEngine();
        // The handler locks the warnings list because StepChanged may be raised off the caller's
        // thread; progress receives only running steps and is never locked.
        engine.StepChanged += (_, e) =>
        {
            if (e.State == SolritraStepState.Run) progress(e.Text + "…");
            else if (e.State == SolritraStepState.Warn) lock (warnings) warnings.Add(e.Text);
        };
        // The engine is always called with music turned off; a nonzero exit code becomes a warning
        // instead of an exception, so the tidy and pin steps below still run.
        int code = await engine.RunAsync(_root, music: false, ct, steps).ConfigureAwait(false);
        if (code != 0) warnings.Add($"O motor de instalação terminou com erro (código {code}).");

        // Move the 7-Zip, Lightshot and Media Player Classic shortcuts up out of their own
        // folders and drop those folders.
        if (steps.Any(s => s is 2 or 4)) TidyStartMenu();
        if (pinTaskbar) PinTaskbar(progress, warnings);
        return warnings;
    }

    /// <summary>
    /// Runs the <see cref="TaskbarPinner"/>; its warning goes to the run's summary.
    /// </summary>
    private void PinTaskbar(Action<string> progress, List<string> warnings)
    {
        // The pin script is expected in the work folder beside the installers, not in the Needed
        // list, so Ready does not check for it.
        var pinner = new TaskbarPinner(Path.Combine(_root, "FixarTaskbar.ps1"));
        TaskbarPinner.Outcome o = pinner.Run(progress);
        if (o.Warning is not null) warnings.Add(o.Warning);
    }

    private static void TidyStartMenu()
    {
        string sm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                 @"Microsoft\Windows\Start Menu\Programs");
        foreach (var (rel, folder) in new[]
        {
            (@"K-Lite Codec Pack\Media Player Classic.lnk", "K-Lite Codec Pack"),
            (@"Lightshot\Lightshot.lnk", "Lightshot"),
            (@"7-Zip\7-Zip File Manager.lnk", "7-Zip"),
        })
        {
            try
            {
                string src = Path.Combine(sm, rel);
                // Overwrite lets a rerun replace a shortcut left at the top level by an earlier
                // run.
                if (File.Exists(src)) File.Move(src, Path.Combine(sm, Path.GetFileName(src)), overwrite: true);
                string dir = Path.Combine(sm, folder);
                // The whole folder is deleted recursively, so any other shortcuts inside it go
                // with it.
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
            catch { /* cosmetic */ }
        }
    }
}
