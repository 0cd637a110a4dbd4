using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Formatacao;

/// <summary>Recursos da página Formatação de Jogos:<br/>
/// inspeção de ISO (<see cref="Inspector"/>), cópia de segurança (<see cref="Backup"/>),
/// instalador assistido (<see cref="Setup"/>), restauração (<see cref="Restore"/>) e
/// verificação do estado do ambiente (<see cref="Diagnostics"/>).</summary>
public sealed class FormatKit
{
    /// <summary>A página injeta as duas.</summary>
    public required ICommandRunner Runner { get; init; }
    public required IIsoMounter Mounter { get; init; }

    /// <summary>Opcionais: quando vêm, substituem os padrões do <see cref="Setup"/>.</summary>
    public Func<string, string>? HelperRootFor { get; init; }
    public Func<string>? SystemBootSdi { get; init; }
    public required FormatStateStore Store { get; init; }
    /// <summary>Pastas repassadas ao <see cref="Restore"/> para procurar o backup.</summary>
    public Func<IEnumerable<string>>? RestoreRoots { get; init; }

    /// <summary>
    /// Built on every access, so each read returns a fresh inspector over the current Runner and
    /// Mounter.
    /// </summary>
    public IsoInspector Inspector => new(Runner, Mounter);
    public FormatDiagnostics Diagnostics => new(Runner, Store);
    /// <summary>
    /// Only Real() sets this; a kit built by object initializer without it leaves Backup null.
    /// </summary>
    public FormatBackupService Backup { get; init; } = null!;
    /// <summary>Criado a cada acesso, com as <see cref="RestoreRoots"/> atuais.</summary>
    public FormatRestoreService Restore
        => new FormatRestoreService(Runner, RestoreRoots);
    public FormatSetupService Setup
    {
        get
        {
            // A new service per access, sharing Store and a fresh Diagnostics over the same runner
            // and store.
            var s = new FormatSetupService(Runner, Mounter, Store, Diagnostics);
            // Só substitui quando vieram; senão o Setup fica com os padrões dele.
            if (HelperRootFor != null) s.HelperRootFor = HelperRootFor;
            if (SystemBootSdi != null) s.SystemBootSdi = SystemBootSdi;
            return s;
        }
    }

    /// <summary>
    /// Wires the real runner into the mounter too, so mounting and commands share one runner; both
    /// Store and Backup get null for their optional arguments.
    /// </summary>
    public static FormatKit Real()
    {
        var r = new RealCommandRunner();
        var m = new RealIsoMounter(r);
        var store = new FormatStateStore(null);
        return new FormatKit
        {
            Runner = r, Mounter = m, Store = store,
            Backup = new FormatBackupService(r, null, null),
        };
    }
}
