/*
 * Reads physical memory totals from GlobalMemoryStatusEx, sizes the standby cache from three
 * performance counters, and can empty the standby list. Read takes the counter sum away from the
 * available physical memory to report the truly free part. If the status call fails, Read returns
 * the default all-zero state. If any counter fails, standby counts as zero. PurgeStandby first
 * turns on a privilege in the process token and stops with false if that fails. No state is kept
 * between calls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.Core.Games;

public readonly record struct MemoryState(long TotalBytes, long FreeBytes, long StandbyBytes);

/// Standby é a RAM que o Windows guarda como cache de dados já lidos e que pode devolver
/// na hora: esvaziar essa lista libera memória de graça, sem fechar nada.
public sealed class RealMemoryCleaner : IMemoryCleaner
{
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [DllImport("ntdll.dll", EntryPoint = "NtSetSystemInformation")]
    private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValue", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll,
        ref TokenPrivileges state, int length, nint previous, nint returnLength);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;

    public MemoryState Read()
    {
        // The API reads Length as the size of the struct, so it must be set before the call.
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status))
            return default;
        // Example: 8 GiB available with 5 GiB standby reports 3 GiB free. The counters are sampled
        // apart from the status call, so their sum can exceed AvailPhys, and the clamp then keeps
        // free at 0.
        var standby = StandbyBytes();
        // AvailPhys do Windows conta o standby inteiro como disponível — o “livre” real é o resto.
        var free = Math.Max(0, (long)status.AvailPhys - standby);
        return new MemoryState((long)status.TotalPhys, free, standby);
    }

    private static long StandbyBytes()
    {
        long total = 0;
        try
        {
            // All three lists are summed. A failure on any one of them discards the partial total
            // and gives 0.
            foreach (var counter in new[] { "Standby Cache Core Bytes", "Standby Cache Normal Priority Bytes", "Standby Cache Reserve Bytes" })
            {
                using var c = new PerformanceCounter("Memory", counter, true);
                total += (long)c.NextValue();
            }
        }
        catch { return 0; /* sem o contador: só deixa de informar, não esvazia nada */ }
        return total;
    }

    public bool PurgeStandby()
    {
        if (!EnablePrivilege("SeProfileSingleProcessPrivilege"))
            return false;
        var command = MemoryPurgeStandbyList;
        // Success is an NTSTATUS of exactly 0. Any other status returns false.
        return NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int)) == 0;
    }

    private static bool EnablePrivilege(string name)
    {
        const uint TokenAdjustPrivileges = 0x20, TokenQuery = 8, SePrivilegeEnabled = 2;
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
            return false;
        // The token handle is closed on every path once it has been opened, including the early
        // return.
        try
        {
            if (!LookupPrivilegeValue(null, name, out var luid))
                return false;
            var state = new TokenPrivileges { Count = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            // AdjustTokenPrivileges can report success without granting the privilege. The last
            // error, which is nonzero when not all were assigned, decides the result instead of
            // the return value.
            AdjustTokenPrivileges(token, false, ref state, 0, nint.Zero, nint.Zero);
            return Marshal.GetLastWin32Error() == 0;
        }
        finally { CloseHandle(token); }
    }
}
