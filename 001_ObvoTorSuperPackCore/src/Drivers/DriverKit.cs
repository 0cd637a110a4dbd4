using ObvoTor.SuperPack.Core.Tweaks;
using ObvoTor.SuperPack.Core.Tools;

namespace ObvoTor.SuperPack.Core.Drivers;

/// <summary>
/// Junta o serviço de drivers com as dependências de execução (runner e
/// criação de ponto de restauração), para as telas poderem injetar no teste.
/// </summary>
public sealed class DriverKit
{
    /// <summary>
    /// The defaults are the real runner and restore point; tests replace them through init.
    /// </summary>
    public ICommandRunner Runner { get; init; } = new RealCommandRunner();

    /// <summary>Serviço substituto, usado só nos testes. Em produção fica nulo e
    /// cada chamada vê a hora atual — fixar a data aqui congelaria o classificador.</summary>
    public DriverService? ServiceOverride { get; init; }

    private DriverService? _service;

    /// <summary>
    /// Built once on first use, so every screen using this kit shares one service instance.
    /// </summary>
    public DriverService Service => _service ??= ServiceOverride ?? new DriverService(Runner);

    public Func<Task<bool>> RestorePoint { get; init; } =
        () => SystemActions.CreateRestorePointAsync("SOLRITRA - Antes de atualizar drivers");

    public static DriverKit Real() => new();
}
