/*
 * Records describing disks, their partitions and a found helper volume.
 */
namespace ObvoTor.SuperPack.Core.Formatacao;

public sealed record DiskPartLine(int Number, long Bytes, string Type, string Label, string Letter);

public sealed record DiskLine(int Number, string Name, long Bytes, List<DiskPartLine> Partitions);

public sealed record HelperVolume(bool Found, string Letter, long Bytes, bool Marker, bool IsSystem)
{
    /// <summary>
    /// True only when the volume was found, carries the marker and is not the system volume.
    /// </summary>
    public bool Removable => Found && Marker && !IsSystem;
}
