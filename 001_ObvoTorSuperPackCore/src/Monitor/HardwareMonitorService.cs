using ObvoTor.SuperPack.Core.Diagnostics;
using LibreHardwareMonitor.Hardware;

namespace ObvoTor.SuperPack.Core.Monitor;

/// <summary>
/// HardwareMonitorService — o motor de leitura contínua.
///
/// Dono do CICLO DE VIDA dos sensores e do timer. A cadência alterna entre rápida (1 s)
/// e lenta (3 s) conforme <see cref="Fast"/>.
///
/// Por que um SERVIÇO em vez de um timer na tela: o monitor pode rodar em SEGUNDO PLANO
/// (minimizado na bandeja) recebendo alertas de calor, e a janela pode fechar sem que o
/// sistema deixe de vigiar a temperatura. Também dá UM ponto só de leitura para o app inteiro.
/// </summary>
public sealed class HardwareMonitorService : IDisposable
{
	private readonly IHomeData _data;
	private readonly Func<MonitorSettings> _settings;
	private readonly Func<DateTime> _clock;
	private readonly TempAlertEngine _engine = new TempAlertEngine();
	private readonly List<LiveUsage> _history = new List<LiveUsage>();
	private readonly object _gate = new object();
	private CancellationTokenSource? _cts;
	private volatile bool _fast = true;
	private volatile bool _sensorsPaused;
	private bool _released;

	/// <summary>Período do polling rápido em ms (1 s).</summary>
	public int FastMs { get; set; } = 1000;

	/// <summary>Período do polling lento em ms (3 s).</summary>
	public int SlowMs { get; set; } = 3000;

	/// <summary>Última leitura completa (null antes da primeira amostra).</summary>
	public LiveUsage? Last { get; private set; }

	/// <summary>Disparado a cada amostra, em thread de polling — o chamador marshala para a UI.</summary>
	public event Action<LiveUsage>? Sampled;

	/// <summary>Disparado quando um limite é atravessado e a confirmação vence.</summary>
	public event Action<TempAlert>? Alert;

	/// <summary>Nome da CPU detectado pelo sensor; define os limites por modelo.</summary>
	public string? CpuName { get; set; }

	/// <summary>Nível atual do canal de CPU.</summary>
	public TempLevel CpuLevel => _engine.CpuLevel;

	/// <summary>Nível atual do canal de GPU.</summary>
	public TempLevel GpuLevel => _engine.GpuLevel;

	/// <summary>Limites em vigência (padrão por CPU com eventuais ajustes do usuário aplicados).</summary>
	public TempLimits Limits => _settings().LimitsFor(CpuName);

	/// <summary>
	/// Pausa a leitura de sensores (por exemplo, com o monitor oculto na bandeja): os sensores
	/// são liberados uma vez e as amostras seguem sem eles até a pausa acabar.
	/// </summary>
	public bool SensorsPaused { get => _sensorsPaused; set => _sensorsPaused = value; }

	/// <summary>Alterna a cadência sem reiniciar o timer.</summary>
	public bool Fast { get => _fast; set => _fast = value; }

	public HardwareMonitorService(IHomeData data, Func<MonitorSettings> settings, Func<DateTime>? clock = null)
	{
		_data = data;
		_settings = settings;
		_clock = clock ?? (() => DateTime.Now);
	}

	/// <summary>Histórico das amostras recentes (thread-safe), para desenhar o gráfico.</summary>
	public IReadOnlyList<LiveUsage> History()
	{
		lock (_gate) return _history.ToArray();
	}

	/// <summary>
	/// Uma leitura síncrona: coleta, guarda, alimenta o motor de alertas e dispara os eventos.
	/// Exposta para teste sem thread — quem decide avançar o tempo é o chamador.
	/// </summary>
	public LiveUsage Tick()
	{
		bool pause = _sensorsPaused;
		// Sensors are released once per pause; _released goes back to false when the pause ends,
		// allowing the next release.
		if (pause && !_released)
		{
			try { _data.ReleaseSensors(); } catch { }
			_released = true;
		}
		else if (!pause)
		{
			_released = false;
		}

		// The argument tells the data source whether to read sensors; while paused, a sample is
		// still produced.
		LiveUsage sample = _data.Sample(!pause);
		// Settings are read once per tick so limits and alert rules come from the same snapshot.
		MonitorSettings settings = _settings();
		lock (_gate)
		{
			Last = sample;
			_history.Add(sample);
			// Oldest sample is dropped, keeping at most 120 entries.
			if (_history.Count > HistoryCapacity) _history.RemoveAt(0);
		}

		TempLimits lim = settings.LimitsFor(CpuName);
		var alerts = _engine.Evaluate(sample.CpuTemp, sample.GpuTemp, lim, settings, _clock());
		foreach (TempAlert a in alerts)
		{
			// Handler exceptions are swallowed so one bad subscriber does not stop other alerts or
			// the polling loop.
			try { Alert?.Invoke(a); } catch { }
		}

		try { Sampled?.Invoke(sample); } catch { }
		return sample;
	}

	/// <summary>Capacidade do histórico em amostras (2 minutos no polling rápido).</summary>
	public const int HistoryCapacity = 120;

	/// <summary>Liga o polling. Idempotente: chamar duas vezes não cria dois timers.</summary>
	public void Start()
	{
		// Start is safe to call twice only from one thread; the check is not atomic.
		if (_cts is not null) return;
		_cts = new CancellationTokenSource();
		var ct = _cts.Token;
		_ = Task.Run(async () =>
		{
			while (!ct.IsCancellationRequested)
			{
				try { Tick(); } catch { }
				// Cadence is read on every loop, so changes to Fast apply on the next wait;
				// cancellation ends the loop through the catch.
				try { await Task.Delay(_fast ? FastMs : SlowMs, ct); }
				catch { break; }
			}
		}, ct);
	}

	/// <summary>Desliga o polling. Os sensores ficam vivos (próxima Start não os reconstrói).</summary>
	public void Stop()
	{
		try { _cts?.Cancel(); } catch { }
		// A later Start builds a new loop; the old one exits on its cancelled token.
		_cts = null;
	}

	public void Dispose()
	{
		Stop();
		// Stop does not release sensors; only Dispose disposes the data source.
		try { _data.Dispose(); } catch { }
	}
}
