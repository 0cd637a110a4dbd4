namespace ObvoTor.SuperPack.Core.Games;

/// <summary>
/// Topologia logica da CPU (logicos de cada nucleo + CCD L3), obtida por GetLogicalProcessorInformationEx.
/// Populado por leitura real do SO.
/// </summary>
public sealed class CpuTopology
{
    /// <summary>
    /// Logical processor numbers of each core; Cores[i][0] is the one kept by the noSmt filter.
    /// </summary>
    public List<int[]> Cores { get; init; } = new();        // logicos por nucleo: SMT => 2 entradas, senao 1
    public List<int[]> L3Groups { get; init; } = new();     // CCDs (grupos de cache L3)
    public int LogicalCount => Cores.Sum(c => c.Length);
    public bool HasSmt => Cores.Any(c => c.Length > 1);
    public bool HasSecondCcd => L3Groups.Count > 1;

    /// <summary>
    /// Builds numbering 0..n-1 with one L3 group; e.g. 4 cores with SMT gives
    /// {0,1},{2,3},{4,5},{6,7}.
    /// </summary>
    public static CpuTopology Simple(int cores, bool hasSmt) => new()
    {
        Cores = Enumerable.Range(0, cores).Select(i => hasSmt ? new[] { i * 2, i * 2 + 1 } : new[] { i }).ToList(),
        L3Groups = new() { Enumerable.Range(0, hasSmt ? cores * 2 : cores).ToArray() },
    };
}

/// <summary>
/// Calcula a mascara de afinidade a partir das tres opcoes independentes e da topologia.
/// Pura e deterministica. So atua quando o filtro efetivo reduz a um subconjunto valido.
/// </summary>
public static class AffinityPlanner
{
    /// <summary>
    /// noCpu0: deixar o CPU 0 (IRQs, DPC, controladores USB). singleCcd: exige mais que um
    /// CCD (senao nao faz nada, porque, so com um CCD, nao tem onde escolher). noSmt: so o
    /// primeiro logico de cada nucleo. Devolve null se, pela topologia, a escolha nao sirva.
    /// </summary>
    public static ulong? Mask(CpuTopology t, bool noCpu0, bool singleCcd, bool noSmt)
    {
        // No option on means no change to the process affinity.
        if (!noCpu0 && !singleCcd && !noSmt) return null;

        var set = new HashSet<int>(t.Cores.SelectMany(c => c));
        // Keeps only the first logical of each core, e.g. {0,1},{2,3} becomes {0,2}.
        if (noSmt) set = new HashSet<int>(t.Cores.Select(c => c[0]).Where(set.Contains));
        // On a single-CCD CPU this option is ignored rather than treated as a failure.
        if (singleCcd && t.HasSecondCcd) set.IntersectWith(t.L3Groups[0]);
        if (noCpu0) set.Remove(0);

        // An empty set or the full set gives no useful restriction, so null.
        if (set.Count == 0 || set.Count >= t.LogicalCount) return null;

        ulong mask = 0;
        // Only processors 0-63 fit in the 64-bit mask; higher ones are dropped, and null comes
        // back if none remain.
        foreach (var lp in set) if (lp < 64) mask |= 1UL << lp;
        return mask != 0 ? mask : null;
    }

    /// <summary>Quantas das tres opcoes estao ativas (0-3).</summary>
    public static int Count(bool noCpu0, bool singleCcd, bool noSmt) =>
        (noCpu0 ? 1 : 0) + (singleCcd ? 1 : 0) + (noSmt ? 1 : 0);
}
