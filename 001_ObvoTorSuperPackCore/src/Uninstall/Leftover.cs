/*
 * Describes one leftover found for removal, such as a folder, file, registry key or value, or
 * scheduled task, with its reason, safety level and size. Instances are immutable, so WithSafety
 * builds a copy to reclassify an item, and Display and KindText format it for the user.
 */
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Uninstall;

public sealed class Leftover
{
    public string Target { get; init; } = "";          // caminho (pasta) OU nome do valor/chave
    public string ValueName { get; init; } = "";       // só para registro
    public RegHive Hive { get; init; }
    public LeftoverKind Kind { get; init; }
    public string Reason { get; init; } = "";
    public LeftoverSafety Safety { get; init; }
    public long Bytes { get; init; }
    public string ImagePath { get; init; } = "";

    /// <summary>Uma cópia deste Leftover com o Safety e o motivo trocados.</summary>
    public Leftover WithSafety(LeftoverSafety safety, string reason)
        => new()
        {
            Kind = Kind, Target = Target, Hive = Hive, ValueName = ValueName,
            Safety = safety, Reason = reason, Bytes = Bytes, ImagePath = ImagePath
        };

    /// <summary>
    /// Registry kinds get HKCU\ for CurrentUser and HKLM\ for any other hive, plus the value name
    /// after an arrow. For example, Software\Foo with value Bar gives HKCU\Software\Foo  →  Bar.
    /// Other kinds show Target alone.
    /// </summary>
    public string Display
        => (Kind == LeftoverKind.RegistryKey || Kind == LeftoverKind.RegistryValue)
            ? $"{(Hive == RegHive.CurrentUser ? "HKCU\\" : "HKLM\\")}{Target}{(ValueName.Length > 0 ? "  →  " + ValueName : "")}"
            : Target;

    public string KindText => Kind switch
    {
        LeftoverKind.Folder        => "Pasta",
        LeftoverKind.File          => "Arquivo",
        LeftoverKind.RegistryKey   => "Registro",
        LeftoverKind.RegistryValue => "Registro",
        LeftoverKind.Task          => "Tarefa agendada",
        _                          => "Serviço",
    };
}
