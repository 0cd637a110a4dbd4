namespace ObvoTor.SuperPack.Core.Payload;

/// <summary>Stale: the payload needs building again.</summary>
public enum PayloadState { NotPrepared, Prepared, Stale }

/// <summary>
/// Phases arrive in declared order: extracting, then verifying, then done.
/// </summary>
public enum PayloadPhase { Extracting, Verifying, Done }
