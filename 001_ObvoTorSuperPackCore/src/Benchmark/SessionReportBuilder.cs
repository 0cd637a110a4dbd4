/*
 * Turns one recorded GameSession into a SessionReport without reading anything from the machine.
 * Build first resamples the sensor samples onto the per-second FPS timeline to make chart series.
 * It then computes averages, peaks and the share of time each part sat at its limit, and uses
 * those shares to pick at most one bottleneck label. Next it appends findings in a fixed order and
 * derives the report's tone, tag and summary from them. Last it fills the table rows, with
 * ToSnapshot and DurationText as helpers and P formatting every number in pt-BR.
 */
using System.Globalization;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Monta o relatório da sessão (<see cref="SessionReport"/>) a partir das leituras já feitas. Puro e
/// reexecutável: apenas calcula a partir da <see cref="GameSession"/> gravada, sem tocar no PC.</summary>
public static class SessionReportBuilder
{
    /// <summary>
    /// Used for every number written into the report, so "0.00" formats like 1.25 come out as
    /// "1,25".
    /// </summary>
    static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    // Limiares dos achados: os limites de uso são percentuais (0-100) e as parcelas são frações da sessão (0-1).
    public const double BelowHzShare = 0.40; public const double GpuLimit = 95.0, CpuLimit = 75.0;
    public const double BottleneckShare = 0.35; public const double VramLimit = 90.0, DiskLimit = 90.0, ExtraShare = 0.25;

