namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>Um clipe da pasta, já com os dados que a tela usa (data/hora do arquivo, tamanho, miniatura, duração).</summary>
public sealed class ClipEntry
{
    /// <summary>O caminho inteiro do .mp4 (é nesse arquivo que opera o Apagar).</summary>
    public string Path { get; init; } = "";
    /// <summary>O nome que aparece na grade — o do arquivo sem a extensão.</summary>
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    /// <summary>A data e a hora de gravação (a data do arquivo, no horário da máquina).</summary>
    public DateTime WhenLocal { get; init; }
    /// <summary>O tamanho em bytes.</summary>
    public long Bytes { get; init; }
    /// <summary>O caminho do .jpg pequeno; null quando a pasta de miniaturas não tem esse arquivo.</summary>
    public string? Thumb { get; set; }
    /// <summary>A duração em segundos; null quando o FFmpeg não informou, ou antes de medir.</summary>
    public double? Seconds { get; set; }
    /// <summary>É uma gravação em andamento, não um clipe guardado: o nome começa por "Gravação".</summary>
    public bool IsRecording => Name.StartsWith("Gravação", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A pasta dos clipes: lista os .mp4, apaga um, e tira a miniatura e a duração pelo FFmpeg.
/// Tudo é melhor tentativa: falha é null, nunca exceção (os clipes aparecem de qualquer forma, sem a miniatura ou a duração que não vieram).</summary>
public sealed class ClipLibrary
{
    private readonly Func<string> _dir;
    private readonly IClipHost _host;
    /// <summary>O caminho do ffmpeg.exe; null quando ele não está instalado.</summary>
    private readonly Func<string?> _exe;

    /// <summary>A duração de cada clipe, já medida (null quando o ffmpeg não informou).</summary>
    private readonly Dictionary<string, double?> _durations = new(StringComparer.OrdinalIgnoreCase);

    public ClipLibrary(Func<string> dir, IClipHost host, Func<string?> exe)
    {
        _dir = dir;
        _host = host;
        _exe = exe;
    }

    /// <summary>A pasta .miniaturas (dentro da pasta dos clipes; só os .mp4 do topo são listados, então essa subpasta não atrapalha).</summary>
    public string ThumbDir => Path.Combine(_dir(), ".miniaturas");

    public string ThumbPath(string mp4) => Path.Combine(ThumbDir, Path.GetFileNameWithoutExtension(mp4) + ".jpg");

    /// <summary>Os clipes, do mais novo pro mais velho.</summary>
    public List<ClipEntry> List()
    {
        var list = new List<ClipEntry>();
        try
        {
            string dir = _dir();
            if (!Directory.Exists(dir)) return list;
            // TopDirectoryOnly keeps the .miniaturas subfolder and anything nested out of the
            // list.
            foreach (string f in Directory.EnumerateFiles(dir, "*.mp4", SearchOption.TopDirectoryOnly))
            {
                var fi = new FileInfo(f);
                string thumb = ThumbPath(f);
                list.Add(new ClipEntry
                {
                    Path = f,
                    WhenLocal = fi.LastWriteTime,
                    Bytes = fi.Length,
                    Thumb = File.Exists(thumb) ? thumb : null,
                    Seconds = _durations.TryGetValue(f, out double? s) ? s : null,
                });
            }
        }
        catch { /* a pasta pode sumir no meio: melhor o que achou do que nada */ }
        // Sorting happens after the loop, so clips found before a folder error still come back
        // newest first; LastWriteTime is local time, so a clock change can reorder clips.
        return list.OrderByDescending(e => e.WhenLocal).ToList();
    }

    /// <summary>Apaga o .mp4, com a miniatura dele junto (se tiver), e tira da memória das durações. false quando não tinha o que apagar ou não deu.</summary>
    public bool Delete(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            File.Delete(path);
            // The clip is already gone at this point, so a failed thumbnail delete must not turn
            // the result into false.
            try { File.Delete(ThumbPath(path)); }
            catch { /* sem miniatura, sem problema */ }
            // The cache key is the exact path string passed in; it is case-insensitive, but a
            // differently written path to the same file stays cached.
            _durations.Remove(path);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Devolve o .jpg pequeno do clipe, fazendo a miniatura se ela ainda não existir; null quando não deu.</summary>
    public string? EnsureThumb(string mp4)
    {
        string thumb = ThumbPath(mp4);
        if (File.Exists(thumb)) return thumb;
        string? exe = _exe();
        if (exe is null) return null;
        try
        {
            Directory.CreateDirectory(ThumbDir);
            // Hiding the folder can fail without stopping the thumbnail from being made.
            try { File.SetAttributes(ThumbDir, FileAttributes.Hidden); }
            catch { /* o Hidden é de bônus */ }
            var run = _host.Run(exe, ClipCommand.Thumbnail(mp4, thumb), 30000);
            // A zero exit code alone is not enough; the .jpg must also exist, otherwise null is
            // returned and the next call tries again.
            return run.ExitCode == 0 && File.Exists(thumb) ? thumb : null;
        }
        catch { return null; }
    }

    /// <summary>A duração do .mp4, medida uma única vez por arquivo e guardada na memória; null se o ffmpeg não estiver instalado ou não informar.</summary>
    public double? Duration(string mp4)
    {
        // A cached null counts as an answer, so a clip ffmpeg could not measure is never probed
        // again until it is deleted.
        if (_durations.TryGetValue(mp4, out double? got)) return got;
        string? exe = _exe();
        if (exe is null) return null;
        double? seconds = null;
        // Each probe may block for up to 15 seconds, so callers should keep it off the UI thread.
        try { seconds = ClipCommand.ParseDuration(_host.Run(exe, ClipCommand.Info(mp4), 15000).Output); }
        catch { }
        // The result is stored even when the run threw, so a failing file costs one ffmpeg run at
        // most per session.
        _durations[mp4] = seconds;
        return seconds;
    }
}
