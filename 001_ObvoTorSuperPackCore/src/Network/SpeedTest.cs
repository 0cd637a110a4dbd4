using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Network;

/// <summary>
/// SpeedTest — mede download, upload e latência contra o próprio servidor de teste
/// (o mesmo da página pública).
///
/// O QUE MEDE
/// ──────────
///   velocidade ................ download e upload em fluxo
///   latência em repouso ..... base do ping de jogo e de ligação
///   latência sob carga ...... o buffer inflado (bufferbloat); é o que mais pesa
///                                 em videochamada e jogo
///   jitter em repouso e sob carga
///   ISP, IP, cidade, servidor .. para identificar a conexão
///
/// Método em fluxo: várias conexões abertas em paralelo, um contador acumulado
/// dividido pelo tempo. Uma conexão sozinha não enche um link rápido, então
/// SocketsHttpHandler.MaxConnectionsPerServer recebe o número de conexões da fase.
///
/// Latência é medida com conexões SEPARADAS das de carga, e o HTTP/2 é desligado em
/// todas. É de propósito: com HTTP/2 as requisições de medição viram streams do mesmo
/// socket que está sendo inundado, e a latência sob carga sobe além do que é.
/// </summary>
public sealed class SpeedTest
{
	private readonly SpeedTestOptions _o;

	public SpeedTest(SpeedTestOptions? options = null)
	{
		_o = options ?? new SpeedTestOptions();
	}

	/// <summary>
	/// Conexões de um cliente de carga ou de medição. O HTTP/2 é desligado de propósito:
	/// ele multiplexa streams num socket só, e nos testes comparados ele atrasa as
	/// requisições de medição do teste de latência.
	/// </summary>
	private HttpClient NewClient(int maxConnections)
	{
		// Connection count is clamped to at least 1, so a zero or negative Connections still gives
		// a working handler.
		SocketsHttpHandler handler = new SocketsHttpHandler
		{
			MaxConnectionsPerServer = Math.Max(1, maxConnections),
			PooledConnectionLifetime = TimeSpan.FromMinutes(2),
			AutomaticDecompression = DecompressionMethods.None,
			ConnectTimeout = TimeSpan.FromSeconds(8)
		};
		// The client owns the handler (true), so disposing the client also closes its pooled
		// sockets.
		HttpClient client = new HttpClient(handler, true);
		client.Timeout = TimeSpan.FromSeconds(60);
		// HTTP/1.1 with RequestVersionOrLower keeps each request on its own socket; allowing
		// HTTP/2 would queue probes behind load streams.
		client.DefaultRequestVersion = System.Net.HttpVersion.Version11;
		client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
		client.DefaultRequestHeaders.UserAgent.ParseAdd("SuperPack-Ultimate/" + SolritraInfo.Version);
		// no-cache asks intermediaries not to answer from cache, which would inflate speed and
		// hide latency.
		client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
		return client;
	}

	/// <summary>Roda o teste completo (~30 s). Dispara "progress" em pequenos intervalos.</summary>
	public async Task<SpeedTestResult> RunAsync(IProgress<SpeedProgress>? progress = null, CancellationToken ct = default)
	{
		SpeedTestResult result = new SpeedTestResult();
		// local 'acc' — reporta SpeedProgress ao caller.
		Func<SpeedPhase, string, double?, CancellationToken, Task> acc = (p, text, mbps, _) =>
		{
			progress?.Report(new SpeedProgress { Phase = p, Text = text, CurrentMbps = mbps });
			return Task.CompletedTask;
		};

		await acc(SpeedPhase.Starting, "Iniciando…", null, ct);

		// 1. identificação da conexão ─────────────────────────────
		await acc(SpeedPhase.Info, "Identificando a conexão…", null, ct);
		AdapterInfo? adapter = NetworkAdapters.GetActive().FirstOrDefault();
		result.Interface = adapter?.Name ?? "";
		await FillMetaAsync(result, ct).ConfigureAwait(false);

		// 2. latência em repouso ──────────────────────────────────
		await acc(SpeedPhase.Latency, "Medindo a latência…", null, ct);
		using HttpClient latencyClient = NewClient(1);
		List<double> idle = new List<double>();
		for (int i = 0; i < _o.IdleSamples; i++)
		{
			// Cancellation is checked before each probe so a cancelled run stops within one 80 ms
			// delay.
			ct.ThrowIfCancellationRequested();
			double? t = await ProbeAsync(latencyClient, ct).ConfigureAwait(false);
			// a primeira conexão paga o handshake TLS, não a latência da rede
			if (i > 0 && t is { } v) idle.Add(v);
			await Task.Delay(80, ct).ConfigureAwait(false);
		}
		// Sample 0 is always discarded, so with IdleSamples = 10 at most 9 values count; fewer
		// than 3 answers means the server is unreachable.
		if (idle.Count < 3)
			throw new SpeedTestException("Não consegui falar com o servidor de teste. Verifique a conexão com a internet.");
		result.IdleLatencyMs = idle.Average();
		result.IdleJitterMs = Jitter(idle);

		// 3. download + latência sob carga ────────────────────────
		await acc(SpeedPhase.Download, "Testando o download…", 0, ct);
		(double downMbps, long downBytes, double? downLat, double? downJit) =
			await MeasureLoadAsync(true, _o.DownloadTime, progress, ct).ConfigureAwait(false);
		result.DownloadMbps = downMbps;
		result.DownloadBytes = downBytes;
		result.DownLatencyMs = downLat;
		result.DownJitterMs = downJit;

		// 4. upload + latência sob carga ──────────────────────────
		await acc(SpeedPhase.Upload, "Testando o upload…", 0, ct);
		(double upMbps, long upBytes, double? upLat, double? upJit) =
			await MeasureLoadAsync(false, _o.UploadTime, progress, ct).ConfigureAwait(false);
		result.UploadMbps = upMbps;
		result.UploadBytes = upBytes;
		result.UpLatencyMs = upLat;
		result.UpJitterMs = upJit;

		// Download and upload latencies may be null when no probe answered during that phase.
		result.Bufferbloat = ConnectionRating.BufferbloatGrade(result.IdleLatencyMs, downLat, upLat);
		result.Activities = ConnectionRating.Activities(result);
		result.When = DateTime.Now;
		await acc(SpeedPhase.Done, "Concluído.", null, ct);
		return result;
	}

