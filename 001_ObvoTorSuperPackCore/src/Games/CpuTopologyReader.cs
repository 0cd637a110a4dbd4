using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>
/// Le a topologia real via GetLogicalProcessorInformationEx: nucleos (com os seus logicos SMT)
/// e grupos de cache L3 (CCDs em Ryzen). Sem WMI, sem PowerShell.
/// </summary>
public static class CpuTopologyReader
{
    private const int RelationProcessorCore = 0;
    private const int RelationCache = 2;
    private const int RelationAll = 0xFFFF;
    private const byte CacheUnified = 0, CacheData = 2;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relation, IntPtr buffer, ref int length);

    public static CpuTopology Read()
    {
        try
        {
            int len = 0;
            // First call only asks for the needed buffer size in len; its false result is
            // expected.
            GetLogicalProcessorInformationEx(RelationAll, IntPtr.Zero, ref len);
            var buf = Marshal.AllocHGlobal(len);
            try
            {
                if (!GetLogicalProcessorInformationEx(RelationAll, buf, ref len)) return Fallback();

                var cores = new List<int[]>();
                var l3 = new List<int[]>();
                // Each record starts with Relationship at +0 and Size at +4; Size moves to the
                // next record.
                for (int off = 0; off < len;)
                {
                    int rel = Marshal.ReadInt32(buf, off);
                    int size = Marshal.ReadInt32(buf, off + 4);
                    if (rel == RelationProcessorCore)
                    {
                        // PROCESSOR_RELATIONSHIP (apos o cabecalho de 8 bytes): GroupCount@+22 GroupMask[]@+24 (16 bytes cada)
                        ushort gc = (ushort)Marshal.ReadInt16(buf, off + 8 + 22);
                        var lps = new List<int>();
                        for (int g = 0; g < gc; g++)
                        {
                            long mask = Marshal.ReadInt64(buf, off + 8 + 24 + g * 16);
                            ushort grp = (ushort)Marshal.ReadInt16(buf, off + 8 + 24 + g * 16 + 8);
                            // Only group 0 is kept, since the mask used later covers a single
                            // group of up to 64 processors.
                            if (grp != 0) continue;              // ignora outros processor groups
                            for (int b = 0; b < 64; b++) if ((mask & (1L << b)) != 0) lps.Add(b);
                        }
                        if (lps.Count > 0) cores.Add(lps.ToArray());
                    }
                    else if (rel == RelationCache)
                    {
                        // CACHE_RELATIONSHIP (apos o cabecalho de 8 bytes): Level@+0, Type@+8, GroupMask@+32
                        byte level = Marshal.ReadByte(buf, off + 8);
                        int type = Marshal.ReadInt32(buf, off + 8 + 8);
                        // Only level-3 unified or data caches define CCD groups; instruction and
                        // lower-level caches are skipped.
                        if (level == 3 && (type == CacheUnified || type == CacheData))
                        {
                            long mask = Marshal.ReadInt64(buf, off + 8 + 32);
                            var lps = new List<int>();
                            for (int b = 0; b < 64; b++) if ((mask & (1L << b)) != 0) lps.Add(b);
                            if (lps.Count > 0) l3.Add(lps.ToArray());
                        }
                    }
                    if (size <= 0) break;                        // anti-loop se a resposta for corrompida
                    off += size;
                }

                // With no cores read, the per-logical fallback is used so later code always has at
                // least one core.
                if (cores.Count == 0) return Fallback();

                // Ordena por relevancia: nucleos pelo primeiro logico, CCDs pelo logico minimo.
                // Assim Cores[0]/L3Groups[0] sao sempre "o primeiro" de forma estavel (nao depende da ordem do SO).
                l3 = l3.OrderBy(g => g.Min()).ToList();
                return new CpuTopology
                {
                    Cores = cores.OrderBy(c => c[0]).ToList(),
                    L3Groups = l3,
                };
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return Fallback(); }
    }

    // topologia nao lida: um nucleo por logico, sem SMT
    private static CpuTopology Fallback()
    {
        // Max guarantees at least one core.
        int n = Math.Max(1, Environment.ProcessorCount);
        return CpuTopology.Simple(n, false);
    }
}
