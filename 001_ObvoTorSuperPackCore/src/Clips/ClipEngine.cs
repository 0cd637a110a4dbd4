using System.Diagnostics;
using System.IO;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>Resultado de salvar um clipe ou terminar uma gravação</summary>
public sealed class ClipResult
{
    public bool Ok { get; init; }
    public string Path { get; init; } = "";
    public double Seconds { get; init; }
    public string? Error { get; init; }
    /// <summary>True quando foi uma gravação (do começo até o fim, não só o que está no buffer)</summary>
    public bool Recording { get; init; }

    public static ClipResult Fail(string error, bool recording = false) => new() { Error = error, Recording = recording };
}

/// <summary>
/// Gravador do Clipe Automático e da Gravação de Jogo.
/// ffmpeg faz a captura da tela, a codificação e a escrita do buffer (segmentos .ts numa pasta);
/// aqui fica o controle desse processo, salvar os segmentos recentes num .mp4 e o log.
/// </summary>
public sealed class ClipEngine : IDisposable
{
    private readonly IClipHost _host;
    private readonly IClipAudioFactory _audioFactory;
    private readonly Func<ClipSettings> _settings;
    private readonly Func<string?> _findExe;
    private readonly Func<string, FfmpegCaps> _probe;
    private readonly string _root;
    private readonly object _gate = new();
    private System.Threading.Timer? _timer;

    private IClipProcess? _proc;
    private IClipAudio? _audio;
    private List<string> _encoders = [];
    private int _encoderIndex;
    private DateTime _startedUtc;
    private int _tick;

    // gravação sob demanda
    private string? _recTs;
    private string? _recName;
    private DateTime _recSince;
    private int _recLast = -1;
    private string? _bufferDir;           // pasta atual do buffer (nova a cada ligada)
    private double _recSeconds;

    public ClipState State { get; private set; } = ClipState.Off;
    public string? LastError { get; private set; }
    public string? Note { get; private set; }
    public ClipTarget? Target { get; private set; }
    public string? Encoder { get; private set; }
    public FfmpegCaps? Caps { get; private set; }
    public string? ExePath { get; private set; }

    public bool Recording => _recTs != null;
    public DateTime? RecordingSince => Recording ? _recSince : null;
    public string BufferDir => _bufferDir ?? Path.Combine(_root, "buffer");
    public bool Running => State == ClipState.Running;

    /// <summary>Tem áudio capturado neste momento</summary>
    public bool HasAudio => _audio != null;

    /// <summary>Origem do som desta sessão</summary>
    public IClipAudio? Audio => _audio;

    /// <summary>Linha de comando usada na última captura (para o diagnóstico)</summary>
    public string? LastArgs { get; private set; }

    /// <summary>Avisa que o estado do gravador mudou (para a página se redesenhar)</summary>
    public event Action? Changed;

    /// <summary>Avisa que um clipe ficou pronto (clipe salvo ou gravação terminada)</summary>
    public event Action<ClipResult>? Saved;

    public ClipEngine(IClipHost host, IClipAudioFactory? audio, Func<ClipSettings> settings,
        Func<string?>? findExe = null, Func<string, FfmpegCaps>? probe = null, string? root = null, bool autoTimer = true)
    {
        _host = host;
        // The factory may be null; it is only used through ?. below.
        _audioFactory = audio!;
        _settings = settings;
        _findExe = findExe ?? FfmpegTools.Find;
        _probe = probe ?? (exe => FfmpegTools.Probe(exe, new RealCommandRunner()));
        _root = root ?? Path.Combine(SolritraInfo.ProgramDataDir, "clipes");

        // relógio do app: copia os pedaços novos para a gravação e mede o espaço em disco. Desligado nos testes:
        // eles chamam Tick na mão e um relógio de fundo mexeria no estado.
        if (autoTimer) _timer = new System.Threading.Timer(_ => { if (!System.Threading.Monitor.TryEnter(_gate)) return; try { Tick(); } catch { } finally { System.Threading.Monitor.Exit(_gate); } }, null, 500, 500);
    }

