/*
 * Holds setup progress reports and the final outcome of a run.
 */
namespace ObvoTor.SuperPack.Core.Formatacao;

public sealed record SetupProgress(int Step, int Total, string Text, double Fraction);

public sealed class SetupResult
{
    public bool Ok { get; init; }
    public bool Cancelled { get; init; }
    public string Error { get; init; } = "";
    public FormatState? State { get; init; }
    public List<string> RollbackNotes { get; init; } = new();

    /// <summary>
    /// Success sets only Ok and State: Cancelled stays false, Error is empty and RollbackNotes is
    /// an empty list.
    /// </summary>
    public static SetupResult Success(FormatState s) => new() { Ok = true, State = s };
}