    public static SessionReport Build(GameSession s)
    {
        // n, the count of per-second FPS values, sets the length of every chart series and is the
        // divisor for the below-Hz share.
        var fps = s.Fps; var n = fps.FpsPerSecond.Count; var samples = fps.Samples;
        // When WallSeconds is zero or negative, the duration text falls back to the FPS capture's
        // own Seconds. Alerts are copied sorted by time so the history reads in order.
        var r = new SessionReport
        {
            GameName = s.GameName,
            Title = "Relatório de Sessão de " + s.GameName,
            When = s.StartedLocal,
            Seconds = s.WallSeconds, DurationText = DurationText(s.WallSeconds > 0 ? s.WallSeconds : fps.Seconds),
            AvgFps = fps.AvgFps, MonitorHz = s.MonitorHz, Estimated = fps.Estimated, Resolution = fps.Resolution,
            AntiCheat = s.AntiCheat,
            Fps = new List<float>(fps.FpsPerSecond),
            Alerts = s.Alerts.OrderBy(a => a.AtSeconds).ToList(),
        };

        // Séries do gráfico reamostradas para um ponto por segundo de FPS, alinhando o eixo do tempo.
        if (n > 0 && samples.Count > 0)
        {
            // Maps FPS second i onto a sample index by proportion and clamps it to the last
            // sample. With 10 samples and n = 4 the step is 2.5, giving indices 0, 2, 5 and 7. A
            // missing reading becomes NaN rather than a gap, so every series keeps exactly n
            // points.
            float Bucket(Func<SensorSample, double?> pick, int i)
            { var idx = Math.Min(samples.Count - 1, (int)(i * ((double)samples.Count / n))); return (float)(pick(samples[idx]) ?? double.NaN); }
            // Guarda pela PRESENÇA de amostras (e não pelo valor do percentual): a GPU pode passar 0 no início da partida e isso
            // não pode “esconder” o gráfico. Os percentuais (CPU/GPU/RAM/VRAM/disco) ficam 0–100.
            if (samples.Any(x => x.CpuLoad.HasValue))
                r.Cpu = Enumerable.Range(0, n).Select(i => Bucket(x => x.CpuLoad, i)).ToList();
            if (samples.Any(x => x.GpuLoad.HasValue))
                r.Gpu = Enumerable.Range(0, n).Select(i => Bucket(x => x.GpuLoad, i)).ToList();
            // RAM has no nullable percentage, so a sample only counts when used plus available is
            // above zero. For example, 6000 MB used and 10000 MB available gives 37.5%.
            if (samples.Any(x => x.RamUsedMb + x.RamAvailMb > 0))
                r.Ram = Enumerable.Range(0, n).Select(i => Bucket(x => x.RamUsedMb + x.RamAvailMb > 0 ? x.RamUsedMb / (x.RamUsedMb + x.RamAvailMb) * 100 : double.NaN, i)).ToList();
            if (samples.Any(x => VramPct(x).HasValue))
                r.Vram = Enumerable.Range(0, n).Select(i => Bucket(x => VramPct(x), i)).ToList();
            if (samples.Any(x => x.DiskBusy.HasValue))
                r.Disk = Enumerable.Range(0, n).Select(i => Bucket(x => x.DiskBusy, i)).ToList();
        }

        // Returns null instead of 0 when nothing is left after dropping NaNs, so a missing sensor
        // shows as "—" rather than 0%.
        double? Avg(IEnumerable<double> xs) { var l = xs.Where(x => !double.IsNaN(x)).ToList(); return l.Count == 0 ? null : l.Average(); }
        r.AvgCpu = Avg(samples.Where(x => x.CpuLoad.HasValue).Select(x => x.CpuLoad!.Value));
        r.AvgGpu = Avg(samples.Where(x => x.GpuLoad.HasValue).Select(x => x.GpuLoad!.Value));
        // Built from samples, not from the chart series, so averages and peaks use every reading
        // rather than one per second.
        var ramPct = samples.Where(x => x.RamUsedMb + x.RamAvailMb > 0).Select(x => x.RamUsedMb / (x.RamUsedMb + x.RamAvailMb) * 100).ToArray();
        r.AvgRam = ramPct.Length == 0 ? null : ramPct.Average();
        // DefaultIfEmpty(NaN) keeps Max from throwing on an empty sequence, and the NaN is then
        // turned into null. The same pattern follows for GPU load and both temperatures.
        double? maxCpu = samples.Where(x => x.CpuLoad.HasValue).Select(x => x.CpuLoad!.Value).DefaultIfEmpty(double.NaN).Max(); if (double.IsNaN(maxCpu ?? double.NaN)) maxCpu = null;
        double? maxGpu = samples.Where(x => x.GpuLoad.HasValue).Select(x => x.GpuLoad!.Value).DefaultIfEmpty(double.NaN).Max(); if (double.IsNaN(maxGpu ?? double.NaN)) maxGpu = null;
        double? maxTemp = samples.Where(x => x.CpuTemp.HasValue).Select(x => x.CpuTemp!.Value).DefaultIfEmpty(double.NaN).Max(); if (double.IsNaN(maxTemp ?? double.NaN)) maxTemp = null;
        double? maxGpuT = samples.Where(x => x.GpuTemp.HasValue).Select(x => x.GpuTemp!.Value).DefaultIfEmpty(double.NaN).Max(); if (double.IsNaN(maxGpuT ?? double.NaN)) maxGpuT = null;
        // Falls back to 0 rather than null, which keeps the RAM finding's check from firing when
        // there is no data.
        var maxRam = ramPct.Length == 0 ? 0.0 : ramPct.Max();
        var vram = samples.Select(VramPct).Where(x => x.HasValue).Select(x => x!.Value).ToArray();
        var disk = samples.Where(x => x.DiskBusy.HasValue).Select(x => x.DiskBusy!.Value).ToArray();
        var lat = samples.Where(x => x.DiskLatencyMs.HasValue).Select(x => x.DiskLatencyMs!.Value).ToArray();
        r.AvgVram = vram.Length == 0 ? null : vram.Average(); r.MaxVram = vram.Length == 0 ? null : vram.Max();
        r.AvgDisk = disk.Length == 0 ? null : disk.Average(); r.MaxDisk = disk.Length == 0 ? null : disk.Max();
        // Parcela da sessão com VRAM e disco no limite (limiares em porcentagem).
        var vramHigh = vram.Length == 0 ? 0.0 : (double)vram.Count(x => x >= VramLimit) / vram.Length;
        // Counts a sample when the disk is at least 90% busy, or at least 70% busy with latency of
        // 50 ms or more. A null busy or latency makes that comparison false. The count is divided
        // by the number of samples that have a busy reading.
        var diskBusy = disk.Length == 0 ? 0.0 : (double)samples.Count(x => x.DiskBusy >= DiskLimit || (x.DiskBusy >= 70 && x.DiskLatencyMs >= 50)) / disk.Length;
        var diskLat = lat.Length == 0 ? 0.0 : lat.Average();
        // Snapshots somados por nome (apps e processos em segundo plano)
        r.Processes = ToSnapshot(s.Processes);

        // Diagnóstico: gargalo, que uma amostra isolada nunca dispara (exige uma parcela mínima da sessão).
        if (n > 0 && r.Cpu.Count == n && r.Gpu.Count == n)
        {
            int gpu = 0, cpu = 0, both = 0;
            for (int i = 0; i < n; i++)
            {
                // Skips seconds where either value is NaN, so `both` counts only seconds with both
                // readings.
                float g = r.Gpu[i], c = r.Cpu[i]; if (float.IsNaN(g) || float.IsNaN(c)) continue; both++;
                // A second is GPU-bound at 95% or more. It is CPU-bound only at 75% CPU or more
                // while the GPU stays under 90, so a GPU between 90 and 95 counts for neither.
                if (g >= GpuLimit) gpu++; else if (c >= CpuLimit && g < 90) cpu++;
            }
            if (both > 0)
            {
                double gs = (double)gpu / both, cs = (double)cpu / both;
                // GPU wins a tie. With both = 100, gpu = 40 and cpu = 38, the result is "GPU" at
                // 40%. If neither share reaches 0.35, no label is set.
                if (gs >= BottleneckShare && gs >= cs) { r.Bottleneck = "GPU"; r.BottleneckPercent = gs * 100; }
                else if (cs >= BottleneckShare) { r.Bottleneck = "CPU"; r.BottleneckPercent = cs * 100; }
            }
        }
        // VRAM and then disk can replace the CPU/GPU label, but only with a strictly larger
        // percentage. Because disk is checked last, it can also replace VRAM.
        if (vramHigh >= BottleneckShare && (r.Bottleneck is null || vramHigh * 100 > r.BottleneckPercent)) { r.Bottleneck = "VRAM"; r.BottleneckPercent = vramHigh * 100; }
        if (diskBusy >= BottleneckShare && (r.Bottleneck is null || diskBusy * 100 > r.BottleneckPercent)) { r.Bottleneck = "SSD"; r.BottleneckPercent = diskBusy * 100; }

        // Achados em ORDEM FIXA: o "achado principal" é o de tom mais grave, desempatado pela posição nesta ordem.
        var finds = new List<ReportFinding>();
        // Minutes, with a floor of 1, so sessions shorter than a minute do not inflate the
        // per-minute stutter rate and the divisor is never zero.
        var dur = Math.Max(1, (s.WallSeconds > 0 ? s.WallSeconds : fps.Seconds) / 60);
        var hz = s.MonitorHz;
        // Fração de tempo abaixo de 90 % da taxa do monitor.
        double belowHz = hz > 0 && n > 0 ? (double)fps.FpsPerSecond.Count(v => v < hz * 0.9) / n : 0;
        // An average of 0 is treated as no FPS data, so no FPS finding is added. Under 30 is
        // Danger and under 55 is Warning, and both use the same id.
        if (fps.AvgFps > 0 && fps.AvgFps < 30) finds.Add(new ReportFinding("fps-low", ReportTone.Danger, "FPS MUITO BAIXO", "O FPS médio foi de " + P(fps.AvgFps) + ", abaixo do que dá para jogar com conforto. Reduza as definições gráficas e a resolução, feche o que não precisa e confira se o PC não está esquentando demais."));
        else if (fps.AvgFps > 0 && fps.AvgFps < 55) finds.Add(new ReportFinding("fps-low", ReportTone.Warning, "FPS BAIXO", "O FPS médio foi de " + P(fps.AvgFps) + ". Reduza as definições gráficas, feche aplicativos que não estejam sendo usados e confira as temperaturas."));
        // Needs an average of at least 55 FPS, so it never doubles up with the low-FPS finding
        // above.
        if (hz > 0 && belowHz >= 0.4 && fps.AvgFps >= 55)
            finds.Add(new ReportFinding("fps-hz", ReportTone.Warning, "QUEDAS SUSTENTADAS DE FPS", "O seu FPS ficou abaixo da taxa de atualização do monitor (" + P(hz) + " Hz) durante " + P(belowHz * 100) + "% da sessão. O uso em segundo plano, o calor ou as definições gráficas podem estar contribuindo. Feche aplicativos que não estejam sendo usados, verifique as temperaturas e experimente reduzir as definições gráficas."));
        // Each hitch weighs three stutters. For example, 10 stutters and 2 hitches over 120 s
        // gives 16 / 2 = 8 per minute, which is under 12. Five or more hitches fire the finding
        // whatever the rate.
        var perMin = (fps.Stutters + fps.Hitches * 3) / dur;
        if (fps.Hitches >= 5 || perMin >= 12) finds.Add(new ReportFinding("stutters", ReportTone.Warning, "TRAVADAS FREQUENTES", "Foram " + fps.Stutters + " travadinhas e " + fps.Hitches + " travadas fortes (quadros acima de 50 ms). Costuma ser memória cheia, programas em segundo plano ou disco lento. Feche o que não precisa e confira a aba Gargalo."));
        // For example, with a 120 FPS average the threshold is 54, so a 1% low of 50 fires. An
        // average under 60 never fires this finding.
        if (fps.Low1Fps > 0 && fps.AvgFps >= 60 && fps.Low1Fps < fps.AvgFps * 0.45) finds.Add(new ReportFinding("low1", ReportTone.Warning, "QUEDAS BRUSCAS DE FPS", "O 1% low (" + P(fps.Low1Fps) + " FPS) ficou muito abaixo da média (" + P(fps.AvgFps) + "): o jogo cai de vez em quando, mesmo com a média alta."));
        // The bottleneck only becomes a finding when FPS actually suffered. That means an average
        // under 90% of the refresh rate (or under 100 when the rate is unknown), or more than 20%
        // of seconds below the rate.
        if (r.Bottleneck == "GPU" && (fps.AvgFps < (hz > 0 ? hz * 0.9 : 100) || belowHz > 0.2))
            finds.Add(new ReportFinding("gpu", ReportTone.Warning, "PLACA DE VÍDEO NO LIMITE", "A placa de vídeo ficou em " + P(GpuLimit) + "% ou mais em " + P(r.BottleneckPercent) + "% da sessão. Reduza a resolução, as sombras e os efeitos, ou use DLSS/FSR, para ganhar FPS."));
        if (r.Bottleneck == "CPU" && (fps.AvgFps < (hz > 0 ? hz * 0.9 : 100) || belowHz > 0.2))
            finds.Add(new ReportFinding("cpu", ReportTone.Warning, "PROCESSADOR NO LIMITE", "O processador ficou acima de " + P(CpuLimit) + "% em " + P(r.BottleneckPercent) + "% da sessão enquanto a placa de vídeo sobrava. Feche programas em segundo plano e reduza o que pesa na CPU (distância de visão, quantidade de objetos)."));
        // Fires at 25% of samples at the VRAM limit and becomes Danger at 50% or more.
        if (vramHigh >= ExtraShare)
            finds.Add(new ReportFinding("vram", vramHigh >= 0.5 ? ReportTone.Danger : ReportTone.Warning, "MEMÓRIA DE VÍDEO NO LIMITE", "A memória de vídeo ficou acima de " + P(VramLimit) + "% em " + P(vramHigh * 100) + "% da sessão (chegou a " + P(r.MaxVram ?? 0) + "%). Quando ela enche, o jogo passa a usar a RAM e trava. Reduza a qualidade das texturas e a resolução, ou desligue o raytracing."));
        // Fires at 25%, becomes Danger at 60%, and mentions latency only when the average is 20 ms
        // or more.
        if (diskBusy >= ExtraShare)
            finds.Add(new ReportFinding("disk", diskBusy >= 0.6 ? ReportTone.Danger : ReportTone.Warning, "DISCO NO LIMITE", "O disco do jogo ficou praticamente ocupado em " + P(diskBusy * 100) + "% da sessão" + (diskLat >= 20 ? " e demorou em média " + P(diskLat) + " ms para responder" : "") + ". Isso causa travadas de carregamento. Feche o que usa o disco em segundo plano (downloads, atualizações, antivírus) e, se puder, instale o jogo em um SSD."));
        // A null AvgRam makes the first comparison false, so then only the peak against 95
        // (GpuLimit) can fire it.
        if (r.AvgRam >= 90 || maxRam >= GpuLimit)
            finds.Add(new ReportFinding("ram", ReportTone.Warning, "POUCA MEMÓRIA RAM", "A memória RAM chegou a " + P(maxRam) + "% de uso (média " + P(r.AvgRam ?? maxRam) + "%). Feche navegadores e programas abertos: quando a RAM acaba, o Windows usa o disco e o jogo trava."));
        // The lifted comparison is false for null, so .Value is only read when a peak exists. CPU
        // warns at 90 °C and is Danger at 95 °C; the GPU line below uses 85 and 90.
        if (maxTemp >= 90) finds.Add(new ReportFinding("cpu-temp", maxTemp >= 95 ? ReportTone.Danger : ReportTone.Warning, "PROCESSADOR QUENTE", "A CPU chegou a " + P(maxTemp.Value) + " °C. Confira o cooler, a pasta térmica e o fluxo de ar do gabinete."));
        if (maxGpuT >= 85) finds.Add(new ReportFinding("gpu-temp", maxGpuT >= 90 ? ReportTone.Danger : ReportTone.Warning, "PLACA DE VÍDEO QUENTE", "A placa de vídeo chegou a " + P(maxGpuT.Value) + " °C. Confira as ventoinhas e o fluxo de ar do gabinete, ou limite o FPS para a placa trabalhar menos."));
        // Reads the raw session records, not the snapshot, and names only the heaviest background
        // process averaging 5% CPU or more.
        var bg = s.Processes.Where(x => x.Background && x.AvgCpu >= 5).OrderByDescending(x => x.AvgCpu).FirstOrDefault();
        if (bg is not null) finds.Add(new ReportFinding("background", ReportTone.Warning, "PROGRAMAS EM SEGUNDO PLANO", bg.Name + " usou em média " + P(bg.AvgCpu) + "% da CPU em segundo plano durante a partida. Feche ou reduza o que não é necessário."));
        // Added only when no Danger finding exists yet, with a count of alerts at level 2 or
        // above.
        if (s.Alerts.Any(a => a.Level >= 2) && !finds.Any(x => x.Tone == ReportTone.Danger))
            finds.Add(new ReportFinding("alerts", ReportTone.Warning, "ALERTAS GRAVES NA PARTIDA", "O SuperPack avisou " + s.Alerts.Count(a => a.Level >= 2) + " vez(es) de algo grave durante a partida. Veja o histórico de alertas abaixo."));

        // Missing values print as an em dash.
        string Pct(double? x) => x is null ? "—" : P(x.Value) + "%";
        string Deg(double? x) => x is null ? "—" : P(x.Value) + " °C";
        r.Findings = finds;
        // With no findings the tone is Good. The monitor clause is added only if fewer than 10% of
        // seconds were below the refresh rate.
        if (finds.Count == 0)
        {
            r.Tone = ReportTone.Good; r.Tag = "SESSÃO ESTÁVEL";
            r.Summary = "Tudo certo: o FPS médio foi de " + P(fps.AvgFps) + " e se manteve estável" + (hz > 0 && belowHz < 0.1 ? ", acima da taxa de atualização do monitor (" + P(hz) + " Hz) na maior parte do tempo" : "") + ", sem travadas fortes nem calor ou memória no limite.";
        }
        else
        {
            r.Tone = finds.Any(x => x.Tone == ReportTone.Danger) ? ReportTone.Danger : ReportTone.Warning;
            // Orders by the Tone enum value, highest first, and breaks ties by position in the
            // list, so the earliest finding of the top tone becomes the headline. The others are
            // listed after it by lower-cased tag.
            var top = finds.OrderByDescending(x => x.Tone).ThenBy(x => finds.IndexOf(x)).First();
            r.Tag = top.Tag;
            r.Summary = top.Text + (finds.Count > 1 ? " Também apareceu: " + string.Join(", ", finds.Where(x => x != top).Select(x => x.Tag.ToLowerInvariant())) + "." : "");
        }
        r.Rows.Add(new ReportRow("FPS médio", P(fps.AvgFps) + (fps.Estimated ? " (estimado)" : "")));
        // Guarded by n > 0 because Max and Min throw on an empty list.
        if (n > 0) { r.Rows.Add(new ReportRow("FPS máximo", P(r.Fps.Max()))); r.Rows.Add(new ReportRow("FPS mínimo", P(r.Fps.Min()))); }
        r.Rows.Add(new ReportRow("1% low", P(fps.Low1Fps)));
        // The 0.1% low is shown only with at least 1000 frames.
        if (fps.Frames >= 1000) r.Rows.Add(new ReportRow("0,1% low", P(fps.Low01Fps)));
        r.Rows.Add(new ReportRow("Travadas (quadros lentos)", fps.Stutters.ToString(Br)));
        r.Rows.Add(new ReportRow("Travadas fortes (acima de 50 ms)", fps.Hitches.ToString(Br)));
        r.Rows.Add(new ReportRow("Segundos com FPS muito baixo", fps.DropSeconds.ToString(Br)));
        if (fps.Latency is { } latency)
        {
            // Each latency row appears only when its median exists. A missing P95 repeats the
            // median.
            if (latency.DisplayMedMs is not null) r.Rows.Add(new ReportRow("Latência de exibição (mediana / pior 5%)", P(latency.DisplayMedMs.Value) + " ms / " + P(latency.DisplayP95Ms ?? latency.DisplayMedMs.Value) + " ms (estimada)"));
            if (latency.ClickMedMs is not null) r.Rows.Add(new ReportRow("Latência do clique até a tela (mediana / pior 5%)", P(latency.ClickMedMs.Value) + " ms / " + P(latency.ClickP95Ms ?? latency.ClickMedMs.Value) + " ms (estimada)"));
            if (latency.DisplayP99Ms is not null) r.Rows.Add(new ReportRow("Latência de exibição (percentil 99 / oscilação)", P(latency.DisplayP99Ms.Value) + " ms / " + P(latency.DisplayStdDevMs ?? 0) + " ms (estimada)"));
            if (latency.RenderMedMs is not null) r.Rows.Add(new ReportRow("Latência de renderização (mediana)", P(latency.RenderMedMs.Value) + " ms"));
            if (latency.PcMedMs is not null) r.Rows.Add(new ReportRow("Latência do PC (mediana / pior 5%)", P(latency.PcMedMs.Value) + " ms / " + P(latency.PcP95Ms ?? latency.PcMedMs.Value) + " ms"));
            if (latency.CpuBusyMedMs is not null) r.Rows.Add(new ReportRow("CPU ocupada por quadro (mediana)", latency.CpuBusyMedMs.Value.ToString("0.00", Br) + " ms"));
            if (latency.GpuBusyMedMs is not null) r.Rows.Add(new ReportRow("GPU ocupada por quadro (mediana)", latency.GpuBusyMedMs.Value.ToString("0.00", Br) + " ms"));
        }
        r.Rows.Add(new ReportRow("CPU média / máxima", Pct(r.AvgCpu) + " / " + Pct(maxCpu)));
        r.Rows.Add(new ReportRow("GPU média / máxima", Pct(r.AvgGpu) + " / " + Pct(maxGpu)));
        // AvgRam is set whenever ramPct has values, so the ! here is backed by the Length check.
        r.Rows.Add(new ReportRow("RAM média / máxima", ramPct.Length == 0 ? "—" : P(r.AvgRam!.Value) + "% / " + P(maxRam) + "%"));
        if (vram.Length != 0) r.Rows.Add(new ReportRow("VRAM média / máxima", Pct(r.AvgVram) + " / " + Pct(r.MaxVram)));
        if (disk.Length != 0) r.Rows.Add(new ReportRow("Disco ocupado médio / máximo", Pct(r.AvgDisk) + " / " + Pct(r.MaxDisk)));
        if (lat.Length != 0) r.Rows.Add(new ReportRow("Resposta do disco (média / pior)", P(diskLat) + " ms / " + P(lat.Max()) + " ms"));
        r.Rows.Add(new ReportRow("Temperatura máxima da CPU", Deg(maxTemp)));
        r.Rows.Add(new ReportRow("Temperatura máxima da GPU", Deg(maxGpuT)));
        if (fps.Resolution.Length > 0) r.Rows.Add(new ReportRow("Resolução", fps.Resolution));
        if (hz > 0) r.Rows.Add(new ReportRow("Taxa do monitor", P(hz) + " Hz"));
        // A non-empty anti-cheat name also adds a note that temperature and clock are not read.
        if (s.AntiCheat.Length > 0) r.Rows.Add(new ReportRow("Anticheat", s.AntiCheat + " (temperatura e clock não são lidos)"));
        return r;
    }

