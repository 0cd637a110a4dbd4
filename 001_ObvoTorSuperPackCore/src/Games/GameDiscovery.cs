/*
 * Builds a list of installed games on a Windows PC by merging several sources: Steam library
 * manifests, Epic launcher manifests, the GOG and uninstall registry keys, Windows'
 * GameConfigStore key, well-known game folders, a time-bounded walk of fixed drives, and running
 * processes. ScanAll calls each source in a fixed order, reports a progress label before each one,
 * and drops the results of any source that fails for a reason other than cancellation. It then
 * filters the entries with IsPlausibleGame and removes repeats with Dedupe. When a source yields
 * only a folder, GuessMainExe picks an executable by size and name. The disk walks use DetectIn,
 * NameFromFolder and Prettify to recognise game folders and turn folder names into titles.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObvoTor.SuperPack.Core.Games;

public static class GameDiscovery
{
    public static List<GameEntry> ScanAll(IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var all = new List<GameEntry>();
        // Collects every source's entries into one shared list in call order. The order matters
        // because Dedupe keeps the first occurrence, so Steam entries win over the same executable
        // found later by the drive scan.
        void step(string label, Func<IEnumerable<GameEntry>> scan)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(label);
            // A cancellation is rethrown so the caller sees it. Any other exception discards only
            // that source's entries, and the remaining sources still run.
            try { all.AddRange(scan()); } catch (OperationCanceledException) { throw; } catch { }
        }

        step("Steam…", () => ScanSteam());
        step("Epic Games…", () => ScanEpic());
        step("GOG…", ScanGog);
        step("Jogos reconhecidos pelo Windows…", ScanWindowsGameList);
        step("Programas instalados…", () => ScanInstalledPrograms(ct));
        step("Pastas de jogos (EA, Xbox, Riot…)…", () => ScanCommonFolders());
        step("Discos…", () => ScanDrives(progress, ct));
        step("Jogos abertos agora…", ScanRunning);

        // Filtering runs before de-duplication, so a rejected entry never takes a name or folder
        // slot that a later, plausible entry needs.
        return Dedupe(all.Where(IsPlausibleGame));
    }

    /// <summary>Drops repeats — Steam's .exe shows up in both the Steam and drive scans.</summary>
    public static List<GameEntry> Dedupe(IEnumerable<GameEntry> games)
    {
        // An entry is dropped when its exact exe path, its normalized name or its exe's folder has
        // already been kept. For example, "Half-Life 2" and "half life 2" both normalize to
        // "halflife2", so only the first survives.
        var seenExe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<GameEntry>();
        foreach (var g in games)
        {
            // Entries without an executable path are discarded outright and record nothing in the
            // seen sets.
            if (string.IsNullOrWhiteSpace(g.ExePath)) continue;
            var folder = Path.GetDirectoryName(g.ExePath) ?? "";
            var name = Normalize(g.Name);
            if (seenExe.Contains(g.ExePath)) continue;
            if (name.Length > 0 && seenNames.Contains(name)) continue;
            // Two entries whose executables share a folder are the same game.
            if (folder.Length > 0 && seenDirs.Contains(folder)) continue;
            seenExe.Add(g.ExePath);
            // An empty name or folder is still recorded, but the checks above require a non-empty
            // value, so an empty one never blocks a later entry.
            seenNames.Add(name);
            seenDirs.Add(folder);
            kept.Add(g);
        }
        return kept;
    }

    // ---- Steam -----------------------------------------------------------

    public static string? FindSteamPath()
    {
        try
        {
            // Reads SteamPath from the current user's hive and normalizes it with GetFullPath. A
            // missing value, a blank value or any failure gives null.
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var p = k?.GetValue("SteamPath") as string;
            return string.IsNullOrWhiteSpace(p) ? null : Path.GetFullPath(p);
        }
        catch { return null; }
    }

    public static List<GameEntry> ScanSteam(string? steamPath = null)
    {
        var found = new List<GameEntry>();
        steamPath ??= FindSteamPath();
        if (string.IsNullOrEmpty(steamPath)) return found;

        // The Steam install folder itself is always scanned. Extra libraries come from
        // libraryfolders.vdf, and Distinct later removes the main path if the file lists it again.
        var libraries = new List<string> { steamPath };
        try
        {
            var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                // Each child of the "libraryfolders" node counts as a library only if it has a
                // "path" value that exists on disk. A parse failure just leaves the main library.
                var root = VdfParser.Parse(File.ReadAllText(vdf)).Node("libraryfolders");
                if (root is not null)
                    foreach (var child in root.Children.Values)
                    {
                        var p = child.Str("path");
                        if (p is not null && Directory.Exists(p)) libraries.Add(p);
                    }
            }
        }
        catch { }

        foreach (var lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                try
                {
                    var state = VdfParser.Parse(File.ReadAllText(manifest)).Node("AppState");
                    var appId = state?.Str("appid");
                    var name = state?.Str("name");
                    var installDir = state?.Str("installdir");
                    // A manifest missing its AppState node, appid, name or installdir is skipped
                    // rather than guessed at.
                    if (state is null || appId is null || name is null || installDir is null)
                        continue;
                    // Entries are dropped by name prefix, so any title that begins with an ignored
                    // name (runtimes, Proton, SteamVR and the like) is excluded.
                    if (SteamIgnoreNames.Any(n => name.StartsWith(n, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    var dir = Path.Combine(apps, "common", installDir);
                    if (!Directory.Exists(dir)) continue;
                    // The manifest names only the install folder, not the executable, so the main
                    // exe is guessed from the folder contents. No pick means no entry.
                    var exe = GuessMainExe(dir);
                    if (exe is null) continue;
                    found.Add(GameEntry.Create(name, exe, "Steam", appId, $"steam://rungameid/{appId}"));
                }
                catch { }
            }
        }
        return found;
    }

    /// <summary>
    /// Looks for cover art under appcache\librarycache\&lt;appId&gt;. It returns null when either
    /// input is empty or the folder is absent.
    /// </summary>
    public static string? SteamCoverPath(string? steamPath, string? appId)
    {
        if (string.IsNullOrEmpty(steamPath) || string.IsNullOrEmpty(appId)) return null;
        var dir = Path.Combine(steamPath, "appcache", "librarycache", appId);
        if (!Directory.Exists(dir)) return null;

        try
        {
            // Newer clients nest art in a hashed subdirectory.
            var flat = Path.Combine(dir, "library_600x900.jpg");
            if (File.Exists(flat)) return flat;

            // Falls back to a recursive search, preferring a 600x900 image over the capsule image,
            // whichever subfolder holds it.
            var all = Directory.GetFiles(dir, "*.jpg", SearchOption.AllDirectories);
            foreach (var wanted in new[] { "library_600x900.jpg", "library_capsule.jpg" })
            {
                var hit = all.FirstOrDefault(f => string.Equals(Path.GetFileName(f), wanted,
                    StringComparison.OrdinalIgnoreCase));
                if (hit is not null) return hit;
            }
        }
        catch { }
        return null;
    }

    // ---- Epic launcher manifests -----------------------------------------

    public static List<GameEntry> ScanEpic(string? manifestDir = null)
    {
        // With no directory given, it reads the launcher's .item manifests under the common
        // application data folder.
        var found = new List<GameEntry>();
        manifestDir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(manifestDir)) return found;

        foreach (var item in Directory.EnumerateFiles(manifestDir, "*.item"))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(item));
                var root = doc.RootElement;
                var name = Str(root, "DisplayName");
                var launch = Str(root, "LaunchExecutable");
                var location = Str(root, "InstallLocation");
                var appName = Str(root, "AppName");
                // Str returns "" for absent values, so the required fields are tested by length.
                // AppName is optional and only controls the launch URI.
                if (name.Length == 0 || launch.Length == 0 || location.Length == 0) continue;
                // The entry is skipped only when AppCategories is an array that lacks "games". If
                // the property is missing or not an array, the entry is kept.
                if (root.TryGetProperty("AppCategories", out var cats) &&
                    cats.ValueKind == JsonValueKind.Array &&
                    !cats.EnumerateArray().Any(c => string.Equals(c.GetString(), "games", StringComparison.OrdinalIgnoreCase)))
                    continue; // engine / tooling entries — not shelf games

                // LaunchExecutable is relative to InstallLocation and may use forward slashes.
                // These are converted to the platform separator before combining and resolving.
                var exe = Path.GetFullPath(Path.Combine(location, launch.Replace('/', Path.DirectorySeparatorChar)));
                if (!File.Exists(exe)) continue;
                // No Steam-style id is stored. The launcher URI is added only when AppName is
                // non-empty.
                found.Add(GameEntry.Create(name, exe, "Epic", null,
                    appName.Length > 0 ? $"com.epicgames.launcher://apps/{appName}?action=launch&silent=true" : null));
            }
            catch { }
        }
        return found;
    }

    /// <summary>
    /// Returns "" instead of null for a missing or non-string property, including a JSON null, so
    /// callers never need a null check.
    /// </summary>
    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    // ---- GOG registry ----------------------------------------------------

    public static List<GameEntry> ScanGog()
    {
        var found = new List<GameEntry>();
        try
        {
            // Reads the 32-bit registry view under HKLM. Each subkey becomes an entry only when it
            // has both gameName and an exe path that exists.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
            if (key is null) return found;
            foreach (var sub in key.GetSubKeyNames())
            {
                using var k = key.OpenSubKey(sub);
                var name = k?.GetValue("gameName") as string;
                var exe = k?.GetValue("exe") as string;
                if (name is not null && exe is not null && File.Exists(exe))
                    found.Add(GameEntry.Create(name, exe, "GOG"));
            }
        }
        catch { }
        return found;
    }

    // ---- Common game-library folders (Program Files\EA Games, etc.) ------

    public static List<GameEntry> ScanCommonFolders(IEnumerable<string>? roots = null)
    {
        // Every immediate subfolder of each root is treated as a possible game and named after the
        // folder itself. Roots that don't exist are skipped.
        var found = new List<GameEntry>();
        roots ??= DefaultFolderRoots();
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            IEnumerable<string> dirs;
            // ToList forces the enumeration inside the try block, so an access error on a root
            // skips that root instead of escaping the loop below.
            try { dirs = Directory.EnumerateDirectories(root).ToList(); }
            catch { continue; }
            foreach (var dir in dirs)
            {
                // Launcher and installer folders that sit beside games are skipped by exact,
                // case-insensitive folder name.
                if (FolderIgnoreNames.Any(n => string.Equals(Path.GetFileName(dir), n, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var exe = GuessMainExe(dir);
                if (exe is not null)
                    found.Add(GameEntry.Create(Path.GetFileName(dir), exe, "Pasta de jogos"));
            }
        }
        return found;
    }

    /// <summary>
    /// Lazily yields seven candidate roots for each ready fixed drive. Most of them won't exist,
    /// and ScanCommonFolders filters those out.
    /// </summary>
    static IEnumerable<string> DefaultFolderRoots()
    {
        foreach (var d in DriveInfo.GetDrives())
        {
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            var root = d.RootDirectory.FullName;
            yield return Path.Combine(root, "Program Files", "EA Games");
            yield return Path.Combine(root, "EA Games");
            yield return Path.Combine(root, "XboxGames");
            yield return Path.Combine(root, "Program Files", "Riot Games");
            yield return Path.Combine(root, "Riot Games");
            yield return Path.Combine(root, "Games");
            yield return Path.Combine(root, "Jogos");
        }
    }

    // ---- Games running right now -----------------------------------------

    public static List<GameEntry> ScanRunning()
    {
        var list = new List<GameEntry>();
        try
        {
            // Keeps only candidates flagged LikelyGame whose executable path exists on disk. Any
            // failure yields whatever was collected before it.
            foreach (var c in OpenGameScanner.Scan())
            {
                if (!c.LikelyGame) continue;
                if (!File.Exists(c.ExecutablePath)) continue;
                list.Add(GameEntry.Create(c.Name, c.ExecutablePath, "Em execução"));
            }
        }
        catch { }
        return list;
    }

    // ---- Guessing the real game executable in an install folder ----------

    /// <summary>Picks the largest non-helper executable under a folder, favouring
    /// Unreal shipping builds and executables named like the folder.</summary>
    public static string? GuessMainExe(string installDir, int maxDepth = 4, int maxFiles = 4000)
    {
        // Searches breadth-first. Each exe's score starts at its byte size, is tripled for a
        // "Shipping" exe under \Binaries\Win64\, and is doubled when its normalized name and the
        // folder's overlap. A 50 MB "hollow_knight.exe" in "Hollow_Knight" scores about 100M and
        // beats a 90 MB unrelated exe.
        string? best = null;
        // The best score starts at zero and only a strictly higher score replaces it. A zero-byte
        // file is therefore never picked, ties keep the shallower, earlier file, and null means
        // nothing qualified.
        double bestScore = 0;
        var folderName = Normalize(Path.GetFileName(installDir.TrimEnd('\\', '/')));
        int seen = 0;
        var queue = new Queue<(string dir, int depth)>();
        queue.Enqueue((installDir, 0));

        // maxFiles caps the number of .exe files examined across all folders, so a huge install
        // tree stays bounded.
        while (queue.Count > 0 && seen < maxFiles)
        {
            var (dir, depth) = queue.Dequeue();
            IEnumerable<string> exes;
            try { exes = Directory.EnumerateFiles(dir, "*.exe"); }
            catch { continue; }

            foreach (var exe in exes)
            {
                // The counter also counts helper executables skipped just below, so they use up
                // the file budget as well.
                if (++seen > maxFiles) break;
                var file = Path.GetFileName(exe);
                if (HelperExe.IsMatch(file)) continue;
                long size;
                try { size = new FileInfo(exe).Length; }
                catch { continue; }

                double score = size;
                if (exe.Contains(@"\Binaries\Win64\", StringComparison.OrdinalIgnoreCase)
                    && file.Contains("Shipping", StringComparison.OrdinalIgnoreCase))
                    score *= 3;
                var exeName = Normalize(Path.GetFileNameWithoutExtension(file));
                // Both names must be longer than two characters, so very short names such as "go"
                // can't earn the bonus by accident.
                if (folderName.Length > 2 && exeName.Length > 2
                    && (exeName.Contains(folderName) || folderName.Contains(exeName)))
                    score *= 2;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = exe;
                }
            }

            // Subfolders are queued only while below maxDepth. With maxDepth 0, only installDir
            // itself is searched.
            if (depth < maxDepth)
            {
                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                        queue.Enqueue((sub, depth + 1));
                }
                catch { }
            }
        }
        return best;
    }

    /// <summary>
    /// The whole file name must match, because of the anchors. "setup.exe" is rejected, but
    /// "gamesetup.exe" is not.
    /// </summary>
    static readonly Regex HelperExe = new(
        @"^(unins\d*|uninstall.*|unitycrashhandler\d*|crashreport.*|crashpad.*|vc_?redist.*|vcredist.*|dxsetup|dxwebsetup|dotnet.*|oalinst|ue4prereqsetup.*|easyanticheat.*|eac.*|beservice.*|battleye.*|cefprocess|steamerrorreporter.*|installer|setup|redist.*|ndp.*|launcherhelper.*|crashsender.*|bootstrapper|updater|diagnostics.*|prerequisites.*)\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Launcher folders that sit beside the games in the common game folders.
    static readonly string[] FolderIgnoreNames =
        { "Riot Client", "EA Desktop", "Launcher", "Installer" };

    /// <summary>
    /// Matched as prefixes of the manifest name in ScanSteam.
    /// </summary>
    static readonly string[] SteamIgnoreNames =
    {
        "Steamworks Common Redistributables", "Steam Linux Runtime", "Proton",
        "Steam Controller", "SteamVR"
    };

    // Files that show up next to a game's main .exe and nowhere else.
    static readonly string[] MarkerFiles =
    {
        "steam_api.dll", "steam_api64.dll", "steam_appid.txt", "UnityPlayer.dll",
        "GameAssembly.dll", "EOSSDK-Win64-Shipping.dll", "EOSSDK-Win32-Shipping.dll",
        "galaxy64.dll", "Galaxy64.dll", "Galaxy.dll",
    };
    /// <summary>
    /// Case-insensitive set used by DetectIn. The differently cased Galaxy64 entries collapse into
    /// one.
    /// </summary>
    static readonly HashSet<string> MarkerSet = new(MarkerFiles, StringComparer.OrdinalIgnoreCase);

    // Folder names too generic to be a game's name.
    static readonly HashSet<string> GenericFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "live", "game", "games", "client", "bin", "binaries", "win64", "win32",
        "windows", "windowsnoeditor", "retail", "shipping", "release", "content",
        "data", "app", "application", "x64", "x86", "main", "files", "program files",
    };

    // Never descend into these while looking for games.
    static readonly HashSet<string> SkipFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "$recycle.bin", "system volume information", "windows", "recovery", "programdata",
        "appdata", "node_modules", ".git", "windowsapps", "modifiablewindowsapps", "common files",
        "windows.old", "$windows.~bt", "config.msi", "perflogs", "steamapps",
        "winsxs", "installer", "driverstore", "microsoft", "intel", "amd",
        "nvidia corporation", "nvidia", "reference assemblies", "dotnet",
        "msbuild", "windowspowershell", "internet explorer", "windows defender",
        "windows mail", "windows media player",
    };

    /// <summary>
    /// Unanchored, so a hit anywhere rejects a name. "Riot Client" matches "client". Applied to
    /// uninstall display names and, through IsPlausibleGame, to every non-Steam entry.
    /// </summary>
    static readonly Regex NotAGameName = new(
        @"launcher|client|battle\.net|connect|vanguard|desktop|anti-?cheat|redistributable|runtime|origin\b|uninstall|updater|driver|sdk\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A publisher match lets ScanInstalledPrograms treat the install folder as a single game,
    /// instead of walking it for game-shaped subfolders.
    /// </summary>
    static readonly Regex GamePublisher = new(
        @"electronic arts|^ea\b|ubisoft|blizzard|activision|rockstar|take-?two|2k\b|bandai|konami|sega|square enix|cd projekt|bethesda|capcom|warner bros|paradox|devolver|gearbox|techland|embracer|thq|zenimax|innersloth|mojang|supercell|mihoyo|hoyoverse|netease|tencent|krafton|nexon|wargaming|gaijin|riot games|epic games|valve|focus entertainment|team17|annapurna|larian|obsidian|bungie|respawn|dice|criterion|playstation|sony interactive|xbox game studios|microsoft studios|mojang|roblox|behaviour interactive|pearl abyss|smilegate|com2us|netmarble",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Registry uninstall info needs no disk scan at all, and it's how most
    /// Windows game launchers (especially Riot's) advertise their games.</summary>
    public static List<GameEntry> ScanInstalledPrograms(CancellationToken ct = default)
    {
        // Reads the 64-bit and 32-bit machine-wide uninstall keys plus the current user's key.
        var found = new List<GameEntry>();
        var hives = new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };
        foreach (var (hive, path) in hives)
        {
            try
            {
                using var root = hive.OpenSubKey(path);
                if (root is null) continue;
                foreach (var sub in root.GetSubKeyNames())
                {
                    // Cancellation is checked per subkey because the nested folder walk below can
                    // be slow.
                    ct.ThrowIfCancellationRequested();
                    using var k = root.OpenSubKey(sub);
                    var name = k?.GetValue("DisplayName") as string;
                    var publisher = k?.GetValue("Publisher") as string;
                    // InstallLocation values may carry stray whitespace or surrounding quotes.
                    // These are stripped before the existence check.
                    var dir = (k?.GetValue("InstallLocation") as string)?.Trim().Trim('"');
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(dir)) continue;
                    dir = dir.Replace('/', '\\');
                    if (!Directory.Exists(dir)) continue;
                    if (NotAGameName.IsMatch(name)) continue;
                    if (dir.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase)) continue; // Steam scan does it better
                    name = CleanDisplayName(name);
                    // Display names are filtered before cleaning, so a suffix such as "for
                    // Windows" never hides a rejected word.
                    if (publisher is not null && GamePublisher.IsMatch(publisher))
                    {
                        var exe = GuessMainExe(dir);
                        if (exe is not null) found.Add(GameEntry.Create(name, exe, "Instalado"));
                    }
                    else
                    {
                        // Unknown or blank publisher: look for a game under that folder
                        // by its shape rather than its name.
                        var nested = FindGamesUnder(dir, 3, ct, null, 40);
                        found.AddRange(nested);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        return found;
    }

    /// <summary>Last-resort disk sweep for games with no registry entry at all.
    /// Walks every fixed drive with a time budget so it stays bounded even on a huge PC.</summary>
    public static List<GameEntry> ScanDrives(IProgress<string>? progress = null,
        CancellationToken ct = default, int budgetSeconds = 40)
    {
        // A single stopwatch spans all drives and is handed to each FindGamesUnder call, so the
        // budget applies to the whole sweep, not to each drive.
        var found = new List<GameEntry>();
        var sw = Stopwatch.StartNew();
        // Falls back to C:\ when the Windows folder has no resolvable root.
        var systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
        foreach (var d in DriveInfo.GetDrives())
        {
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            var root = d.RootDirectory.FullName;
            progress?.Report($"Procurando em {root}…");

            // On the drive Windows is installed on, walking the whole tree is
            // impractical, so start at the roots where game installs actually live.
            var starts = new List<(string path, int depth)>();
            // On the system drive, both Program Files folders are walked three levels deep. Other
            // top-level folders are walked five levels deep, except skipped names, anything
            // starting with "Program Files", and Users.
            if (string.Equals(root, systemDrive, StringComparison.OrdinalIgnoreCase))
            {
                starts.Add((Path.Combine(root, "Program Files"), 3));
                starts.Add((Path.Combine(root, "Program Files (x86)"), 3));
                try
                {
                    foreach (var dir in Directory.EnumerateDirectories(root))
                    {
                        var name = Path.GetFileName(dir);
                        if (IsSkipped(name) || name.StartsWith("Program Files", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(name, "Users", StringComparison.OrdinalIgnoreCase)) continue;
                        starts.Add((dir, 5));   // small roots: Games, XboxGames, Riot Games…
                    }
                }
                catch { }
            }
            else starts.Add((root, 6));

            foreach (var (path, depth) in starts)
            {
                // Once the budget is spent, everything found so far is returned immediately,
                // including results from earlier drives.
                if (sw.Elapsed.TotalSeconds > budgetSeconds) return found;
                ct.ThrowIfCancellationRequested();
                if (!Directory.Exists(path)) continue;
                found.AddRange(FindGamesUnder(path, depth, ct, sw, budgetSeconds));
            }
        }
        return found;
    }

    static bool IsSkipped(string folderName) => SkipFolders.Contains(folderName);

    /// <summary>Walks a directory tree (breadth-first) looking for folders that carry
    /// a game's marker files or an Unreal shipping build.</summary>
    public static List<GameEntry> FindGamesUnder(string root, int maxDepth, CancellationToken ct = default,
        Stopwatch? budget = null, int budgetSeconds = 40)
    {
        // Works breadth-first, so shallow folders are examined before the time budget or the cap
        // of 60,000 visited folders cuts the walk short.
        var found = new List<GameEntry>();
        var queue = new Queue<(string dir, int depth)>();
        queue.Enqueue((root, 0));
        int visited = 0;

        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            if (budget is not null && budget.Elapsed.TotalSeconds > budgetSeconds) break;
            if (++visited > 60000) break;

            var (dir, depth) = queue.Dequeue();
            string[] files;
            try { files = Directory.GetFiles(dir); }
            catch { continue; }

            // A folder recognised as a game ends the descent at that point. Its subfolders are not
            // searched, so one game yields one entry.
            var detected = DetectIn(dir, files, root);
            if (detected is not null)
            {
                found.Add(detected);
                continue; // don't descend further into an already-claimed game folder
            }

            // Folders at maxDepth are examined themselves, but their children are not queued.
            if (depth >= maxDepth) continue;
            IEnumerable<string> subdirs;
            try { subdirs = Directory.EnumerateDirectories(dir); }
            catch { continue; }
            foreach (var sub in subdirs)
            {
                if (IsSkipped(Path.GetFileName(sub))) continue;
                // Never descend into reparse points (junctions, OneDrive
                // placeholder trees): they're aliases of locations the walk
                // visits directly, and following them can trap the scan in a
                // redirect cycle.
                try
                {
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch { continue; }
                queue.Enqueue((sub, depth + 1));
            }
        }
        return found;
    }

    /// <summary>
    /// Returns null unless the folder holds a "-Shipping.exe" file or one of the marker files.
    /// </summary>
    static GameEntry? DetectIn(string dir, string[] files, string scanRoot)
    {
        // 1) The Unreal-style build — resolves its own name and real exe. Prefer it
        //    over markers.
        var named = files
            .Where(f => f.EndsWith("-Shipping.exe", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => SafeLength(f))
            .FirstOrDefault();
        if (named is not null)
        {
            var gameDir = dir;
            // For an Unreal layout such as D:\Games\Foo\Foo\Binaries\Win64, the parent is
            // "Binaries", so three GetDirectoryName steps give D:\Games\Foo as the folder to name
            // the game after.
            if (Path.GetFileName(Path.GetDirectoryName(dir) ?? "").Equals("Binaries", StringComparison.OrdinalIgnoreCase))
                gameDir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(dir)) ?? dir) ?? dir;
            // A folder shorter than the scan root lies above it, so it is clamped back to the
            // root.
            if (gameDir.Length < scanRoot.Length) gameDir = scanRoot;  // never "resolve" a whole drive
            return GameEntry.Create(NameFromFolder(gameDir, Path.GetFileNameWithoutExtension(named)), named, "Detectado");
        }

        // 2) DLL / catch-all markers — find the actual big executable in this folder
        //    (or the nearest ancestor within a couple of levels).
        if (!files.Select(Path.GetFileName).Any(f => f is not null && MarkerSet.Contains(f))) return null;

        // First searches this folder and two levels below it. If that finds nothing, it climbs up
        // to three parents.
        var exe = GuessMainExe(dir, maxDepth: 2) ?? ClimbForExe(dir, scanRoot);
        if (exe is null) return null;
        return GameEntry.Create(NameFromFolder(Path.GetDirectoryName(exe) ?? dir, Path.GetFileNameWithoutExtension(exe)), exe, "Detectado");
    }

    /// <summary>Strips platform suffixes ("… for Windows") and the word "player" from a listing name.</summary>
    public static string CleanDisplayName(string name) =>
        Regex.Replace(
            Regex.Replace(
                Regex.Replace(name, @"[\s\u00A0]+for[\s\u00A0]+\S+[\s\u00A0]*$", "", RegexOptions.IgnoreCase),
                @"\bplayer\b", "", RegexOptions.IgnoreCase),
            @"\s+", " ").Trim();

    /// <summary>
    /// Steam entries are always accepted. Other entries are rejected for a filtered name, for a
    /// path inside steamapps (left to the Steam scan), or for an exe under the Windows folder.
    /// </summary>
    public static bool IsPlausibleGame(GameEntry g)
    {
        if (g.Source == "Steam") return true;
        if (NotAGameName.IsMatch(g.Name)) return false;
        if (g.ExePath.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase)) return false;
        // Both tests must hold: the path contains \Windows\ and starts with the actual Windows
        // folder path.
        if (g.ExePath.Contains(@"\Windows\", StringComparison.OrdinalIgnoreCase)
            && g.ExePath.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    /// <summary>
    /// Returns 0 when the file can't be read, so unreadable files sort last among shipping builds.
    /// </summary>
    static long SafeLength(string f) { try { return new FileInfo(f).Length; } catch { return 0; } }

    static string? ClimbForExe(string dir, string scanRoot)
    {
        string? cur = dir;
        // Climbs at most three parents and stops once the current path is no longer longer than
        // the scan root. Each parent is searched with depth 1.
        for (int i = 0; i < 3 && cur is not null && cur.Length > scanRoot.Length; i++)
        {
            cur = Path.GetDirectoryName(cur);
            if (cur is null) break;
            var exe = GuessMainExe(cur, maxDepth: 1);
            if (exe is not null) return exe;
        }
        return null;
    }

    /// <summary>Walks up from a game's exe folder to the nearest parent that actually names
    /// the game (skipping generic build/config folders like "LIVE", "Win64", etc.).</summary>
    public static string NameFromFolder(string dir, string fallback)
    {
        // Checks up to five folders upward and returns the first usable name. For
        // D:\Games\Portal\bin\win64, "win64" and "bin" are generic, so the result is "Portal".
        var cur = dir.TrimEnd('\\', '/');
        for (int i = 0; i < 5 && !string.IsNullOrEmpty(cur); i++, cur = Path.GetDirectoryName(cur))
        {
            var name = Path.GetFileName(cur);
            // A drive root such as "C:\" has an empty file name. Going up from it gives null,
            // which ends the loop and falls back to the exe name.
            if (name.Length == 0) continue;
            if (GenericFolders.Contains(name)) continue;
            // Skips bare drive names of the form "C:".
            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z]:$")) continue;
            return Prettify(name);
        }
        return Prettify(fallback);
    }

    static string Prettify(string s)
    {
        // Underscores become spaces first. A name that then contains a space skips the dot
        // handling entirely.
        var t = s.Replace('_', ' ');
        if (!t.Contains(' '))
        {
            // "Grand.Prix.2011.v1.0.8" -> "Grand Prix" — dots become spaces and
            // everything from the first version-like part on goes.
            if (t.Count(c => c == '.') >= 2)
            {
                var tokens = new List<string>();
                foreach (var part in t.Split('.', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Regex.IsMatch(part, @"^v?\d")) break;
                    tokens.Add(part);
                }
                // When every part looks like a version, as in "1.0.2", no tokens remain and the
                // dots simply become spaces, giving "1 0 2".
                t = tokens.Count > 0 ? string.Join(" ", tokens) : t.Replace('.', ' ');
            }
        }
        return Regex.Replace(t, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "Half-Life 2" becomes "halflife2".
    /// </summary>
    static string Normalize(string s) =>
        new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    // ---- Windows' own "Game Config Store" registry key -------------------
    // HKCU\System\GameConfigStore\Children — one subkey per game Windows knows it can
    // capture/profile, each with the exact MatchedExeFullPath.

    public static List<GameEntry> ScanWindowsGameList()
    {
        // Each subkey's MatchedExeFullPath is taken only if the file exists. Paths under steamapps
        // and RobloxStudio executables are skipped.
        var found = new List<GameEntry>();
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(@"System\GameConfigStore\Children");
            if (root is null) return found;
            foreach (var sub in root.GetSubKeyNames())
            {
                using var k = root.OpenSubKey(sub);
                var exe = k?.GetValue("MatchedExeFullPath") as string;
                if (exe is null || !File.Exists(exe)) continue;
                if (exe.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase)) continue; // Steam scan does it better
                if (exe.Contains("RobloxStudio", StringComparison.OrdinalIgnoreCase)) continue;
                found.Add(GameEntry.Create(NiceNameFromExe(exe), exe, "Reconhecido pelo Windows"));
            }
        }
        catch { }
        return found;
    }

    /// <summary>
    /// Uses the file's ProductName if it has at least three characters and isn't just "Unreal
    /// Engine" or "Unity". Otherwise it names the entry from its folders via NameFromFolder.
    /// </summary>
    static string NiceNameFromExe(string exe)
    {
        // The product name from the version info, unless it's just the engine's;
        // otherwise the folder name.
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            var product = info.ProductName?.Trim();
            if (!string.IsNullOrWhiteSpace(product) && product.Length >= 3
                && !product.Equals("Unreal Engine", StringComparison.OrdinalIgnoreCase)
                && !product.Equals("Unity", StringComparison.OrdinalIgnoreCase))
                return product;
        }
        catch { }
        return NameFromFolder(Path.GetDirectoryName(exe) ?? exe, Path.GetFileNameWithoutExtension(exe));
    }
}
