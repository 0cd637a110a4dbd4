using Microsoft.Win32;

namespace ObvoTor.SuperPack.Core.Network;

/// <summary>
/// Opções do SpeedTest: servidor, conexões paralelas, duração das fases e tamanhos
/// das requisições de carga.
/// </summary>
public sealed class SpeedTestOptions
{
	/// <summary>Base do servidor. Mesma máquina que serve HTML e /__down, /__up, /meta.</summary>
	public string BaseUrl { get; set; } = PingProbe.Local is { } local ? "http://" + local : "https://speedtest.example";

	/// <summary>
	/// Conexões paralelas por fase. Uma conexão só não enche um link rápido — o objetivo
	/// é medir a LINHA, não a conexão.
	/// </summary>
	public int Connections { get; set; } = 6;

	/// <summary>Duração de cada fase (download e upload).</summary>
	public TimeSpan DownloadTime { get; set; } = TimeSpan.FromSeconds(12);
	public TimeSpan UploadTime { get; set; } = TimeSpan.FromSeconds(12);

	/// <summary>
	/// Teto de tráfego por fase — a fase de carga aborta ao bater o teto.
	/// </summary>
	public long MaxBytesPerPhase { get; set; } = 150L * 1024 * 1024 * 1024; // 150 GiB por fase

	/// <summary>
	/// Amostras de latência em repouso (separadas das de carga).
	/// </summary>
	public int IdleSamples { get; set; } = 10;

	/// <summary>Intervalo entre sondagens de latência dentro das fases de carga.</summary>
	public int LatencyIntervalMs { get; set; } = 400;

	/// <summary>Início (s) da janela usada no cálculo da velocidade final.</summary>
	public TimeSpan Warmup { get; set; } = TimeSpan.FromSeconds(2);

	/// <summary>Tamanho de cada requisição do worker de carga.</summary>
	public int DownChunkBytes { get; set; } = 16 * 1024 * 1024;

	/// <summary>Tamanho de cada upload.</summary>
	public int UpChunkBytes { get; set; } = 16 * 1024 * 1024;
}

/// <summary>
/// Últimos resultados do medidor.
/// </summary>
public static class SpeedHistory
{
	/// <summary>Quantos resultados guardar.</summary>
	public const int MaxItems = 50;

	public static string DefaultPath
        => Path.Combine(SolritraInfo.WorkDir, "..", "history", "speedtests.json");

	/// <summary>
	/// Lista do mais novo para o mais antigo. Arquivo ausente ou corrompido vira lista vazia.
	/// </summary>
	public static List<SpeedTestResult> Load(string? path = null)
	{
		try
		{
			path ??= DefaultPath;
			if (!File.Exists(path)) return new List<SpeedTestResult>();
			string json = File.ReadAllText(path);
			// A JSON null file also becomes an empty list.
			return System.Text.Json.JsonSerializer.Deserialize<List<SpeedTestResult>>(json) ?? new List<SpeedTestResult>();
		}
		catch
		{
			return new List<SpeedTestResult>();
		}
	}

	public static void Add(SpeedTestResult r, string? path = null)
	{
		try
		{
			path ??= DefaultPath;
			// Load then rewrite: two concurrent Add calls can lose one of the results.
			List<SpeedTestResult> list = Load(path);
			list.Insert(0, r);
			// New results go first, and entries beyond the first 50 are removed.
			if (list.Count > MaxItems) list.RemoveRange(MaxItems, list.Count - MaxItems);
			// GetFullPath resolves relative paths so GetDirectoryName does not return empty.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
			File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(list,
				new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
		}
		catch { }
	}
}
