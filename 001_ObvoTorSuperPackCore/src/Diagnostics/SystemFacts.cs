namespace ObvoTor.SuperPack.Core.Diagnostics;

/// <summary>Fatos do Windows que mudam devagar (lidos em segundo plano para o Início). Null = não deu pra ler.</summary>
public sealed class SystemFacts
{
    public int Processes { get; init; }
    /// <summary>Quanto o Windows levou para ligar, em segundos.</summary>
    public double? BootSeconds { get; init; }
    public PcHardware? Hardware { get; init; }
    /// <summary>O Windows espera um reinício (atualização ou arquivo preso).</summary>
    public bool PendingReboot { get; init; }
    public double DiskTotalGb { get; init; }
    public double DiskFreeGb { get; init; }
    public double DiskFreePercent => DiskTotalGb > 0 ? DiskFreeGb / DiskTotalGb * 100.0 : 0;
    /// <summary>Programas ligados para abrir com o Windows.</summary>
    public int StartupItems { get; init; }
}

/// <summary>As cinco linhas do cartão "Seu PC".</summary>
public sealed record PcHardware(string Processor, string Graphics, string Memory, string Storage, string System);

/// <summary>De onde o Início e o monitor leem o PC: amostras ao vivo e os fatos lentos.</summary>
public interface IHomeData : IDisposable
{
    /// <summary>Uma leitura; sem <paramref name="readSensors"/> fica só o uso (sem temperaturas nem clocks).</summary>
    LiveUsage Sample(bool readSensors);
    /// <summary>Solta os sensores (voltam a abrir na próxima leitura com sensores).</summary>
    void ReleaseSensors();
    Task<SystemFacts> ReadFactsAsync();
}
