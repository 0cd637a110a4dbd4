namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// One value per repair action in the technician tools.
/// </summary>
public enum TechOptKind { Tweaks, Services, TimerHelper, DiskLabel, WindowsOld, Install }

/// <summary>
/// The timer helper: whether it is installed and running, installing and removing it.
/// </summary>
public interface ITimerHelper
{
    /// <summary>
    /// Installed and Running are separate checks, because an installed helper may be stopped.
    /// </summary>
    bool Installed();
    bool Running();
    bool Install(out string error);
    bool Uninstall(out string error);
}

/// <summary>Renaming the Windows drive.</summary>
public interface IDiskLabel
{
    /// <summary>
    /// Returns the current label of the Windows drive.
    /// </summary>
    string Get();
    bool Set(string label, out string error);
}

/// <summary>Whether the leftover install folder is there and how big, and removing it.</summary>
public interface IWindowsOld
{
    /// <summary>
    /// Call SizeBytes only after this returns true.
    /// </summary>
    bool Exists();
    /// Bytes, or null if it would not count in time.
    long? SizeBytes(int maxMs = 6000);
    bool Remove(out string error);
}
