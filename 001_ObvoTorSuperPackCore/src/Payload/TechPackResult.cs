/*
 * Holds an operation's outcome as a success flag plus error text.
 */
namespace ObvoTor.SuperPack.Core.Payload
{
    /// <summary>
    /// Error starts as an empty string when it is not set.
    /// </summary>
    public sealed class TechPackResult { public bool Ok { get; init; } public string Error { get; init; } = ""; }
}
