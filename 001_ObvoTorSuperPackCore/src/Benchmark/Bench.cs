/*
 * Defines the benchmark's metric catalog and turns raw per-frame times into FPS results.
 * BenchMetrics holds the stable string keys, two definition tables (main metrics and computed
 * extras) and a combined catalog that Find searches by key. FrameStats.FromFrameTimes filters the
 * frame times and computes average FPS and the 1% and 0.1% lows from a slowest-first copy. It then
 * passes both arrays to AddDetails, which fills stability counts and two timelines on the same
 * FpsResult. The timelines follow the order in which frames are supplied.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoTor.SuperPack.Core.Benchmark;

// Catálogo central de métricas do benchmark: chave estável, rótulo, unidade e limiar de variação considerado NEUTRO.
public static class BenchMetrics
{
    // Chaves das métricas.
    public const string Processes = "processes";
    /// <summary>
    /// The definition tables below repeat these keys as string literals rather than using the
    /// constants, so renaming a value here does not change the catalog entries; both must be kept
    /// identical.
    /// </summary>
    public const string Services = "services";
    public const string RamUsed = "ram_used";
    public const string Startup = "startup";
    public const string Boot = "boot";
    public const string CpuIdle = "cpu_idle";
    public const string Jitter = "sys_jitter";
    public const string CpuSingle = "cpu_single";
    public const string CpuMulti = "cpu_multi";
    public const string Ping = "ping";
    public const string NetJitter = "net_jitter";
    public const string FpsAvg = "fps_avg";
    public const string FpsLow1 = "fps_low1";
    public const string ScoreTotal = "score_total";
    public const string ScoreCpu = "score_cpu";
    public const string ScoreGpu = "score_gpu";
    public const string ScoreRam = "score_ram";
    public const string ScoreDisk = "score_disk";
    public const string ScoreResp = "score_resp";
    public const string GpuGflops = "gpu_gflops";
    public const string GpuMemBw = "gpu_membw";
    public const string RamBw = "ram_bw";
    public const string RamTotal = "ram_total";
    public const string RamUsedMax = "ram_used_max";
    public const string RamFreeMin = "ram_free_min";
    public const string DiskRead = "disk_read";
    public const string DiskWrite = "disk_write";
    public const string DiskLatency = "disk_lat";
    public const string DiskIops = "disk_iops";
    public const string CpuTempAvg = "cpu_temp_avg";
    public const string CpuTempMax = "cpu_temp_max";
    public const string GpuTempAvg = "gpu_temp_avg";
    public const string GpuTempMax = "gpu_temp_max";
    public const string CpuClockAvg = "cpu_clock_avg";
    public const string CpuClockMax = "cpu_clock_max";
    public const string GpuClockAvg = "gpu_clock_avg";
    public const string GpuClockMax = "gpu_clock_max";
    public const string FpsStutters = "fps_stutters";
    public const string FpsHitches = "fps_hitches";
    public const string FpsMaxFrame = "fps_maxframe";
    public const string FpsP99Frame = "fps_p99frame";
    public const string FpsDrops = "fps_drops";
    public const string GameCpuTempAvg = "game_cpu_temp_avg";
    public const string GameCpuTempMax = "game_cpu_temp_max";
    public const string GameGpuTempAvg = "game_gpu_temp_avg";
    public const string GameGpuTempMax = "game_gpu_temp_max";
    public const string GameCpuClockAvg = "game_cpu_clock_avg";
    public const string GameGpuClockAvg = "game_gpu_clock_avg";
    public const string GameCpuLoadAvg = "game_cpu_load_avg";
    public const string GameGpuLoadAvg = "game_gpu_load_avg";
    public const string GameRamUsedMax = "game_ram_used_max";

    /// <summary>
    /// Each catalog entry's first argument is the same key string as one of the constants above;
    /// All holds 13 entries and lists FPS first.
    /// </summary>
    public static readonly BenchMetricDef[] All =
    [
        new("fps_avg", "FPS médio", "FPS", 0, false, 3, "Jogo"),
        new("fps_low1", "FPS 1% low", "FPS", 0, false, 3, "Jogo"),
        new("processes", "Processos em execução", "", 0, true, 0, "Sistema"),
        new("services", "Serviços em execução", "", 0, true, 0, "Sistema"),
        new("ram_used", "Memória RAM em uso", "MB", 0, true, 2, "RAM"),
        new("startup", "Programas na inicialização", "", 0, true, 0, "Sistema"),
        new("boot", "Inicialização do Windows", "s", 0, true, 5, "Sistema"),
        new("cpu_idle", "Uso da CPU em repouso", "%", 1, true, 10, "Sistema"),
        new("sys_jitter", "Latência do sistema (p99)", "ms", 2, true, 8, "Sistema"),
        new("cpu_single", "Teste de CPU (1 núcleo)", "ms", 0, true, 4, "CPU"),
        new("cpu_multi", "Teste de CPU (todos os núcleos)", "ms", 0, true, 4, "CPU"),
        new("ping", "Latência de rede", "ms", 1, true, 8, "Rede"),
        new("net_jitter", "Jitter de rede", "ms", 1, true, 15, "Rede"),
    ];

    // Métricas calculadas a partir dos testes, comparáveis entre computadores.
    public static readonly BenchMetricDef[] Extra =
    [
        new("score_total", "Pontuação geral", "pts", 0, false, 3, "Pontuação"),
        new("score_cpu", "Pontuação da CPU", "pts", 0, false, 3, "Pontuação", Oculta: true),
        new("score_gpu", "Pontuação da GPU", "pts", 0, false, 3, "Pontuação", Oculta: true),
        new("score_ram", "Pontuação da RAM", "pts", 0, false, 4, "Pontuação", Oculta: true),
        new("score_disk", "Pontuação do armazenamento", "pts", 0, false, 6, "Pontuação", Oculta: true),
        new("score_resp", "Pontuação de resposta do sistema", "pts", 0, false, 3, "Pontuação", Oculta: true),
        new("gpu_gflops", "Poder de cálculo da GPU", "GFLOPS", 0, false, 4, "GPU", Oculta: true),
        new("gpu_membw", "Banda de memória da GPU", "GB/s", 0, false, 4, "GPU", Oculta: true),
        new("gpu_temp_avg", "Temperatura média da GPU", "°C", 0, true, 3, "GPU", Oculta: true),
        new("gpu_temp_max", "Temperatura máxima da GPU", "°C", 0, true, 3, "GPU", Oculta: true),
        new("gpu_clock_avg", "Clock médio da GPU", "MHz", 0, false, 3, "GPU", Oculta: true),
        new("gpu_clock_max", "Clock máximo da GPU", "MHz", 0, false, 3, "GPU", Oculta: true),
        new("cpu_temp_avg", "Temperatura média da CPU", "°C", 0, true, 3, "CPU", Oculta: true),
        new("cpu_temp_max", "Temperatura máxima da CPU", "°C", 0, true, 3, "CPU", Oculta: true),
        new("cpu_clock_avg", "Clock médio da CPU", "MHz", 0, false, 3, "CPU", Oculta: true),
        new("cpu_clock_max", "Clock máximo da CPU", "MHz", 0, false, 3, "CPU", Oculta: true),
        new("ram_total", "Memória RAM instalada", "MB", 0, false, 0, "RAM", Oculta: true),
        new("ram_used_max", "Uso máximo de RAM no teste", "MB", 0, true, 2, "RAM", Oculta: true),
        new("ram_free_min", "RAM livre no pior momento", "MB", 0, false, 2, "RAM", Oculta: true),
        new("ram_bw", "Velocidade da memória (cópia)", "GB/s", 1, false, 5, "RAM", Oculta: true),
        new("disk_read", "Leitura sequencial", "MB/s", 0, false, 8, "Armazenamento", Oculta: true),
        new("disk_write", "Escrita sequencial", "MB/s", 0, false, 8, "Armazenamento", Oculta: true),
        new("disk_lat", "Tempo de resposta (leitura 4K)", "µs", 0, true, 10, "Armazenamento", Oculta: true),
        new("disk_iops", "Leituras 4K por segundo", "IOPS", 0, false, 10, "Armazenamento", Oculta: true),
        new("fps_p99frame", "Tempo de quadro (p99)", "ms", 1, true, 5, "Jogo", Oculta: true),
        new("fps_maxframe", "Maior tempo de quadro", "ms", 0, true, 25, "Jogo", Oculta: true),
        new("fps_stutters", "Travadinhas (quadros 2,5x mais lentos)", "", 0, true, 15, "Jogo", Oculta: true),
        new("fps_hitches", "Travadas fortes (acima de 50 ms)", "", 0, true, 0, "Jogo", Oculta: true),
        new("fps_drops", "Segundos com queda de FPS", "s", 0, true, 0, "Jogo", Oculta: true),
        new("game_cpu_temp_avg", "Temperatura média da CPU no jogo", "°C", 0, true, 3, "Jogo", Oculta: true),
        new("game_cpu_temp_max", "Temperatura máxima da CPU no jogo", "°C", 0, true, 3, "Jogo", Oculta: true),
        new("game_gpu_temp_avg", "Temperatura média da GPU no jogo", "°C", 0, true, 3, "Jogo", Oculta: true),
        new("game_gpu_temp_max", "Temperatura máxima da GPU no jogo", "°C", 0, true, 3, "Jogo", Oculta: true),
        new("game_cpu_clock_avg", "Clock médio da CPU no jogo", "MHz", 0, false, 3, "Jogo", Oculta: true),
        new("game_gpu_clock_avg", "Clock médio da GPU no jogo", "MHz", 0, false, 3, "Jogo", Oculta: true),
        new("game_cpu_load_avg", "Uso médio da CPU no jogo", "%", 0, true, 8, "Jogo", Oculta: true),
        new("game_gpu_load_avg", "Uso médio da GPU no jogo", "%", 0, false, 8, "Jogo", Oculta: true),
        new("game_ram_used_max", "Uso máximo de RAM no jogo", "MB", 0, true, 2, "Jogo", Oculta: true),
    ];

    // Catálogo completo: pontuações primeiro, depois as métricas principais e as demais.
    public static readonly BenchMetricDef[] Everything = Extra.Take(6).Concat(All).Concat(Extra.Skip(6)).ToArray();

    /// <summary>
    /// Linear scan of Everything with ordinal, case-sensitive string equality; the first match wins
    /// and an unknown key returns null. Everything assumes the first six entries of Extra are the
    /// score_* metrics, so reordering Extra changes which entries come first.
    /// </summary>
    public static BenchMetricDef? Find(string key) => Everything.FirstOrDefault(m => m.Key == key);
}

// Transforma os tempos de cada quadro em FPS médio, FPS 1% low e 0.1% low.
public static class FrameStats
{
    /// <summary>
    /// Serves both as the upper bound for a valid frame and as the milliseconds-per-second factor
    /// in every FPS conversion below, so changing it alters both the filter and the arithmetic.
    /// </summary>
    public const double MaxFrameMs = 1000;
    /// <summary>
    /// Captures with fewer valid frames than this produce no result at all (FromFrameTimes returns
    /// null).
    /// </summary>
    public const int MinFrames = 30;

    // Intervalo (s) entre os pontos da linha do tempo do quadro a quadro (FrameAvgMs/FrameMaxMs).
    public const double SeriesStepSeconds = 0.25;

    /// <summary>
    /// Zero, negative and over-1000 ms values are dropped while input order is kept. If fewer than
    /// 30 frames remain, the result is null rather than an FpsResult with partial values.
    /// </summary>
    public static FpsResult? FromFrameTimes(IEnumerable<double> frameMs, string process)
    {
        // Remove as pausas longas (menus) antes da conta; um quadro não tem mais de 1 segundo.
        var frames = frameMs.Where(ms => ms > 0 && ms <= MaxFrameMs && !double.IsNaN(ms)).ToArray();
        // Example: 40 raw samples of which 12 exceed 1000 ms leaves 28 valid frames, so the method
        // returns null.
        if (frames.Length < MinFrames) return null;
        double total = frames.Sum();

        // Quadros do mais lento ao mais rápido, usados nos lows e nos detalhes.
        double[] slowestFirst = frames.OrderByDescending(ms => ms).ToArray();

        // 1% low / 0.1% low: média dos quadros mais lentos e seu FPS correspondente.
        int count1pc = Math.Max(1, (int)Math.Ceiling(frames.Length * 0.01));
        // Example with 250 frames: ceil(2.5) = 3 slowest frames are averaged for the 1% low, and
        // ceil(0.25) = 1 frame for the 0.1% low. Math.Max keeps at least one frame for small
        // counts.
        double avgWorst = slowestFirst.Take(count1pc).Average();
        int count01 = Math.Max(1, (int)Math.Ceiling(frames.Length * 0.001));
        double worst = slowestFirst.Take(count01).Average();

        // Example: 120 frames summing 2000 ms give Seconds = 2 and AvgFps = 120 * 1000 / 2000 =
        // 60. If the three slowest average 25 ms, Low1Fps = 1000 / 25 = 40.
        var result = new FpsResult
        {
            Process = process,
            Frames = frames.Length,
            Seconds = total / MaxFrameMs,
            AvgFps = frames.Length * MaxFrameMs / total,
            Low1Fps = MaxFrameMs / avgWorst,
            Low01Fps = MaxFrameMs / worst,
        };
        // Must run after the object is built, because AddDetails reads AvgFps to count drop
        // seconds; the sorted copy is passed in so it is not sorted again.
        AddDetails(result, frames, slowestFirst);
        return result;
    }

    // Série/problemas derivados dos mesmos tempos: quedas ao longo do tempo, travadinhas, maior quadro e p99.
    private static void AddDetails(FpsResult r, double[] frames, double[] slowestFirst)
    {
        // Mediana dos tempos de quadro: referência para "travadinha" (quadro muito acima do normal).
        double median = frames.OrderBy(x => x).ElementAt(frames.Length / 2);
        // The median is the element at index Length/2 of an ascending copy, which is the upper
        // middle value for even counts. Example: a median of 10 ms gives a 25 ms limit, while a
        // median of 2 ms gives 5 ms, raised to the 8 ms floor.
        double stutterLimit = Math.Max(median * 2.5, 8); // nunca exige menos de 8 ms (~125 FPS)

        // slowestFirst is sorted descending, so index 0 is the longest frame and no extra scan is
        // needed.
        r.MaxFrameMs = slowestFirst[0];
        // The index floor(n * 0.01) is taken in the descending array. With 250 frames it is index
        // 2, the third slowest. The Math.Min clamp keeps it inside the array.
        r.P99FrameMs = slowestFirst[Math.Min(slowestFirst.Length - 1, (int)Math.Floor(frames.Length * 0.01))];
        // Stutters are relative to this capture's median, while Hitches on the next line use a
        // fixed 50 ms threshold. One slow frame can count in both.
        r.Stutters = frames.Count(ms => ms > stutterLimit);
        r.Hitches = frames.Count(ms => ms > 50); // travada forte (> de 50 ms)

        // Linha do tempo em DOIS níveis. A soma dos quadros é o relógio do jogo (pode ser mais lento que o tempo real).
        r.SeriesStep = SeriesStepSeconds;
        // clock accumulates frame durations in ms, while bucketUntil is kept in seconds and
        // multiplied by MaxFrameMs when compared.
        double clock = 0, bucketUntil = SeriesStepSeconds; // fronteiras da série de quadros (a cada 0.25 s)
        double bucketMs = 0, bucketMax = 0;
        int bucketFrames = 0;
        // windowUntil is already in ms and advances by 1000 per closed window.
        double windowUntil = MaxFrameMs, windowCount = 0, windowMs = 0; // janelas de 1 s (FPS) sobre o mesmo relógio
        foreach (double ms in frames)
        {
            clock += ms;
            bucketMs += ms;
            bucketFrames++;
            bucketMax = Math.Max(bucketMax, ms);
            windowCount++;
            windowMs += ms;
            // A bucket closes on the frame that crosses the boundary, and bucketUntil advances by
            // only one 0.25 s step. Example: a 600 ms first frame closes bucket 0.25, then a 16 ms
            // frame reaching 616 ms immediately closes the 0.5 s bucket with that single frame.
            if (clock >= bucketUntil * MaxFrameMs)
            {
                r.FrameAvgMs.Add((float)(bucketMs / bucketFrames));
                r.FrameMaxMs.Add((float)bucketMax);
                bucketMs = 0; bucketFrames = 0; bucketMax = 0;
                bucketUntil += SeriesStepSeconds;
            }
            // The window's FPS uses its actual summed duration, which can exceed one second.
            // Example: 61 frames totalling 1010 ms give 61 * 1000 / 1010 ≈ 60.4.
            if (clock >= windowUntil)
            {
                r.FpsPerSecond.Add((float)(windowCount * MaxFrameMs / windowMs));
                windowCount = 0; windowMs = 0; windowUntil += MaxFrameMs;
            }
        }
        // A partially filled bucket is flushed as a final point, but leftover frames of an
        // unfinished 1 s window are not added to FpsPerSecond. They therefore never count toward
        // DropSeconds, whose threshold with AvgFps 100 is 60.
        if (bucketFrames > 0) { r.FrameAvgMs.Add((float)(bucketMs / bucketFrames)); r.FrameMaxMs.Add((float)bucketMax); }

        // Segundos "de queda": janelas de ~1 s com FPS abaixo de 60% da média.
        r.DropSeconds = r.FpsPerSecond.Count(f => f < r.AvgFps * 0.6);
    }
}
