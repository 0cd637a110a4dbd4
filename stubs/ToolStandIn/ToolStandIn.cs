// Stand-in for the Windows programs of the prepared files (cpuz_x64.exe, smartctl.exe, HWiNFO64.exe, the installers
// the SOLRITRA run starts...): the pack (stubs/payload/make_pack.py) holds a copy of this exe under each program's
// name, with the program's shell stand-in beside it as "<name>.sh". Unpacked files have no exec bit, so Mono cannot
// start a shell script from there; a managed exe it starts (with mono), and this one then becomes the script (same
// arguments, output and exit code).
using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.StandIns;

public static class ToolStandIn
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execv(string path, string?[] argv);

    public static int Main(string[] args)
    {
        var script = System.Reflection.Assembly.GetEntryAssembly()!.Location + ".sh";
        execv("/bin/sh", ["/bin/sh", script, .. args, null]);
        Console.Error.WriteLine(script + ": " + Marshal.GetLastWin32Error());
        return 127;
    }
}
