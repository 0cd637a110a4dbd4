/*
 * Holds the identity of a program being uninstalled for leftover scanning: its name, publisher,
 * install folder, registry hive and key path. From copies exactly these five fields from an
 * InstalledProgram.
 */
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>Dados do programa sendo desinstalado.</summary>
public sealed class ScanTarget
{
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string InstallLocation { get; init; } = "";
    public string KeyPath { get; init; } = "";
    public RegHive Hive { get; init; }

    /// <summary>Adapta um InstalledProgram para varredura.</summary>
    public static ScanTarget From(InstalledProgram p) => new()
    {
        Name = p.Name, Publisher = p.Publisher, InstallLocation = p.InstallLocation,
        Hive = p.Hive, KeyPath = p.KeyPath
    };
}
