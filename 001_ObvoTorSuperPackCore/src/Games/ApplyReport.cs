namespace ObvoTor.SuperPack.Core.Games;

/// <summary>One setting of a game preset, as it is in the file now and as the preset wants it.</summary>
public sealed record PlannedChange(string Label, string Current, string New, PlanStatus Status);

/// <summary>What applying (or undoing) a game preset did.</summary>
public sealed class ApplyReport
{
    public int Changed { get; set; }
    public int AlreadyOk { get; set; }
    public int Skipped { get; set; }
    public int FilesWritten { get; set; }
    public string Backup { get; set; } = "";
    public string Error { get; set; } = "";
    public bool Ok => Error.Length == 0;
}
