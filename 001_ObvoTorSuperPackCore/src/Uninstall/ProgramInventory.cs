/*
 * Builds the list of installed programs from the Windows Uninstall registry keys through an
 * IRegistryAccess, or a RealRegistry when none is passed. Load walks every subkey of those roots,
 * and Read turns each one into an InstalledProgram or drops it as hidden. The result is then
 * deduplicated and sorted by name.
 */
using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Uninstall;

public sealed class ProgramInventory
{
    private readonly IRegistryAccess _reg;

    public ProgramInventory(IRegistryAccess? reg = null) => _reg = reg ?? new RealRegistry();

    public List<InstalledProgram> Load()
    {
        var all = new List<InstalledProgram>();
        // HKLM reads both roots, but HKCU reads only the first, so a per-user WOW6432Node key is
        // never listed.
        foreach (var (hive, roots) in new[]
        {
            (RegHive.LocalMachine, UninstallPaths),            // inclui o Wow6432Node
            (RegHive.CurrentUser,  UninstallPaths.Take(1))
        })
        {
            foreach (var root in roots)
                foreach (var k in _reg.SubKeys(hive, root))
                {
                    var p = Read(hive, root + @"\" + k);
                    if (p is not null) all.Add(p);
                }
        }
        // Entries that share a case-insensitive name, an exact version and the HKCU-or-not side
        // collapse to the first one read. An HKLM entry under the native root therefore wins over
        // its WOW6432Node twin.
        return all
             .GroupBy(p => (p.Name.ToLowerInvariant(), p.Version, p.Hive == RegHive.CurrentUser))
             .Select(g => g.First()).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private InstalledProgram? Read(RegHive hive, string path)
    {
        var name = Str(hive, path, "DisplayName").Trim();
        if (name.Length == 0) return null;                       // entrada sem nome não é programa

        // Entradas que o próprio SO esconde do Painel de Controle: componente de sistema,
        // atualização (KB), ou ligadas a outro programa (plugin/lib instalado junto).
        if (Num(hive, path, "SystemComponent") == 1) return null;
        if (Str(hive, path, "ParentKeyName").Length > 0 || Str(hive, path, "ParentDisplayName").Length > 0) return null;
        var releaseType = Str(hive, path, "ReleaseType");
        if (releaseType.Length > 0 && Regex.IsMatch(releaseType, "Update|Hotfix|Security|Service Pack", RegexOptions.IgnoreCase)) return null;
        // Drops names that start with Update, Hotfix or a similar word, names that carry a
        // parenthesized KB number, and names that are only a KB number.
        if (UpdateName.IsMatch(name)) return null;

        DateTime? date = null;
        // Only an eight-digit year-month-day value parses; any other form leaves InstalledOn null.
        if (DateTime.TryParseExact(Str(hive, path, "InstallDate"), "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            date = d;

        // EstimatedSize is taken as kilobytes, so 2048 gives 2,097,152 bytes. InstallLocation also
        // loses its wrapping quotes.
        return new InstalledProgram
        {
            Name = name, Publisher = Str(hive, path, "Publisher").Trim(), Version = Str(hive, path, "DisplayVersion").Trim(),
            InstallLocation = Str(hive, path, "InstallLocation").Trim().Trim('"'),
            UninstallString = Str(hive, path, "UninstallString").Trim(), QuietUninstallString = Str(hive, path, "QuietUninstallString").Trim(),
            SizeBytes = Math.Max(0, Num(hive, path, "EstimatedSize")) * 1024, InstalledOn = date, Hive = hive, KeyPath = path
        };
    }

    private string Str(RegHive h, string p, string n) => _reg.Get(h, p, n) as string ?? "";
    /// <summary>
    /// An int is read as unsigned, so a stored -1 becomes 4294967295. Numeric strings are parsed,
    /// and anything else yields 0.
    /// </summary>
    private long Num(RegHive h, string p, string n) => _reg.Get(h, p, n) switch { int i => (uint)i, long l => l, uint u => u, string s when long.TryParse(s, out var l) => l, _ => 0 };

    private static readonly Regex UpdateName = new(@"^(Update|Security Update|Hotfix|Service Pack)\b.*|\(KB\d{6,8}\)|^KB\d{6,8}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static readonly string[] UninstallPaths =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    };
}
