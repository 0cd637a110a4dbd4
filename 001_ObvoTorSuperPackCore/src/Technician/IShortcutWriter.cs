/*
 * Creates a shortcut file at lnkPath for target, with arguments, description and icon, reporting
 * problems through error.
 */
namespace ObvoTor.SuperPack.Core.Technician;

public interface IShortcutWriter
{
    bool Create(string lnkPath, string target, string arguments, string description,
        string iconPath, out string error);
}
