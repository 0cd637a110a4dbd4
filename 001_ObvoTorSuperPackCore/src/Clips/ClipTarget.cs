namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>O que o gravador captura: a janela do jogo (hwnd) ou um monitor, com o tamanho da origem.</summary>
public sealed class ClipTarget
{
    public string Name { get; init; } = "";
    public long Hwnd { get; init; }
    public int ProcessId { get; init; }
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
    public int MonitorIndex { get; init; }
}

/// <summary>Estado do gravador. Stopped (Error) = a captura parou sozinha, com LastError.</summary>
public enum ClipState { Off, Running, Stopped, Error = Stopped }

/// <summary>Os avisos sonoros dos clipes.</summary>
public enum ClipSound { Saved, Error, RecordStart, RecordStop }