	/// <summary>Cidade, provedor, servidor e endereço IP a partir do /meta do worker (Cloudflare).</summary>
	private async Task FillMetaAsync(SpeedTestResult r, CancellationToken ct)
	{
		// Metadata is optional: any failure except caller cancellation leaves the fields empty and
		// the test continues.
		try
		{
			using HttpClient c = NewClient(1);
			using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, _o.BaseUrl + "/meta");
			// Origin and Referer mimic a request from the public page on the same server.
			req.Headers.TryAddWithoutValidation("Origin", _o.BaseUrl);
			req.Headers.Referrer = new Uri(_o.BaseUrl + "/");
			using HttpResponseMessage resp = await c.SendAsync(req, ct).ConfigureAwait(false);
			if (!resp.IsSuccessStatusCode) return;
			using JsonDocument doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));

			// local 'str' — lê property string do JSON com fallback "" se não existir / null.
			JsonElement root = doc.RootElement;
			Func<string, string> str = name => root.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
			r.Ip = str("clientIp");
			r.Isp = Titleize(str("asOrganization"));
			string country = str("country");
			string city = str("city");
			// Empty parts are dropped, so a missing city gives just the country and both missing
			// give "".
			r.Location = string.Join(", ", new[] { city, country }.Where(x => x.Length > 0));
			// colo.city is read only when present; a non-string value throws into the catch below.
			if (root.TryGetProperty("colo", out JsonElement colo) && colo.TryGetProperty("city", out JsonElement cc))
				r.Server = cc.GetString() ?? "";
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
		catch { /* o campo vai vazio e o teste segue */ }
	}

	/// <summary>
	/// ISP vem da organização ASN com caixa alta ("INTERLIGA TELECOM") — fica feio.
	/// </summary>
	private static string Titleize(string s)
	{
		if (s.Length == 0) return s;
		// The text is lowercased first because ToTitleCase leaves all-caps words unchanged;
		// "INTERLIGA TELECOM" becomes "Interliga Telecom".
		return System.Globalization.CultureInfo.GetCultureInfo("pt-BR").TextInfo.ToTitleCase(s.ToLowerInvariant());
	}

	/// <summary>Uma amostra de latência. O sample 0 serve de aquecimento da conexão nova.</summary>
	private async Task<double?> ProbeAsync(HttpClient c, CancellationToken ct)
	{
		try
		{
			// Timing covers request, headers and reading the empty body, so it measures one full
			// round trip.
			Stopwatch sw = Stopwatch.StartNew();
			using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, _o.BaseUrl + "/__down?bytes=0");
			using HttpResponseMessage resp = await c.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
			// A failed status returns null, which callers skip instead of counting as latency.
			if (!resp.IsSuccessStatusCode) return null;
			await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
			sw.Stop();
			return sw.Elapsed.TotalMilliseconds;
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
		catch { return null; }
	}

	/// <summary>
	/// Jitter = média das diferenças absolutas entre amostras consecutivas.
	/// Num canal limpo fica perto de zero.
	/// </summary>
	internal static double Jitter(IReadOnlyList<double> v)
	{
		// Fewer than two samples have no consecutive difference, so jitter is 0.
		if (v.Count < 2) return 0;
		double sum = 0;
		// Example: 20, 24, 21 gives (4 + 3) / 2 = 3.5 ms.
		for (int i = 1; i < v.Count; i++) sum += Math.Abs(v[i] - v[i - 1]);
		return sum / (v.Count - 1);
	}

	/// <summary>
	/// Uma fase de carga (download ou upload) com sondagem de latência em paralelo.
	/// O progresso mostra a taxa da JANELA DESLIZANTE de 1 s.
	/// A velocidade final conta os bytes entre a primeira amostra depois do
	/// aquecimento (<see cref="SpeedTestOptions.Warmup"/>) e a última; sem amostras
	/// suficientes, usa os bytes totais divididos pelo tempo total.
	/// </summary>
	private async Task<(double Mbps, long Bytes, double? lat, double? jit)> MeasureLoadAsync(
		bool isDownload, TimeSpan duration, IProgress<SpeedProgress>? progress, CancellationToken ct)
	{
		// Shared by every worker and the monitor; touched only through Interlocked.
		long counter = 0; // Interlocked
		using CancellationTokenSource phaseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		CancellationToken tok = phaseCts.Token;

		// o cliente de carga e o de medição são SEPARADOS de propósito: as sondagens não
		// devem esperar na fila das conexões que estão inundando o link.
		using HttpClient loadClient = NewClient(_o.Connections);
		using HttpClient probeClient = NewClient(1);
		List<(double t, double ms)> loaded = new List<(double, double)>();
		Stopwatch sw = Stopwatch.StartNew();

		// sondagem de latência em paralelo
		Task probes = Task.Run(async () =>
		{
			try
			{
				// The first probe pays connection setup and TLS, so its value is ignored.
				await ProbeAsync(probeClient, tok).ConfigureAwait(false); // warm-up descartado
				while (!tok.IsCancellationRequested)
				{
					double? p = await ProbeAsync(probeClient, tok).ConfigureAwait(false);
					if (p is { } v)
						lock (loaded) loaded.Add((sw.Elapsed.TotalSeconds, v));
					await Task.Delay(_o.LatencyIntervalMs, tok).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException) { }
		}, CancellationToken.None);

		// workers de carga
		List<Task> workers = new List<Task>();
		for (int i = 0; i < _o.Connections; i++)
			workers.Add(Task.Run(() => LoadWorkerAsync(loadClient, isDownload, () => Interlocked.Read(ref counter), n => Interlocked.Add(ref counter, n), tok)));

		// monitor: amostra a cada 250 ms e calcula janela de 1 s
		List<(double t, long bytes)> samples = new List<(double, long)>();
		double lastMbps = 0;
		try
		{
			// The loop ends at the phase duration or when the shared byte count reaches the cap.
			while (sw.Elapsed < duration && Interlocked.Read(ref counter) < _o.MaxBytesPerPhase)
			{
				// The delay uses the caller token, not tok, since tok is cancelled only in the
				// finally below.
				await Task.Delay(250, ct).ConfigureAwait(false);
				double t = sw.Elapsed.TotalSeconds;
				long b = Interlocked.Read(ref counter);
				samples.Add((t, b));
				// Looks for the newest sample at least 1 s old; default(t = 0) means none yet.
				var old = samples.LastOrDefault(s => s.t <= t - 1.0);
				if (old.t > 0 || samples.Count > 4)
				{
					// Before 1 s of history exists, the window falls back to the first sample
					// after more than four samples.
					if (old.t == 0 && samples.Count > 0) old = samples[0];
					double dt = t - old.t;
					// Example: 12,500,000 bytes over 1.0 s gives 12.5e6 * 8 / 1 / 1e6 = 100 Mbps.
					if (dt > 0.2) lastMbps = (b - old.bytes) * 8.0 / dt / 1e6;
				}
				progress?.Report(new SpeedProgress
				{
					Phase = isDownload ? SpeedPhase.Download : SpeedPhase.Upload,
					Text = isDownload ? "Testando o download…" : "Testando o upload…",
					CurrentMbps = lastMbps
				});
			}
		}
		finally
		{
			phaseCts.Cancel();
			// Waits for workers and probes to stop so the counter and loaded are final; their
			// errors are ignored.
			try { await Task.WhenAll(workers.Append(probes)).ConfigureAwait(false); } catch { }
		}
		// A user cancel surfaces here, after cleanup, rather than returning a partial result.
		ct.ThrowIfCancellationRequested();

		long totalBytes = Interlocked.Read(ref counter);
		double totalSec = sw.Elapsed.TotalSeconds;
		double warm = _o.Warmup.TotalSeconds;
		// Cast to nullable so "no sample after warm-up" is null instead of a zero tuple.
		var first = samples.Where(s => s.t >= warm).Cast<(double t, long bytes)?>().FirstOrDefault();
		(double t, long bytes)? last = samples.Count > 0 ? samples[^1] : null;
		double mbps;
		// At least 0.5 s between samples is needed to use the post-warm-up window; otherwise the
		// whole phase is averaged, warm-up included.
		if (first is { } f && last is { } l && l.t - f.t >= 0.5)
			mbps = (l.bytes - f.bytes) * 8.0 / (l.t - f.t) / 1e6;
		else
			mbps = totalSec > 0 ? totalBytes * 8.0 / totalSec / 1e6 : 0;

		// latência média e jitter sob carga
		double? lat = null, jit = null;
		List<double> arr;
		lock (loaded)
		{
			arr = loaded.Where(x => x.t >= warm).Select(x => x.ms).ToList();
			// If every probe fell within warm-up, all of them are used rather than reporting no
			// latency.
			if (arr.Count == 0) arr = loaded.Select(x => x.ms).ToList();
		}
		if (arr.Count > 0) { lat = arr.Average(); jit = Jitter(arr); }

		return (mbps, totalBytes, lat, jit);
	}

	/// <summary>
	/// Um worker de carga: repete requisições de download ou upload até a fase acabar
	/// ou o teto de bytes ser atingido.
	/// </summary>
	private async Task LoadWorkerAsync(HttpClient client, bool isDownload, Func<long> read, Func<int, long> add, CancellationToken tok)
	{
		// Each worker has its own read buffer, because workers run at the same time.
		byte[] buffer = new byte[64 * 1024];
		try
		{
			// The cap is checked only between requests, so a phase can exceed it by up to one
			// request per worker.
			while (!tok.IsCancellationRequested && read() < _o.MaxBytesPerPhase)
			{
				if (isDownload)
				{
					using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, $"{_o.BaseUrl}/__down?bytes={_o.DownChunkBytes}");
					using HttpResponseMessage resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, tok).ConfigureAwait(false);
					// On an error status the worker waits 300 ms before retrying so it does not
					// loop tightly against the server.
					if (!resp.IsSuccessStatusCode) { await Task.Delay(300, tok).ConfigureAwait(false); continue; }
					using Stream s = await resp.Content.ReadAsStreamAsync(tok).ConfigureAwait(false);
					int n;
					// Bytes are counted as they arrive, so the monitor sees progress in the middle
					// of a request.
					while ((n = await s.ReadAsync(buffer, tok).ConfigureAwait(false)) > 0)
						add(n);
				}
				else
				{
					// o conteúdo é gerado sob demanda — não aloca o payload inteiro na memória
					using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, _o.BaseUrl + "/__up")
					{
						Content = new CountingContent(_o.UpChunkBytes, n => add(n))
					};
					using HttpResponseMessage resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, tok).ConfigureAwait(false);
					// The upload body was already counted while it was written, even if the server
					// then rejects it.
					if (!resp.IsSuccessStatusCode) await Task.Delay(300, tok).ConfigureAwait(false);
				}
			}
		}
		catch (OperationCanceledException) { }
		catch { /* conexão caiu — o monitor/timeout encerra a fase */ }
	}

	/// <summary>
	/// Conteúdo de upload que só gera bytes quando é escrito no stream, contando a
	/// quantidade efetivamente enviada.
	/// </summary>
	private sealed class CountingContent : HttpContent
	{
		/// <summary>
		/// One shared random block reused by every upload, so only 64 KiB is ever allocated.
		/// </summary>
		private static readonly byte[] Chunk = MakeChunk();
		private readonly long _length;
		private readonly Action<int> _onWritten;

		public CountingContent(long length, Action<int> onWritten)
		{
			_length = length;
			_onWritten = onWritten;
			Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
		}

		// conteúdo aleatório de propósito: payload fixo seria fácil de comprimir no caminho
		private static byte[] MakeChunk()
		{
			byte[] b = new byte[64 * 1024];
			Random.Shared.NextBytes(b);
			return b;
		}

		protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
			=> await WriteAllAsync(stream, CancellationToken.None).ConfigureAwait(false);

#if NET5_0_OR_GREATER
		protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
			=> await WriteAllAsync(stream, cancellationToken).ConfigureAwait(false);
#endif

		private async Task WriteAllAsync(Stream stream, CancellationToken ct)
		{
			long remaining = _length;
			while (remaining > 0)
			{
				// The last write is shortened to what remains; a 16 MiB body is exactly 256 full
				// blocks.
				int n = (int)Math.Min(Chunk.Length, remaining);
				await stream.WriteAsync(Chunk.AsMemory(0, n), ct).ConfigureAwait(false);
				// The count is added after each write, so cancellation in the middle of a write
				// never counts that block.
				_onWritten(n);
				remaining -= n;
			}
		}

		protected override bool TryComputeLength(out long length)
		{
			length = _length;
			return true; // tamanho conhecido — evita chunked e dá ao servidor o Content-Length
		}
	}
}
