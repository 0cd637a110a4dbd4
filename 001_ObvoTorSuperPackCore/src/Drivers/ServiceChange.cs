namespace ObvoTor.SuperPack.Core.Drivers;

/// <summary>A Windows service the driver search turned on, with what it was before, so it can be put back.</summary>
public sealed class ServiceChange
{
    public string Name { get; set; } = "";
    public string Mode { get; set; } = "";
    public bool WasRunning { get; set; }
}
