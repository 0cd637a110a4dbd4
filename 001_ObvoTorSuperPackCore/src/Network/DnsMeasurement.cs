namespace ObvoTor.SuperPack.Core.Network;

/// <summary>Tempo medido de um servidor de DNS (resolução de um nome).
/// <c>MinMs</c>/<c>MedianMs</c> são null onde nenhuma resposta válida chegou.</summary>
public sealed class DnsMeasurement
{
    public required string Server { get; init; }
    public double? MedianMs { get; init; }
    public double? MinMs { get; init; }
    /// <summary>
    /// Answered and Failed count the attempts, which helps judge how much MedianMs and MinMs can be
    /// trusted.
    /// </summary>
    public int Answered { get; init; }
    public int Failed { get; init; }
}