    /// <summary>VRAM usada em <b>porcentagem</b> (0–100), para o gráfico e os alertas, ou <c>null</c> sem dados válidos.</summary>
    internal static double? VramPct(SensorSample x)
        => x.VramUsedMb is { } u && x.VramTotalMb is { } t && t > 0 ? Math.Clamp(u / t * 100, 0, 100) : null;

    /// <summary>Soma os registros por nome (apps e processos em segundo plano) para o snapshot do relatório.</summary>
    public static ProcessSnapshot ToSnapshot(IEnumerable<SessionProcessRecord> list)
    {
        var all = list.ToList();
        // Splits records by the Background flag and sorts each part by AvgCpu, highest first, with
        // one ProcessUsage per record as given.
        List<ProcessUsage> Items(bool bg) => all.Where(x => x.Background == bg).OrderByDescending(x => x.AvgCpu)
            .Select(x => new ProcessUsage { Name = x.Name, Count = x.Count, CpuPercent = x.AvgCpu }).ToList();
        var apps = Items(false); var back = Items(true);
        // Totals add up each record's CPU percentage, so they can exceed 100 when there are many
        // processes.
        return new ProcessSnapshot { AppsCount = apps.Count, AppsCpu = apps.Sum(x => x.CpuPercent), Apps = apps, BackgroundCount = back.Count, BackgroundCpu = back.Sum(x => x.CpuPercent), Background = back };
    }

    /// <summary>Texto da duração no padrão dos relatórios: "48 min 12 s", "1h 05m" ou "12 s".</summary>
    public static string DurationText(double seconds)
    {
        // Rounds before splitting, so 59.6 s becomes "1 min 00 s".
        var t = (int)Math.Round(seconds);
        // For example, 3725 s gives "1h 02m": seconds are dropped and minutes are padded to two
        // digits.
        if (t >= 3600) return (t / 3600) + "h " + ((t % 3600) / 60).ToString("00") + "m";
        if (t >= 60) return (t / 60) + " min " + (t % 60).ToString("00") + " s";
        return t + " s";
    }

    /// <summary>
    /// Rounds to a whole number with no group separator, so 1234.6 prints as "1235".
    /// </summary>
    static string P(double v) => v.ToString("0", Br);
}
