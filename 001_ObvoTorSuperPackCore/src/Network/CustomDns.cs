/*
 * Plain settable holder for a named primary and secondary DNS pair.
 */
namespace ObvoTor.SuperPack.Core.Network;

public sealed class CustomDns
{
    public string Name { get; set; } = "";
    public string Primary { get; set; } = "";
    public string Secondary { get; set; } = "";
}
