namespace ObvoTor.SuperPack.Core.Payload;

/// <summary>Stale: the payload needs building again.</summary>
public enum PayloadState { NotPrepared, Prepared, Stale, Ready = Prepared, Ok = Prepared, Installed = Prepared, Missing = Stale }

/// <summary>
/// Phases arrive in declared order: extracting, then verifying, then done.
/// </summary>
public enum PayloadPhase { Extracting, Verifying, Done }
