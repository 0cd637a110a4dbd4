namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>How bad a recorded crash or problem was.</summary>
public enum TechErrorSeverity { Info, Warning, Critical }

/// <summary>What kind of event it was.</summary>
public enum TechErrorKind { Cpu, Memory, Gpu, Crash, Other }

/// <summary>Reads Windows events between two local times.</summary>
public interface IWinEventSource
{
    /// <summary>
    /// Both bounds are local times, not UTC.
    /// </summary>
    IReadOnlyList<RawWinEvent> Read(DateTime fromLocal, DateTime toLocal);
    /// <summary>
    /// Holds the text of the last failed read.
    /// </summary>
    string LastError { get; }
}
