/*
 * Lists running processes that have a visible titled main window and a readable executable, as
 * candidates to add as games. Each candidate gets a display name from the executable's version
 * info or window title, and a flag set when its path contains a known game-library folder. Flagged
 * candidates are sorted first, then by name.
 */
using System.Diagnostics;

namespace ObvoTor.SuperPack.Core.Games;

public static class OpenGameScanner
{
    /// <summary>
    /// Compared for exact lowercase equality with ProcessName, which has no ".exe".
    /// </summary>
    private static readonly string[] IgnoredNames =
    [
        "explorer", "searchhost", "startmenuexperiencehost", "shellexperiencehost",
        "applicationframehost", "textinputhost", "systemsettings", "taskmgr", "lockapp",
        "securityhealthsystray", "solritra setup", "superpack ultimate"
    ];

    /// <summary>
    /// Matched as lowercase substrings with backslashes, so only Windows-style paths can match.
    /// </summary>
    private static readonly string[] GameMarkers =
    [
        "\\steamapps\\common\\", "\\epic games\\", "\\xboxgames\\", "\\gog games\\",
        "\\riot games\\", "\\battle.net\\", "\\games\\", "\\jogos\\"
    ];

    public static List<OpenGameCandidate> Scan()
    {
        var result = new List<OpenGameCandidate>();
        var currentId = Environment.ProcessId;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Skips this app itself, exited processes, windowless or untitled ones, and
                    // shell components.
                    if (process.Id == currentId || process.HasExited || process.MainWindowHandle == IntPtr.Zero || string.IsNullOrWhiteSpace(process.MainWindowTitle) || IsIgnored(process.ProcessName))
                        continue;
                    string path;
                    // Reading MainModule can throw, for example on access denied; such processes
                    // are skipped.
                    try { path = process.MainModule?.FileName ?? string.Empty; }
                    catch { continue; }
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                        continue;
                    // ProcessName lacks the extension, so ".exe" is added.
                    result.Add(new OpenGameCandidate
                    {
                        ExecutablePath = path,
                        ProcessName = process.ProcessName + ".exe",
                        Name = FriendlyName(path, process.MainWindowTitle),
                        LikelyGame = IsLikelyGame(path),
                    });
                }
                catch { }
            }
        }
        // Descending on LikelyGame puts true first; ties are ordered by name, ignoring case.
        result.Sort((left, right) =>
        {
            var score = right.LikelyGame.CompareTo(left.LikelyGame);
            return score != 0 ? score : StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name);
        });
        return result;
    }

    public static bool IsLikelyGame(string executable)
    {
        var value = (executable ?? string.Empty).ToLowerInvariant();
        foreach (var marker in GameMarkers)
            if (value.Contains(marker)) return true;
        return false;
    }

    /// <summary>
    /// Tries ProductName, then FileDescription, then the window title, and finally the file name
    /// without extension.
    /// </summary>
    public static string FriendlyName(string executable, string windowTitle)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(executable);
            if (!string.IsNullOrWhiteSpace(info.ProductName)) return info.ProductName.Trim();
            if (!string.IsNullOrWhiteSpace(info.FileDescription)) return info.FileDescription.Trim();
        }
        catch { }
        return string.IsNullOrWhiteSpace(windowTitle)
            ? Path.GetFileNameWithoutExtension(executable)
            : windowTitle.Trim();
    }

    private static bool IsIgnored(string processName)
    {
        var value = (processName ?? string.Empty).ToLowerInvariant();
        foreach (var ignored in IgnoredNames)
            if (value == ignored) return true;
        return false;
    }
}
