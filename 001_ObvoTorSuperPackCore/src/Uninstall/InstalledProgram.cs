/*
 * Describes an installed program, with the registry hive and key path of its entry, plus derived
 * text for that key and whether any uninstall command exists.
 */
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Uninstall;

public sealed class InstalledProgram
{
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";
    public string InstallLocation { get; init; } = "";
    public string UninstallString { get; init; } = "";
    public string QuietUninstallString { get; init; } = "";
    public long SizeBytes { get; init; }
    public DateTime? InstalledOn { get; init; }
    public RegHive Hive { get; init; }
    public string KeyPath { get; init; } = "";

    /// <summary>
    /// Text after the last backslash, so @"A\B\App" gives "App"; a path with no backslash is
    /// returned whole.
    /// </summary>
    public string KeyName => KeyPath.Contains('\\') ? KeyPath[(KeyPath.LastIndexOf('\\') + 1)..] : KeyPath;
    /// <summary>
    /// The empty-string defaults mean "no command", so either non-empty command is enough.
    /// </summary>
    public bool HasUninstaller => UninstallString.Length > 0 || QuietUninstallString.Length > 0;
    /// <summary>
    /// Any hive other than CurrentUser is written as HKLM.
    /// </summary>
    public string RegistryText => (Hive == RegHive.CurrentUser ? "HKCU" : "HKLM") + @"\" + KeyPath;
}
