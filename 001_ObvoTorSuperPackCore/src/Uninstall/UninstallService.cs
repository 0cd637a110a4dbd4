using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>
/// O que a tela Desinstalar usa: a lista de programas, o desinstalador do programa, a varredura
/// do que sobrou e a remoção do que foi marcado.
/// </summary>
public sealed class UninstallService
{
    private readonly IRegistryAccess _reg;
    private readonly IUninstallRunner _runner;
    private readonly ICommandRunner _cmd;
    private readonly IScanSystem _sys;
    private readonly IFileOps _files;
    private readonly string? _backupRoot;

    public UninstallService(IRegistryAccess? reg = null, IUninstallRunner? runner = null, ICommandRunner? cmd = null,
                            IScanSystem? sys = null, IFileOps? files = null, string? backupRoot = null)
    {
        _reg = reg ?? new RealRegistry();
        _runner = runner ?? new RealUninstallRunner();
        _cmd = cmd ?? new RealCommandRunner();
        _sys = sys ?? new RealScanSystem(_cmd, _reg);
        _files = files ?? new RealFileOps();
        _backupRoot = backupRoot;
    }

    public List<InstalledProgram> Programs() => new ProgramInventory(_reg).Load();

    /// <summary>Roda o desinstalador do programa e espera: (código de saída ou null, motivo).</summary>
    public (int? ExitCode, string Error) RunUninstaller(InstalledProgram p, bool quiet, int timeoutMs)
    {
        var line = UninstallCommand.Build(p, quiet);
        if (line.Length == 0) return (null, "O programa não informa como ser desinstalado.");
        return _runner.Run(line, timeoutMs);
    }

    /// <summary>A entrada do programa ainda está na lista de programas instalados.</summary>
    public bool StillListed(InstalledProgram p)
        => Programs().Any(o => o.Hive == p.Hive && string.Equals(o.KeyPath, p.KeyPath, StringComparison.OrdinalIgnoreCase));

    public List<Leftover> FindLeftovers(ScanTarget target, IReadOnlyList<InstalledProgram> others)
        => new LeftoverScanner(_sys, _reg).Scan(target, others);

    public RemovalReport Remove(string programName, IEnumerable<Leftover> items)
        => new LeftoverRemover(_reg, _cmd, _files, _sys, _backupRoot).Remove(programName, items);
}
