/*
 * An init-only progress snapshot holding the phase, status text and an optional current rate.
 */
namespace ObvoTor.SuperPack.Core.Network;

public sealed class SpeedProgress
{
    public SpeedPhase Phase { get; init; }
    public string     Text  { get; init; } = "";
    public double?    CurrentMbps { get; init; }
}
