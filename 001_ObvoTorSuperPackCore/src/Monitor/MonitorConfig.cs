namespace ObvoTor.SuperPack.Core.Monitor;

/// <summary>
/// Limites de temperatura aplicados pelo monitor.
/// </summary>
public sealed class TempLimits
{
	public int CpuWarn { get; init; }
	public int CpuDanger { get; init; }
	public int GpuWarn { get; init; }
	public int GpuDanger { get; init; }

	/// <summary>
	/// Limites padrão para a CPU detectada. Cada arquitetura tolera uma faixa diferente e usar
	/// o mesmo número para todas dispara alerta à toa. Detecção por palavra-chave do nome do
	/// processador, que é o que o LibreHardwareMonitor entrega como <c>Name</c>.
	/// </summary>
	public static TempLimits For(string? cpuName)
	{
		string n = cpuName ?? "";
		// The order matters: "X3D" names also contain "Ryzen", so X3D must be tested first.
		var (warn, danger) =
			n.Contains("X3D", StringComparison.OrdinalIgnoreCase) ? (82, 89) :
			n.Contains("Ryzen", StringComparison.OrdinalIgnoreCase) ? (88, 94) :
			(n.Contains("Intel", StringComparison.OrdinalIgnoreCase)
			 || n.Contains("Core(", StringComparison.OrdinalIgnoreCase)
			 || n.Contains("Core i", StringComparison.OrdinalIgnoreCase)
			 || n.Contains("Core Ultra", StringComparison.OrdinalIgnoreCase)) ? (90, 98) :
			(85, 95);
		// GPU limits are the same for every CPU; only the CPU pair depends on the model.
		return new TempLimits { CpuWarn = warn, CpuDanger = danger, GpuWarn = 83, GpuDanger = 90 };
	}
}

/// <summary>
/// Configuração do monitor: regras de alerta de temperatura e formas de aviso.
/// </summary>
public sealed class MonitorSettings
{
	/// <summary>false desliga todo alerta; a leitura continua na tela.</summary>
	public bool AlertsEnabled { get; init; } = true;

	/// <summary>Limites por usuário. Null cai no padrão do modelo detectado.</summary>
	public int? CpuWarn { get; init; }
	public int? CpuDanger { get; init; }
	public int? GpuWarn { get; init; }
	public int? GpuDanger { get; init; }

	/// <summary>Limites efetivos para este processador.</summary>
	public TempLimits LimitsFor(string? cpuName)
	{
		TempLimits d = TempLimits.For(cpuName);
		return new TempLimits
		{
			CpuWarn = CpuWarn ?? d.CpuWarn,
			CpuDanger = CpuDanger ?? d.CpuDanger,
			GpuWarn = GpuWarn ?? d.GpuWarn,
			GpuDanger = GpuDanger ?? d.GpuDanger
		};
	}

	/// <summary>true mostra uma notificação do Windows.</summary>
	public bool NotifyWindows { get; init; } = true;

	/// <summary>true toca um som no PC.</summary>
	public bool NotifySound { get; init; } = true;

	/// <summary>Segundos que a leitura precisa ficar acima do limite para disparar o alerta.</summary>
	public int SustainSeconds { get; init; } = 10;

	/// <summary>Minutos entre alertas repetidos no mesmo canal.</summary>
	public int RepeatMinutes { get; init; } = 3;

}
