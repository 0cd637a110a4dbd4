/*
 * Picks an uninstall command line. The quiet string is used when asked for and present. MSI
 * product-code keys get msiexec. Otherwise the registered string is used, falling back to the
 * quiet one.
 */
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>Resolve QUAL comando de desinstalação rodar para um programa.</summary>
public static class UninstallCommand
{
    private static readonly Regex Guid = new(@"^\{[0-9A-Fa-f]{8}-([0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}\}$", RegexOptions.Compiled);

    public static string Build(InstalledProgram p, bool quiet = false)
    {
        if (quiet && p.QuietUninstallString.Length > 0) return p.QuietUninstallString;
        // A braced GUID key name with an msiexec or empty uninstall string gets "msiexec.exe /x";
        // quiet mode adds /qn.
        if (Guid.IsMatch(p.KeyName) &&
            (p.UninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase) ||
             p.UninstallString.Length == 0))
            return "msiexec.exe /x " + p.KeyName + (quiet ? " /qn /norestart" : " /norestart");
        return p.UninstallString.Length > 0 ? p.UninstallString : p.QuietUninstallString;
    }
}
