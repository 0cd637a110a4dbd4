namespace ObvoTor.SuperPack.Core.Payload;

/// <summary>One observed step of a deploy or a revert, in the order they happen.</summary>
public sealed class PayloadProgress
{
    public PayloadPhase Phase { get; init; }
    public string CurrentFile { get; init; } = string.Empty;
    public int Current { get; init; }
    public int Total { get; init; }
}
