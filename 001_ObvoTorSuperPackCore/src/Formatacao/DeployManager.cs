namespace ObvoTor.SuperPack.Core.Formatacao;

/// <summary>Uma pasta de drivers/WiFi encontrada, com a contagem de arquivos de cada tipo.</summary>
public sealed record RestoreFound(string Dir, int DriverFiles, int WifiFiles);

/// <summary>Resultado de uma restauração.</summary>
public sealed record RestoreResult(bool Ok, string Message, bool RebootAdvised, string Details = "");
