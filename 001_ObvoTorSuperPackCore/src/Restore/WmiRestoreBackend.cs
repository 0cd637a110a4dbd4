/*
 * Carries out each restore-point operation against the local root\default SystemRestore WMI class,
 * running every call on the thread pool through Task.Run so callers can await it. Listing queries
 * all rows and maps each one to a RestorePoint. Enable, CreateRestorePoint and Restore are invoked
 * as class methods, and the create and restore calls hand the method's ReturnValue back as an int
 * for the caller to interpret. RestartNow asks Windows to reboot, which a scheduled restore needs
 * in order to finish.
 */
using System.Management;
using System.Threading.Tasks;

namespace ObvoTor.SuperPack.Core.Restore;

/// <summary>Production backend: the root\default SystemRestore WMI class.</summary>
public sealed class WmiRestoreBackend : IRestoreBackend
{
    private static ManagementClass Class()
        => new(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null);

    public Task<System.Collections.Generic.IReadOnlyList<RestorePoint>> ListAsync() => Task.Run(() =>
    {
        var list = new System.Collections.Generic.List<RestorePoint>();
        var scope = new ManagementScope(@"\\.\root\default");
        scope.Connect();
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM SystemRestore"));
        foreach (ManagementObject mo in searcher.Get())
        {
            // A row whose fields fail to convert is dropped instead of failing the whole list, and
            // each ManagementObject is disposed as soon as it has been read.
            try
            {
                list.Add(new RestorePoint
                {
                    SequenceNumber = System.Convert.ToInt32(mo["SequenceNumber"]),
                    Description = System.Convert.ToString(mo["Description"]) ?? "",
                    CreatedLocal = ManagementDateTimeConverter.ToDateTime(
                        System.Convert.ToString(mo["CreationTime"])),
                    Type = System.Convert.ToInt32(mo["RestorePointType"]),
                });
            }
            catch { /* malformed row */ }
            finally { mo.Dispose(); }
        }
        return (System.Collections.Generic.IReadOnlyList<RestorePoint>)list;
    });

    // WaitTillEnabled blocks until protection is up.
    public Task EnableProtectionAsync() => Task.Run(() =>
    {
        using var cls = Class();
        var p = cls.GetMethodParameters("Enable");
        // Protection is switched on only for the system drive: a SystemDrive of "C:" gives "C:\".
        p["Drive"] = System.Environment.GetEnvironmentVariable("SystemDrive") + "\\";
        p["WaitTillEnabled"] = true;
        cls.InvokeMethod("Enable", p, null);
    });

    public Task<int> CreateAsync(string description) => Task.Run(() =>
    {
        using var cls = Class();
        var p = cls.GetMethodParameters("CreateRestorePoint");
        p["Description"] = description;
        p["RestorePointType"] = (uint)12;      // MODIFY_SETTINGS
        p["EventType"] = (uint)100;            // BEGIN_SYSTEM_CHANGE
        var r = cls.InvokeMethod("CreateRestorePoint", p, null);
        // The raw code is returned unchanged; RestorePointService treats 0 as success and maps the
        // others to messages.
        return System.Convert.ToInt32(r["ReturnValue"]);
    });

    public Task<int> RestoreAsync(int sequenceNumber) => Task.Run(() =>
    {
        using var cls = Class();
        var p = cls.GetMethodParameters("Restore");
        p["SequenceNumber"] = (uint)sequenceNumber;
        var r = cls.InvokeMethod("Restore", p, null);
        return System.Convert.ToInt32(r["ReturnValue"]);
    });

    /// <summary>
    /// shutdown.exe with /r /t 10 restarts after a ten-second delay and shows the quoted message;
    /// the process is not waited on.
    /// </summary>
    public void RestartNow()
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "shutdown.exe", "/r /t 10 /c \"SuperPack: restaurando o Windows\"")
        { UseShellExecute = false, CreateNoWindow = true });
}
