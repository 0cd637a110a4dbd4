/*
 * Creates a Windows .lnk file through late-bound COM calls on WScript.Shell. It sets the target,
 * arguments, description, icon and a working directory taken from the target's folder. Any
 * failure, including a missing ProgID, returns false with the exception message in error.
 */
namespace ObvoTor.SuperPack.Core.Technician.Tools;

/// <summary>Grava o .lnk pelo WScript.Shell do Windows (COM).</summary>
public sealed class ShellShortcutWriter : IShortcutWriter
{
    public bool Create(string lnkPath, string target, string arguments, string description,
        string iconPath, out string error)
    {
        error = "";
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell indisponível.");
            dynamic shell = Activator.CreateInstance(type)!;
            dynamic link = shell.CreateShortcut(lnkPath);
            link.TargetPath = target;
            link.Arguments = arguments;
            link.Description = description;
            link.IconLocation = iconPath;
            link.WorkingDirectory = Path.GetDirectoryName(target) ?? "";
            link.Save();
            return true;
        }
        catch (Exception ex) { error = ex.Message; return false; }
    }
}