    /// <summary>Liga a captura da tela (cria o buffer; o jogo precisa estar aberto) no alvo já escolhido</summary>
    public bool Start(ClipTarget target)
    {
        lock (_gate)
        {
            if (Running) return true;
            LastError = Note = null;
            ClipLog.Write($"Ligar captura: alvo={target.Name} hwnd={target.Hwnd} pid={target.ProcessId} {target.SourceWidth}x{target.SourceHeight} monitor={target.MonitorIndex}");

            var exe = _findExe();
            if (exe == null) return Fail("O gravador (FFmpeg) não está instalado neste PC.");
            // The cached capabilities are reused only when the executable has not changed;
            // otherwise ffmpeg is probed again.
            var caps = Caps != null && ExePath == exe ? Caps : _probe(exe);
            if (caps == null) return Fail("O FFmpeg não respondeu.");
            ExePath = exe;
            Caps = caps;
            ClipLog.Write($"FFmpeg {caps.Version} em {exe} | captura da janela={caps.Gfxcapture} tela={caps.Ddagrab} | nvenc={caps.Nvenc} amf={caps.Amf} qsv={caps.Qsv} x264={caps.X264}");
            if (!caps.CanCapture) return Fail("Esta versão do FFmpeg não sabe capturar a tela do Windows.");

            var settings = this._settings().Normalized();
            _encoders = caps.EncoderOrder(settings.Encoder).ToList();
            if (_encoders.Count == 0) return Fail("Esta versão do FFmpeg não tem um encoder de vídeo H.264.");

            Target = target;

            // preparar as pastas do buffer (pasta nova a cada ligada: nada de segmento velho da sessão anterior)
            try
            {
                CleanOldBuffers();
                // An 8-character suffix makes each session's buffer folder unique, so old
                // playlists and segments never mix in.
                _bufferDir = Path.Combine(_root, "buffer-" + Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(BufferDir);
                Directory.CreateDirectory(settings.ResolvedOutputDir);
            }
            catch (Exception ex) { return Fail("Não consegui preparar as pastas do gravador: " + ex.Message); }

            // som por pipe; se falhar, o vídeo segue sem som (o Start não falha por causa do som)
            if (settings.GameAudio || settings.Mic)
            {
                string? audioNote = null;
                try
                {
                    // Note takes the factory's message first; if Start throws, the catch
                    // overwrites it with the failure.
                    _audio = _audioFactory?.Create(settings, target, out audioNote);
                    Note = audioNote;          // status honesto (origem real do som, falha, etc)
                    _audio?.Start();
                }
                catch (Exception ex)
                {
                    Note = "O som não pôde ser capturado (" + ex.Message + "). O vídeo grava sem som.";
                    _audio?.Dispose();
                    _audio = null;
                }
            }

            // Every new start tries the encoders again from the most preferred one.
            _encoderIndex = 0;
            return Launch();
        }
    }

    private bool Launch()
    {
        var settings = this._settings().Normalized();
        // Launch runs under _gate, called from Start and from OnExited.
        var encoder = _encoders[_encoderIndex];
        var args = ClipCommand.Capture(settings, Caps!, Target!, BufferDir, _audio != null ? "pipe:0" : null, encoder, out var gpu);
        LastArgs = args;
        ClipLog.Write($"Abrindo o FFmpeg ({encoder}, som={_audio != null}): {args}");
        _startedUtc = DateTime.UtcNow;
        Encoder = encoder;
        try
        {
            var p = _host.Start(ExePath!, args, BufferDir);
            _proc = p;
            // The closure captures p, so OnExited can tell a process that was already replaced
            // apart from the current one.
            p.Exited += (code, tail) => OnExited(p, code, tail);
            // Audio is attached only after the process exists, because it writes into that
            // process's stdin.
            if (_audio != null && p.Stdin != null) _audio.Attach(p.Stdin);
        }
        catch (Exception ex)
        {
            return Fail("Não consegui abrir o FFmpeg: " + ex.Message);
        }

        State = ClipState.Running;
        Changed?.Invoke();
        return true;
    }

    private void OnExited(IClipProcess p, int code, string tail)
    {
        ClipLog.Write($"O FFmpeg saiu com código {code}: {tail.Replace("\n", " | ")}");
        lock (_gate)
        {
            if (p != _proc || State != ClipState.Running) return; // morreu como parte de uma troca de encoder, ou já desligamos
            _proc = null;

            // morreu logo ao abrir: o encoder desta máquina falha, tentar o próximo da ordem de preferência
            if ((DateTime.UtcNow - _startedUtc).TotalSeconds < 8 && _encoderIndex + 1 < _encoders.Count)
            {
                // A fallback happens only if ffmpeg died within 8 s of starting and another
                // encoder is still left in the list.
                _encoderIndex++;
                Note = $"O encoder {_encoders[_encoderIndex - 1]} não abriu; usando {_encoders[_encoderIndex]}.";
                // State leaves Running here; Launch sets it back to Running, or to Error through
                // Fail.
                State = ClipState.Off;
                // Clears segments from the failed encoder so they do not get into the new buffer.
                try { Directory.Delete(BufferDir, true); Directory.CreateDirectory(BufferDir); } catch { }
                Launch();
                return;
            }

            // Uses the last non-empty stderr line as the error message.
            var last = tail.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "sem mensagem";
            CloseRecordingQuietly();
            _audio?.Dispose();
            _audio = null;
            State = ClipState.Error;
            LastError = (DateTime.UtcNow - _startedUtc).TotalSeconds < 8
                ? "O FFmpeg fechou ao abrir (a janela do jogo existe? o encoder funciona?): " + last
                : "A captura parou sozinha: " + last;
        }
        // The event is raised outside the lock, so handlers can call back into the engine.
        Changed?.Invoke();
    }

    private bool Fail(string message)
    {
        ClipLog.Write("ERRO: " + message);
        LastError = message;
        State = ClipState.Error;
        Changed?.Invoke();
        return false;
    }

    /// <summary>Desliga a captura (sem salvar) e remove a pasta do buffer; uma gravação em andamento é salva ANTES de desligar</summary>
    public void Stop()
    {
        ClipLog.Write($"Desligar captura (gravando={Recording})");
        ClipResult? recResult = null;
        lock (_gate)
        {
            if (Recording) recResult = FinishRecording();   // a gravação não pode morrer junto com a captura
            var p = _proc;
            _proc = null;
            // With _proc already null, the Exited event from this process stops at the first check
            // in OnExited.
            State = ClipState.Off;
            try { p?.Stop(); } catch { }
            try { _audio?.Dispose(); } catch { }
            _audio = null;
            // DeleteBuffer retries while ffmpeg may still hold the files.
            DeleteBuffer();
            Encoder = null;
        }
        Changed?.Invoke();
        if (recResult != null) Saved?.Invoke(recResult);
    }

    /// <summary>Apaga pastas de buffer de sessões antigas (que travaram no meio)</summary>
    private void CleanOldBuffers()
    {
        try
        {
            if (!Directory.Exists(_root)) return;
            foreach (var d in Directory.GetDirectories(_root, "buffer*"))
                try { Directory.Delete(d, true); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Mata o ffmpeg que ficou de uma sessão anterior (crash do app, queda de energia, etc).
    /// Identifica pelo comando que usa a pasta clipes\buffer e fecha a árvore toda.
    /// </summary>
    public static int KillOrphans(string? root = null)
    {
        var n = 0;
        try
        {
            // Single quotes are doubled to match the literal style of the WQL query. As a
            // substring, "buffer" also matches the buffer-xxxxxxxx folders.
            var buffer = Path.Combine(root ?? Path.Combine(SolritraInfo.ProgramDataDir, "clipes"), "buffer").Replace("'", "''");
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'ffmpeg.exe'");
            foreach (System.Management.ManagementObject o in s.Get())
            {
                var cmd = o["CommandLine"] as string ?? "";
                if (cmd.IndexOf(buffer, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        // Kills the whole process tree, not just ffmpeg itself.
                        Process.GetProcessById(Convert.ToInt32(o["ProcessId"])).Kill(entireProcessTree: true);
                        n++;
                    }
                    catch { }
                }
            }
        }
        catch { }
        if (n > 0) ClipLog.Write($"Encerrei {n} FFmpeg esquecido(s) de uma sessão anterior");
        return n;
    }

    private void DeleteBuffer()
    {
        // o ffmpeg pode ainda estar soltando os arquivos: tenta algumas vezes
        for (var i = 0; i < 8; i++)
        {
            // Stops after a successful delete, or when the folder no longer exists; at most 8
            // tries with 150 ms between them, about 1.2 s.
            try { if (Directory.Exists(BufferDir)) Directory.Delete(BufferDir, true); break; }
            catch { Thread.Sleep(150); }
        }
    }

    // ---------- clipe (últimos N segundos) ----------

    /// <summary>Salva os últimos segundos que estão no buffer agora</summary>
    public ClipResult SaveClip()
    {
        ClipResult res;
        lock (_gate)
        {
            if (!Running) return ClipResult.Fail("A captura está desligada: ligue a captura (ou abra um jogo pelo Modo de Jogo) para salvar clipes.");
            var settings = this._settings().Normalized();
            var items = ReadPlaylist().Last(settings.ClipSeconds);
            if (items.Count == 0) return ClipResult.Fail("O buffer ainda está vazio: espere alguns segundos de jogo e tente de novo.");

            // The temporary folder is unique per call, so parallel saves cannot collide.
            var tmp = Path.Combine(_root, "tmp-" + Guid.NewGuid().ToString("N")[..8]);
            try
            {
                Directory.CreateDirectory(tmp);
                var ts = Path.Combine(tmp, "clip.ts");
                var seconds = 0.0;
                using (var outFs = File.Create(ts))
                {
                    foreach (var it in items)
                    {
                        try
                        {
                            using var inFs = File.OpenRead(Path.Combine(BufferDir, it.File));
                            inFs.CopyTo(outFs);
                            seconds += it.Seconds;
                        }
                        catch (IOException) { } // segmento apagado no meio: segue com o resto
                    }
                }
                // Seconds stays at zero only when none of the segments could be read.
                if (seconds <= 0) return ClipResult.Fail("Não consegui ler os pedaços do buffer.");
                res = Finish(ts, settings, "Clipe", seconds, recording: false);
            }
            finally
            {
                // The temporary folder is removed whether or not the remux succeeds; the .mp4 is
                // written in the output folder.
                try { Directory.Delete(tmp, true); } catch { }
            }
        }
        ClipLog.Write(res.Ok ? $"Clipe salvo: {res.Path} ({res.Seconds} s)" : "Clipe NÃO salvo: " + res.Error);
        if (res.Ok) Saved?.Invoke(res);
        return res;
    }

    /// <summary>
    /// Any read or parse error yields an empty playlist rather than an exception.
    /// </summary>
    private SegmentPlaylist ReadPlaylist() { try { var p = Path.Combine(BufferDir, "live.m3u8"); return File.Exists(p) ? SegmentPlaylist.Parse(ReadShared(p)) : new(); } catch { return new(); } }

    /// <summary>Lê um arquivo com o ffmpeg ainda escrevendo nele (compartilhado para leitura)</summary>
    private static string ReadShared(string path)
    {
        // ReadWrite and Delete sharing lets ffmpeg keep rewriting the playlist and deleting
        // segments during the read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
        return sr.ReadToEnd();
    }

    /// <summary>Remuxa o ts num .mp4 com o nome do jogo na pasta de destino</summary>
    private ClipResult Finish(string ts, ClipSettings s, string kind, double seconds, bool recording)
    {
        var name = ClipCommand.SafeName(Target?.Name ?? "Jogo");
        // If the name already exists, UniquePath appends " (2)", " (3)", and so on.
        var mp4 = UniquePath(Path.Combine(s.ResolvedOutputDir, $"{kind} - {name} - {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4"));
        try { Directory.CreateDirectory(s.ResolvedOutputDir); } catch { }

        // Audio is only declared when it was enabled and a source is actually open right now.
        var hasAudio = (s.GameAudio || s.Mic) && _audio != null;
        // The remux is allowed up to 180 s.
        var r = _host.Run(ExePath!, ClipCommand.Remux(ts, mp4, hasAudio), 180_000);
        if (r.ExitCode != 0 || !File.Exists(mp4))
            return ClipResult.Fail("O FFmpeg não conseguiu montar o vídeo: " + r.Output.Trim(), recording);
        return new ClipResult { Ok = true, Path = mp4, Seconds = seconds, Recording = recording };
    }

    private static string UniquePath(string p)
    {
        if (!File.Exists(p)) return p;
        var dir = Path.GetDirectoryName(p)!;
        var baseName = Path.GetFileNameWithoutExtension(p);
        var ext = Path.GetExtension(p);
        for (var i = 2; ; i++)
        {
            var c = Path.Combine(dir, baseName + " (" + i + ")" + ext);
            if (!File.Exists(c)) return c;
        }
    }

    // ---------- gravação (sob demanda, até alguém mandar parar) ----------

    /// <summary>Começa a gravar a partir de agora (o que chegar no buffer depois disso entra na gravação)</summary>
    public bool StartRecording()
    {
        lock (_gate)
        {
            if (!Running) { LastError = "A captura está desligada."; return false; }
            if (Recording) return true;
            Directory.CreateDirectory(_root);
            _recTs = Path.Combine(_root, "rec-" + Guid.NewGuid().ToString("N")[..8] + ".ts");
            // Creates the empty file so that CopyNew can always append to it.
            File.WriteAllBytes(_recTs, []);
            // The recording starts after the last segment already listed; with an empty playlist,
            // -1 makes segment 0 the first one copied.
            _recLast = ReadPlaylist().Items.Select(i => i.Number).DefaultIfEmpty(-1).Max();
            _recSince = DateTime.UtcNow;
            _recName = Target?.Name;
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Copia o que chegou no buffer que ainda não está na gravação</summary>
    private bool CopyNew()
    {
        if (_recTs == null) return false;
        // Ordered by number, so the .ts file grows in capture order.
        var items = ReadPlaylist().Items.Where(i => i.Number > _recLast).OrderBy(i => i.Number).ToArray();
        var any = false;
        foreach (var it in items)
        {
            try
            {
                using var inFs = new FileStream(Path.Combine(BufferDir, it.File), FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var outFs = new FileStream(_recTs, FileMode.Append, FileAccess.Write);
                inFs.CopyTo(outFs);
                _recSeconds += it.Seconds;
                _recLast = it.Number;
                any = true;
            }
            catch (IOException) { _recLast = it.Number; } // já apagado: só avança
        }
        return any;
    }

    /// <summary>Termina a gravação e monta o .mp4 (a gravação inteira, não só os segmentos que ainda estão no buffer)</summary>
    public ClipResult StopRecording()
    {
        ClipResult result;
        lock (_gate) result = FinishRecording();
        Changed?.Invoke();
        if (result.Ok) Saved?.Invoke(result);
        return result;
    }

    private ClipResult FinishRecording()
    {
        if (_recTs == null) return ClipResult.Fail("Não há gravação em andamento.", recording: true);
        if (Running)
        {
            // espera os últimos segundos chegarem no buffer antes de fechar (no máximo 3,5 s)
            var sw = Stopwatch.StartNew();
            // Stops at the first round that copies anything, or after 3.5 s.
            while (sw.ElapsedMilliseconds < 3500) { if (CopyNew()) break; Thread.Sleep(150); }
        }
        // The state is cleared before the remux, so even a failure ends the recording.
        var ts = _recTs;
        var seconds = _recSeconds;
        _recTs = null;
        _recSeconds = 0;
        _recLast = -1;
        try
        {
            if (seconds <= 0 || new FileInfo(ts).Length == 0) return ClipResult.Fail("A gravação ficou vazia (parou antes do primeiro pedaço).", recording: true);
            return Finish(ts, this._settings().Normalized(), "Gravação", seconds, recording: true);
        }
        finally { try { File.Delete(ts); } catch { } }
    }

    private void CloseRecordingQuietly()
    {
        if (_recTs == null) return;
        try { File.Delete(_recTs); } catch { }
        _recTs = null;
        _recSeconds = 0;
        _recLast = -1;
    }

    // ---------- relógio do app ----------

    /// <summary>Manutenção feita pelo app a cada 0,5 s (expor como `Tick` dá para os testes chamarem na mão)</summary>
    public void Tick()
    {
        lock (_gate)
        {
            if (!Running) return;
            if (Recording) CopyNew();

            // 20 ticks of 0.5 s make one check every 10 s.
            if (++_tick % 20 == 0) // a cada 10 s: espaço em disco
                try
                {
                    var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_root))!);
                    // 1L << 30 is 1 GiB.
                    if (drive.AvailableFreeSpace < 1L << 30)
                    {
                        LastError = "Pouco espaço em disco (menos de 1 GB livre): a captura foi desligada.";
                        State = ClipState.Error;
                        CloseRecordingQuietly();
                        try { _proc?.Stop(); } catch { }
                        _proc = null;
                        Changed?.Invoke();
                    }
                }
                catch { }
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        // Stop saves any recording in progress before shutting down.
        if (Running) Stop();
    }
}
