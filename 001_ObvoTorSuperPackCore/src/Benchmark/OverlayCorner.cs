namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Canto da janela do jogo onde o overlay fica (mesma ordem da lista da tela).</summary>
public enum OverlayCorner { TopLeft, TopRight, BottomLeft, BottomRight }
