using System.Globalization;
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>Tudo que o ffmpeg recebe na linha de comando, como texto puro (para testar sem jogo e sem ffmpeg)</summary>
public static class ClipCommand
{
    /// <summary>Segundos de cada pedaço do buffer (a granularidade para salvar)</summary>
    public const int SegmentSeconds = 2;

    /// <summary>Um caminho já entre aspas para a linha de comando</summary>
    public static string Q(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

    /// <summary>Tamanho de saída quando o usuário limita a altura; 0x0 = tamanho da origem</summary>
    public static (int W, int H) OutputSize(ClipSettings s, ClipTarget t)
    {
        // Returns 0x0 when there is no limit, the source height is unknown, or the source already
        // fits; callers read outH > 0 as "resize".
        if (s.MaxHeight <= 0 || t.SourceHeight <= 0 || t.SourceHeight <= s.MaxHeight) return (0, 0);
        // Rounds the height down to an even number, since 4:2:0 output needs even sizes; for
        // example, MaxHeight 721 becomes 720.
        var h = s.MaxHeight / 2 * 2;
        // The width keeps the source aspect ratio, rounded to even: 2560x1440 limited to 720 gives
        // 2560*720/1440/2 = 640, then *2 = 1280. An unknown width gives -2, which lets scale pick
        // an even width.
        var w = t.SourceWidth > 0 ? (int)Math.Round(t.SourceWidth * (double)h / t.SourceHeight / 2.0) * 2 : -2;
        return (w, h);
    }

    /// <summary>
    /// Argumentos do ffmpeg que captura a tela e vira o buffer (HLS) na pasta.
    /// A captura usa gfxcapture (janela ou tela) quando o ffmpeg tem, senão ddagrab (tela).
    /// Devolve os argumentos e `gpuPath` = true quando quadro E codificação ficam na GPU (NVENC com gfxcapture e sem
    /// redução de tela).
    /// </summary>
    public static string Capture(ClipSettings s, FfmpegCaps caps, ClipTarget t, string bufferDir,
        string? audioInput, string encoder, out bool gpuPath)
    {
        var fps = s.Fps;
        var (outW, outH) = OutputSize(s, t);
        var resize = outH > 0;
        // All three conditions must hold for the GPU path: NVENC, no resize, and gfxcapture
        // available.
        gpuPath = encoder == "h264_nvenc" && !resize && caps.Gfxcapture;

        var monitor = Math.Max(0, t.MonitorIndex);
        // gfxcapture escolhe a janela pelo identificador do Windows quando a origem é a janela
        var restrictWindow = s.Source == "janela" && t.Hwnd != 0;
        // The handle is written with the invariant culture so the filter text does not depend on
        // the user's locale.
        var target = restrictWindow ? $"hwnd={t.Hwnd.ToString(CultureInfo.InvariantCulture)}" : $"monitor_idx={monitor}";
        var desktop = $"ddagrab=output_idx={monitor}:framerate={fps}:draw_mouse=true";

        string frameChain;
        if (caps.Gfxcapture)
        {
            frameChain = $"gfxcapture={target}:max_framerate={fps}:capture_cursor=true:resize_mode=scale_aspect";
        }
        else
        {
            frameChain = desktop;
            gpuPath = false; // ddagrab não captura janelas individuais
        }
        // Com som, o vídeo também recebe o tempo do relógio do Windows (RTCTIME), o mesmo que o som usa
        var audioFilter = audioInput != null
            ? ",setpts=(RTCTIME-RTCSTART)/(TB*1000000)"
            : "";
        // The RTCTIME timestamps are appended after capture, so video and audio come out on the
        // same clock.
        frameChain += audioFilter;

        // Caminho todo-GPU: os quadros ficam na GPU até o encoder. Senão, o quadro vai para a memória, a taxa
        // fica fixa, a tela é reduzida se preciso e tudo termina em NV12
            var frameActionDrop = gpuPath ? frameChain + "[v]" : frameChain + ",hwdownload,format=bgra" + ",fps=" + fps
                + (resize ? $",scale={outW}:{outH}:flags=fast_bilinear" : "") + ",format=nv12[v]";
            // The chains are labelled [a] and [v]; the -map arguments below must use exactly these
            // labels.
            var filter = audioInput != null
                ? $"[0:a]asetpts=(RTCTIME-RTCSTART)/(TB*1000000),aresample=async=1:first_pts=0[a];{frameActionDrop}"
                : frameActionDrop;

        // Bitrate escalado à altura de saída (ou da origem; 1080 quando desconhecida); GOP de 2 s (buffer e
        // seleção do clipe no mesmo grão)
        var kbps = s.VideoKbps(resize ? outH : t.SourceHeight > 0 ? t.SourceHeight : 1080);
        // The GOP is one segment long; for example, 60 fps * 2 s = 120 frames.
        var gop = fps * SegmentSeconds;

        var args = new List<string> { "-hide_banner", "-loglevel", "warning", "-nostats" };
        // Caminho todo GPU, ou captura com ddagrab: inicializar o dispositivo Direct3D 11
        if (gpuPath || (caps.Ddagrab && !caps.Gfxcapture))
        {
            args.AddRange(["-init_hw_device", "d3d11va"]);
        }

        if (audioInput != null)
        {
            // o som entra por pipe (PCM 16 bits, 48 kHz, estéreo), com fila maior que a padrão do ffmpeg
            args.AddRange(["-thread_queue_size", "1024", "-f", "s16le", "-ar", "48000", "-ac", "2", "-i", audioInput]);
        }

        // Q also quotes the stream labels, because the brackets go on the command line.
        args.AddRange(["-filter_complex", Q(filter), "-map", Q("[v]")]);
        if (audioInput != null) args.AddRange(["-map", Q("[a]")]);
        args.AddRange(EncoderArgs(encoder, kbps));

        if (gpuPath)
        {
            // Taxa constante também no caminho de GPU
            args.AddRange(["-fps_mode", "cfr", "-r", fps.ToString()]);
        }

        // Um quadro-chave a cada segmento, para cada pedaço do buffer começar limpo
        args.AddRange(["-g", gop.ToString(), "-force_key_frames", Q($"expr:gte(t,n_forced*{SegmentSeconds})")]);

        if (audioInput != null)
        {
            args.AddRange(["-c:a", "aac", "-b:a", "160k", "-ar", "48000", "-ac", "2"]);
        }
        else
        {
            args.Add("-an");
        }

        // A lista guarda segmentos suficientes para um clipe inteiro, com folga; os mais velhos são apagados
        var neededSeconds = (int)Math.Ceiling(s.ClipSeconds / 2.0) + 3;
        // The list size counts segments, not seconds: ClipSeconds 30 gives ceil(15) + 3 = 18
        // segments, about 36 s.
        args.AddRange(["-f", "hls", "-hls_time", SegmentSeconds.ToString(), "-hls_list_size", neededSeconds.ToString(),
            "-hls_flags", "delete_segments+independent_segments", "-hls_segment_type", "mpegts",
            "-hls_segment_filename", Q(Path.Combine(bufferDir, "seg_%05d.ts")),
            Q(Path.Combine(bufferDir, "live.m3u8"))]);

        // Arguments are joined with single spaces; anything that may contain spaces has already
        // gone through Q.
        return string.Join(" ", args);
    }

    /// <summary>Bloco de codificação de vídeo (o mesmo que o usuário escolhe nos ajustes)</summary>
    public static IEnumerable<string> EncoderArgs(string encoder, int kbps)
    {
        var br = kbps + "k";
        // Bufsize is twice the bitrate; for example, 6000 gives 6000k and 12000k.
        var max = kbps * 2 + "k";
        // Any encoder name not listed falls through to libx264.
        return encoder switch
        {
            "h264_nvenc" => ["-c:v", "h264_nvenc", "-preset", "p4", "-rc", "cbr", "-b:v", br, "-maxrate", br, "-bufsize", max,
                "-bf", "0", "-profile:v", "high"],
            "h264_amf" => ["-c:v", "h264_amf", "-quality", "balanced", "-rc", "cbr", "-b:v", br, "-maxrate", br, "-bf", "0"],
            "h264_qsv" => ["-c:v", "h264_qsv", "-preset", "veryfast", "-b:v", br, "-maxrate", br, "-bf", "0"],
            _ => ["-c:v", "libx264", "-preset", "ultrafast", "-tune", "zerolatency", "-b:v", br, "-maxrate", br, "-bufsize", max,
                "-bf", "0", "-pix_fmt", "yuv420p"]
        };
    }

    /// <summary>Remuxa o clipe do buffer para .mp4 (só cópia de fluxo: milissegundos, e o arquivo abre em todo lugar)</summary>
    public static string Remux(string tsFile, string mp4File, bool hasAudio) =>
        "-hide_banner -loglevel error -y -probesize 200M -analyzeduration 30M -i " + Q(tsFile) + " -c copy " +
        (hasAudio ? "-bsf:a aac_adtstoasc " : "") + "-movflags +faststart " + Q(mp4File);

    /// <summary>Miniatura da grade (320 px, tirada no 1 s)</summary>
    public static string Thumbnail(string mp4File, string jpgFile) =>
        "-hide_banner -loglevel error -y -ss 1 -i " + Q(mp4File) + " -frames:v 1 -vf scale=320:-2 -q:v 4 " + Q(jpgFile);

    /// <summary>ffmpeg -i sem destino: retorna código diferente de zero, só para ler a duração no texto de erro</summary>
    public static string Info(string mp4File) => "-hide_banner -i " + Q(mp4File);

    /// <summary>Lê a duração (em segundos) do texto que o ffmpeg escreve; null se não houver</summary>
    public static double? ParseDuration(string ffmpegOutput)
    {
        // Reads hh:mm:ss with an optional fraction; for example, "Duration: 00:01:02.50" gives
        // 62.5.
        var m = Regex.Match(ffmpegOutput, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
        return m.Success
            ? int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>Nome de arquivo seguro a partir do nome do alvo</summary>
    public static string SafeName(string s)
    {
        // Invalid characters become spaces; repeated spaces are then collapsed, the name is cut at
        // 50 characters, and an empty result becomes "Jogo".
        var clean = new string(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray()).Trim();
        while (clean.Contains("  ")) clean = clean.Replace("  ", " ");
        return clean.Length > 0 ? (clean.Length > 50 ? clean[..50].Trim() : clean) : "Jogo";
    }
}
