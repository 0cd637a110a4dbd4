using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Games; // RegHive

namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>
/// Defaults are only sample paths; callers should set every folder from the real machine, since the
/// guard compares against these values.
/// </summary>
public sealed class ScanFolders
{
    public string Windows { get; init; } = @"C:\Windows";
    public string ProgramFiles { get; init; } = @"C:\Program Files";
    public string ProgramFilesX86 { get; init; } = @"C:\Program Files (x86)";
    public string ProgramData { get; init; } = @"C:\ProgramData";
    public string UserProfile { get; init; } = @"C:\Users\pessoa";
    public string AppData { get; init; } = @"C:\Users\pessoa\AppData\Roaming";
    public string LocalAppData { get; init; } = @"C:\Users\pessoa\AppData\Local";
    public string StartMenuUser { get; init; } = @"C:\Users\pessoa\AppData\Roaming\Microsoft\Windows\Start Menu\Programs";
    public string StartMenuCommon { get; init; } = @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs";
    public string DesktopUser { get; init; } = @"C:\Users\pessoa\Desktop";
    public string DesktopCommon { get; init; } = @"C:\Users\Public\Desktop";
    public string Documents { get; init; } = @"C:\Users\pessoa\Documents";
    public string Pictures { get; init; } = @"C:\Users\pessoa\Pictures";
    public string Music { get; init; } = @"C:\Users\pessoa\Music";
    public string Videos { get; init; } = @"C:\Users\pessoa\Videos";
    public string Downloads { get; init; } = @"C:\Users\pessoa\Downloads";
    public string[] OneDrive { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Lista de proteção: decide se uma pasta, chave ou valor de registro pode ser apagado.
/// Regras: a raiz do volume e as pastas do sistema e do usuário são intocáveis; só aceita
/// caminhos absolutos com letra de unidade; rejeita reparse points (symlink/junction);
/// chaves em Software exigem um fabricante que não esteja bloqueado.
/// </summary>
public sealed class LeftoverGuard
{
    private readonly ScanFolders _f;

    /// <summary>
    /// Entries are stored already normalized, lowercase letters and digits only, because lookups go
    /// through Norm; an entry with spaces or punctuation would never match.
    /// </summary>
    private static readonly HashSet<string> BlockedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "microsoft", "windows", "commonfiles", "windowsapps", "internetexplorer", "windowsnt",
        "windowsdefender", "windowspowershell", "windowsmail", "windowsmediaplayer", "windowsphotoviewer",
        "windowssidebar", "msbuild", "referenceassemblies", "dotnet", "system32", "syswow64", "packages",
        "temp", "tmp", "classes", "policies", "wow6432node", "microsoftoffice", "systemvolumeinformation",
        "recycle", "recoverybin", "perflogs", "recovery", "users", "default", "public", "allusers", "programs",
        "startmenu", "desktop", "documents", "downloads", "pictures", "music", "videos", "onedrive",
        "appdata", "local", "locallow", "roaming", "nvidia", "nvidiacorporation", "amd", "intel", "realtek",
        "google", "mozilla", "apple", "adobe", "documentos", "imagens", "musicas", "areadetrabalho",
        "transferencias", "jogossalvos", "savedgames",
        "windowsold", "documentsandsettings", "contacts", "favorites", "links", "searches", "3dobjects",
        "boot", "config", "progra1", "progra2",
    };

    /// <summary>
    /// Group a is the vendor and optional group b is one subkey, so only Software\Vendor or
    /// Software\Vendor\Product match, never deeper paths.
    /// </summary>
    private static readonly Regex SoftwareKey = new(
        @"^(Software|SOFTWARE)\\(WOW6432Node\\)?(?<a>[^\\]+)(\\(?<b>[^\\]+))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex UninstallKey = new(
        @"^(Software|SOFTWARE)\\(WOW6432Node\\)?Microsoft\\Windows\\CurrentVersion\\(Uninstall|App Paths)\\[^\\]+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RunKey = new(
        @"^(Software|SOFTWARE)\\(WOW6432Node\\)?Microsoft\\Windows\\CurrentVersion\\(Run|RunOnce)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public LeftoverGuard(ScanFolders folders) => _f = folders;

    [DllImport("kernel32.dll", EntryPoint = "GetLongPathName", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetLongPathName(string shortPath, StringBuilder longPath, int bufferLength);

    /// <summary>Converte um caminho curto (8.3) no caminho longo real; em falha devolve o original.</summary>
    private static string LongPath(string p)
    {
        try
        {
            // GetLongPathName is only tried for existing folders; for anything else the input
            // comes back unchanged.
            if (!System.IO.Directory.Exists(p)) return p;
            var sb = new StringBuilder(1024);
            int len = GetLongPathName(p, sb, sb.Capacity);
            // If the result fills the buffer or the call fails with 0, the original path is kept
            // rather than a cut-off one.
            return len > 0 && len < sb.Capacity ? sb.ToString().TrimEnd('\\') : p;
        }
        catch { return p; }
    }

    /// <summary>Verdadeiro se o caminho ou qualquer pasta acima dele for um reparse point; em erro, fecha (true).</summary>
    private static bool BehindReparsePoint(string p)
    {
        try
        {
            // Stops at length 3, so the volume root such as C:\ is never checked itself; each loop
            // climbs one parent.
            for (string cur = p; !string.IsNullOrEmpty(cur) && cur.Length > 3; cur = System.IO.Path.GetDirectoryName(cur))
            {
                if (System.IO.Directory.Exists(cur)
                    && (System.IO.File.GetAttributes(cur) & System.IO.FileAttributes.ReparsePoint) != 0)
                    return true;
            }
        }
        catch { return true; }
        return false;
    }

    /// <summary>
    /// Example: "Program Files (x86)" becomes "programfilesx86", so names match whatever their
    /// spacing or case.
    /// </summary>
    public static string Norm(string s)
        => new((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    public static bool IsBlockedName(string name) => BlockedNames.Contains(Norm(name));

    public bool IsSystemImage(string image)
    {
        string s = (image ?? "").Trim().Trim('"').ToLowerInvariant();
        // An empty image path counts as system, so an unknown image is never treated as deletable.
        if (s.Length == 0) return true;
        return s.Contains(@"\windows\") || s.Contains(@"\systemroot\") || s.StartsWith(@"systemroot\") || s.StartsWith(@"system32\")
            || s.StartsWith(@"\??\") || s.Contains(@"\driverstore\") || s.Contains("svchost")
            || s.StartsWith(Full(_f.Windows).ToLowerInvariant())
            || s.Contains(@"\system32\") || s.Contains(@"\syswow64\");
    }

    private static string Full(string p)
    {
        // A path that can't be resolved becomes empty, which fails every later prefix comparison.
        try { return System.IO.Path.GetFullPath(p).TrimEnd('\\', '/'); }
        catch { return ""; }
    }

    private static bool Inside(string path, string root)
        => path.StartsWith(Full(root) + "\\", StringComparison.OrdinalIgnoreCase);

    private static bool Same(string a, string b)
        => string.Equals(a, Full(b), StringComparison.OrdinalIgnoreCase);

    public bool FolderAllowed(string path)
    {
        // Valida a forma do caminho de entrada (rejeita UNC, traversal, caminhos relativos).
        if (!System.Text.RegularExpressions.Regex.IsMatch(path ?? "", "^[A-Za-z]:\\\\"))
            return false;
        // After the regex, GetFullPath also removes ".." parts, so the checks below see the real
        // target.
        string p = Full(path);
        if (p.Length < 4 || p[1] != ':') return false;
        // Resolve o caminho longo real antes de qualquer checagem.
        string lp = Full(LongPath(p));
        // A resolved long path shorter than C:\x is ignored, leaving the short path in use.
        if (lp.Length >= 4) p = lp;
        // Rejeita se o caminho ou qualquer pasta acima for symlink/junction.
        if (BehindReparsePoint(p)) return false;
        // Divide os segmentos depois da letra do volume.
        string rest = p.Substring(3);
        if (rest.Length == 0) return false;
        string[] segs = rest.Split('\\', StringSplitOptions.RemoveEmptyEntries);

        if (segs.Any(s => s.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase)))
            return false;

        // Nunca apaga uma pasta protegida nem uma pasta que contenha uma delas.
        foreach (string root in new[] {_f.Windows, _f.ProgramFiles, _f.ProgramFilesX86, _f.ProgramData, _f.UserProfile, _f.AppData, _f.LocalAppData, _f.StartMenuUser, _f.StartMenuCommon, _f.DesktopUser, _f.DesktopCommon, System.IO.Path.GetDirectoryName(Full(_f.UserProfile)) ?? "", System.IO.Path.Combine(_f.LocalAppData, "Programs"), System.IO.Path.Combine(_f.ProgramFiles, "Common Files"), System.IO.Path.Combine(_f.ProgramFilesX86, "Common Files"), _f.Documents, _f.Pictures, _f.Music, _f.Videos, _f.Downloads})
        {
            // Inside(root, p) rejects any ancestor of a protected folder, such as C:\Users or C:\,
            // since deleting it would take the folder with it.
            if (!string.IsNullOrEmpty(root) && (Same(p, root) || Inside(root, p))) return false;
        }
        // Nada dentro da pasta do Windows.
        if (Inside(p, _f.Windows)) return false;
        // OneDrive roots are guarded in both directions: the root itself, anything under it, and
        // anything holding it.
        foreach (string od in _f.OneDrive)
            if (!string.IsNullOrEmpty(od) && (Same(p, od) || Inside(p, od) || Inside(od, p))) return false;
        // Dentro da pasta dos usuários, só o perfil atual; perfis de outros usuários ficam de fora.
        var usersRoot = System.IO.Path.GetDirectoryName(Full(_f.UserProfile));
        // The parent of the user profile is treated as the users root, so other people's profiles
        // stay off limits.
        if (!string.IsNullOrEmpty(usersRoot) && Inside(p, usersRoot) && !Inside(p, _f.UserProfile)) return false;
        // As pastas de dados pessoais (Documentos, Imagens, Músicas, Vídeos, Downloads) nunca são alvo de limpeza.
        foreach (var u in new[] { _f.Documents, _f.Pictures, _f.Music, _f.Videos, _f.Downloads })
            if (!string.IsNullOrEmpty(u) && Inside(p, u)) return false;
        // Only the last segment is checked by name, so a blocked name further up does not block a
        // vendor folder below it.
        if (IsBlockedName(segs[^1]) || Norm(segs[^1]).StartsWith("onedrive"))
            return false;
        if (new[] { "documentsandsettings", "windowsold", "recovery", "systemvolumeinformation", "perflogs", "boot" }.Contains(Norm(segs[0])))
            return false;
        // Dentro do perfil do usuário, bloqueia as pastas pessoais e o que houver abaixo delas.
        if (Inside(p, _f.UserProfile))
        {
            // Cuts off the profile prefix and its backslash, so C:\Users\x\Desktop\App gives
            // Desktop and App.
            var segsUser = p.Substring(Full(_f.UserProfile).Length + 1).Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var personal = new[] { "documents","documentos","pictures","imagens","music","musicas","videos",
                "downloads","transferencias","desktop","areadetrabalho","savedgames","jogossalvos","contacts",
                "favorites","links","searches","3dobjects" };
            if (segsUser.Any(seg => personal.Contains(Norm(seg)))) return false;
        }
        // Na raiz do volume: pastas iniciadas por "$" e "Boot".
        if (segs.Length == 1 && (segs[0].StartsWith("$") || segs[0].Equals("Boot", StringComparison.OrdinalIgnoreCase)))
            return false;
        return true;
    }

    public bool RegistryKeyAllowed(RegHive hive, string path)
    {
        // Surrounding backslashes are trimmed, so "\Software\Acme\" is treated the same as
        // "Software\Acme".
        string p = (path ?? "").Trim('\\');

        // Chaves de Uninstall e App Paths de um programa são aceitas direto.
        if (UninstallKey.IsMatch(p)) return true;

        // Any key not directly under Software or Software\WOW6432Node is refused here, including
        // deeper product subkeys.
        var m = SoftwareKey.Match(p);
        if (!m.Success) return false;

        // HKCU exige o prefixo Software.
        if (hive == RegHive.CurrentUser && !p.StartsWith(@"Software", StringComparison.OrdinalIgnoreCase))
            return false;

        string vendor = m.Groups["a"].Value;
        if (IsBlockedName(vendor)) return false;

        // Returns false only when group b matched and is empty, which stops a key from ending at a
        // bare vendor name.
        if (m.Groups["b"].Success && m.Groups["b"].Value.Length == 0) return false;
        return true;
    }

    public bool RegistryValueAllowed(RegHive hive, string path, string valueName)
    {
        // Without a value name the call would target the key's default value, so it is refused.
        if (string.IsNullOrEmpty(valueName))
            return false;
        // Valores só são removidos em CurrentVersion\Run ou CurrentVersion\RunOnce.
        return RunKey.IsMatch((path ?? "").Trim('\\'));
    }
}
