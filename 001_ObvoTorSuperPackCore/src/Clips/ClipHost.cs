using System.IO;
using ObvoTor.SuperPack.Core.Boost;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>Onde o gravador abre o ffmpeg: o processo longo da captura e os comandos curtos (remux, miniatura).</summary>
public interface IClipHost
{
    IClipProcess Start(string exe, string args, string workDir);
    CommandResult Run(string exe, string args, int timeoutMs);
}

/// <summary>O ffmpeg da captura rodando: stdin para o som, Stop para fechar e Exited com o código e o fim do stderr.</summary>
public interface IClipProcess
{
    event Action<int, string>? Exited;
    Stream? Stdin { get; }
    void Stop();
}

/// <summary>Uma origem de som que escreve PCM (16 bits, 48 kHz, estéreo) no stdin do ffmpeg.</summary>
public interface IClipAudio : IDisposable
{
    void Start();
    void Attach(Stream stdin);
}

/// <summary>Cria a origem de som da sessão; null (com o motivo em note) quando não há som para capturar.</summary>
public interface IClipAudioFactory
{
    IClipAudio? Create(ClipSettings settings, ClipTarget target, out string? note);
}

/// <summary>O preview do que está sendo capturado.</summary>
public interface IPreviewSource : IDisposable
{
    void Start(PreviewTarget target, Action<PreviewFrame> onFrame, Action<string> onProblem, int intervalMs = 350);
    void Stop();
}
