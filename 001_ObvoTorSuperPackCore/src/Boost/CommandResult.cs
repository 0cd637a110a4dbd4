namespace ObvoTor.SuperPack.Core.Boost;

/// <summary>What an external command left behind: exit code, stdout+stderr text, and whether it ran out of time.</summary>
public sealed record CommandResult(int ExitCode, string Output, bool TimedOut);
