/*
 * Answers the hidden-program scan's questions about the live Windows system: folders, files,
 * shortcuts, scheduled tasks and services. Nearly every query catches its own exceptions and falls
 * back to a neutral answer (false, an empty list, zero or null), so one unreadable path does not
 * abort a scan; LooksLikeUserData instead answers true on failure. Well-known folders are resolved
 * into Folders once per instance. Scheduled tasks come from PowerShell JSON output read through
 * the command runner, and services come from registry subkeys read through the registry accessor.
 */
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>Acesso real ao sistema para a varredura de programas ocultos.</summary>
public sealed class RealScanSystem : IScanSystem
{
    private readonly ICommandRunner _cmd;
    private readonly IRegistryAccess _reg;

    // Extensões que denunciam banco de dados, planilha, save ou documento de
    // usuário numa árvore que quer virar "resquício".
    private static readonly HashSet<string> UserDataExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".db", ".sqlite", ".sqlite3", ".mdb", ".accdb", ".mdf", ".ldf", ".ndf",
        ".bak", ".sql", ".dump", ".sav", ".save", ".dat",
        ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".pdf", ".txt", ".odt",
        ".jpg", ".jpeg", ".png", ".gif", ".psd",
        ".mp3", ".mp4", ".mkv", ".avi", ".mov", ".wav",
        ".zip", ".7z", ".rar", ".iso", ".vhd", ".vhdx", ".kdbx", ".pst", ".ost",
        ".json", ".ini", ".cfg"
    };

    // Nomes de pasta que indicam dado de programa ou do usuário.
    private static readonly HashSet<string> UserDataFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "data", "database", "databases", "db", "saves", "savegames", "save",
        "profiles", "profile", "backups", "backup", "documents", "documentos",
        "projects", "library", "userdata", "user data", "photos"
    };

    /// <summary>
    /// Resolved when the instance is constructed. Downloads is built by appending "Downloads" to
    /// the user profile rather than looked up. OneDrive keeps only the environment variables that
    /// are set and non-empty, with case-insensitive duplicates removed, so it can hold anywhere
    /// from zero to three paths.
    /// </summary>
    public ScanFolders Folders { get; } = new()
    {
        Windows          = Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        ProgramFiles     = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        ProgramFilesX86  = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        ProgramData      = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        UserProfile      = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        AppData          = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        LocalAppData     = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        StartMenuUser    = Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        StartMenuCommon  = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        DesktopUser      = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        DesktopCommon    = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        Documents        = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Pictures         = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        Music            = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
        Videos           = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        Downloads        = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        OneDrive         = new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }
                            .Select(n => Environment.GetEnvironmentVariable(n) ?? "")
                            .Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
    };

    /// <summary>
    /// A null argument falls back to the real runner or registry, so the parameterless form queries
    /// the live machine.
    /// </summary>
    public RealScanSystem(ICommandRunner? cmd = null, IRegistryAccess? reg = null)
    {
        _cmd = cmd ?? new RealCommandRunner();
        _reg = reg ?? new RealRegistry();
    }

    public bool DirExists(string path)
    {
        try { return Directory.Exists(path); }
        catch { return false; }
    }

    public bool FileExists(string path)
    {
        try { return File.Exists(path); }
        catch { return false; }
    }

    public IReadOnlyList<string> SubDirs(string path)
    {
        try { return Directory.GetDirectories(path); }
        catch { return Array.Empty<string>(); }
    }

    public IReadOnlyList<string> Files(string dir, string pattern, bool recursive)
    {
        try
        {
            // AttributesToSkip = 0 includes hidden and system files, which the default options
            // would skip. Inaccessible subfolders are passed over instead of throwing, and any
            // other failure, such as a missing dir, gives an empty list.
            return Directory.GetFiles(dir, pattern, new EnumerationOptions
            {
                RecurseSubdirectories = recursive, IgnoreInaccessible = true,
                AttributesToSkip = 0, MatchType = MatchType.Win32
            });
        }
        catch { return Array.Empty<string>(); }
    }

    public long DirSize(string path)
    {
        long sum = 0;
        try
        {
            // Reparse points are skipped, so junctions and symlinks are not followed and their
            // contents are not added to this tree's size.
            foreach (var f in Directory.EnumerateFiles(path, "*", new EnumerationOptions
            { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                // A file that vanishes or cannot be read adds nothing. If enumeration itself fails
                // partway, the outer catch returns the partial sum.
                try { sum += new FileInfo(f).Length; } catch { }
            }
        }
        catch { }
        return sum;
    }

    public bool IsDirEmpty(string path)
    {
        // A missing or unreadable directory is reported as not empty.
        try { return !Directory.EnumerateFileSystemEntries(path).Any(); }
        catch { return false; }
    }

    /// <summary>
    /// Answers true as soon as it finds, within six levels, a folder named in UserDataFolders or a
    /// file whose extension is in UserDataExtensions. An enumeration error also answers true, so
    /// doubt counts as user data.
    /// </summary>
    public bool LooksLikeUserData(string path)
    {
        try
        {
            var opts = new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint, MaxRecursionDepth = 6
            };
            var examined = 0;
            foreach (var dir in Directory.EnumerateDirectories(path, "*", opts))
            {
                if (UserDataFolders.Contains(Path.GetFileName(dir))) return true;
                // Each pass checks at most 4001 entries before giving up. A huge tree with no
                // match inside that budget is reported as not user data.
                if (++examined > 4000) break;
            }
            // The counter is reset so that files get their own budget, separate from the folders.
            examined = 0;
            foreach (var file in Directory.EnumerateFiles(path, "*", opts))
            {
                // Arquivo do próprio desinstalador (unins000.dat etc.) não é dado do usuário.
                if (UserDataExtensions.Contains(Path.GetExtension(file))
                    && !Path.GetFileName(file).StartsWith("unins", StringComparison.OrdinalIgnoreCase)) return true;
                if (++examined > 4000) break;
            }
        }
        catch { return true; }
        return false;
    }

    public string? ShortcutTarget(string lnk)
    {
        try
        {
            // Uses the WScript.Shell COM object through late binding. The result is null if the
            // ProgID is not registered, if any call throws, or if the target is empty or
            // whitespace.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;
            var shell = Activator.CreateInstance(shellType);
            var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            var target = shortcut?.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null) as string;
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch { return null; }
    }

    public IReadOnlyList<(string Name, string Command)> Tasks()
    {
        var list = new List<(string, string)>();
        try
        {
            // Uma entrada por tarefa: caminho + nome e os comandos das ações juntos.
            const string ps = "Get-ScheduledTask | ForEach-Object { [pscustomobject]@{ N = ($_.TaskPath + $_.TaskName); C = (($_.Actions | ForEach-Object { ($_.Execute + ' ' + $_.Arguments).Trim() }) -join ' ; ') } } | ConvertTo-Json -Compress";
            // Inner double quotes are escaped so the script survives being wrapped in the quoted
            // -Command argument. Each name joins TaskPath and TaskName, so "\" plus "Updater"
            // gives "\Updater". Multiple actions are joined with " ; ".
            var json = _cmd.Run("powershell.exe",
                "-NoProfile -NonInteractive -Command \"" + ps.Replace("\"", "\\\"") + "\"", 60000);
            var raw = (json.Output ?? "").Trim();
            // Empty output, from no tasks or a failed command, gives an empty list without
            // attempting to parse it.
            if (raw.Length == 0) return list;
            using var doc = JsonDocument.Parse(raw);
            // Com uma tarefa só, o ConvertTo-Json devolve um objeto em vez de uma lista.
            var items = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList()
                : new List<JsonElement> { doc.RootElement };
            // A missing N or C property becomes an empty string. If a value is not a JSON string,
            // GetString throws, and the list keeps only the entries added before it.
            foreach (var el in items)
                list.Add(((el.TryGetProperty("N", out var n) ? n.GetString() : null) ?? "",
                          (el.TryGetProperty("C", out var c) ? c.GetString() : null) ?? ""));
        }
        catch { }
        return list;
    }

    public IReadOnlyList<(string Name, string DisplayName, string Path)> Services()
    {
        var list = new List<(string, string, string)>();
        // Driver (tipos 1, 2, 4 e 8) não entra na lista.
        void Try(string path)
        {
            // Keys without a string ImagePath are skipped entirely.
            var img = _reg.Get(RegHive.LocalMachine, path, "ImagePath") as string ?? "";
            if (img.Length == 0) return;
            // A Type value that is absent or not stored as an int counts as 0, so that service is
            // kept.
            var t = _reg.Get(RegHive.LocalMachine, path, "Type") is int tt ? tt : 0;
            if (!(t is 1 or 2 or 4 or 8))
                list.Add((path[(path.LastIndexOf('\\') + 1)..],
                          _reg.Get(RegHive.LocalMachine, path, "DisplayName") as string ?? "",
                          img));
        }
        foreach (var s in _reg.SubKeys(RegHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services"))
            Try(@"SYSTEM\CurrentControlSet\Services\" + s);
        return list;
    }
}
