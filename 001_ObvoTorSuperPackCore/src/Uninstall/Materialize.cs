namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>
/// The seam the read-only scans go through: reading files and registry is
/// the App's; everything about WHAT to find stays in Core.
/// </summary>
public interface IScanSystem
{
    /// Windows paths the folder scan reads.
    ScanFolders Folders { get; }
    /// <summary>
    /// All file and registry reads go through these members, so tests can fake the machine.
    /// </summary>
    bool DirExists(string path);
    bool FileExists(string path);
    /// Immediate subfolder paths.
    IReadOnlyList<string> SubDirs(string path);
    /// Paths of files whose name matches the pattern.
    IReadOnlyList<string> Files(string dir, string pattern, bool recursive);
    /// <summary>
    /// Returns the total size in bytes for the given folder path.
    /// </summary>
    long DirSize(string path);
    /// No files and no subfolders.
    bool IsDirEmpty(string path);
    /// <summary>
    /// Flags folders that hold user data, so a scan can hold them back from automatic removal.
    /// </summary>
    bool LooksLikeUserData(string path);
    /// The target a shortcut points at.
    string ShortcutTarget(string lnk);
    /// Name + command line of every scheduled task.
    IReadOnlyList<(string Name, string Command)> Tasks();
    /// Name, display name + binary path of every service.
    IReadOnlyList<(string Name, string DisplayName, string Path)> Services();
}

/// <summary>
/// Removing an item by sending it to the Recycle Bin.
/// </summary>
public interface IFileOps
{
    /// True if the item was moved to the Recycle Bin.
    bool Recycle(string path, bool isDirectory, out string error);
}
