namespace ObvoTor.SuperPack.Core.Settings;

/// <summary>Preferências do aplicativo (Configurações → Geral). O início com o Windows não fica aqui: é do sistema.</summary>
public sealed class AppSettings
{
    public bool StartHardwareWidget { get; set; }
    public bool StartMinimized { get; set; }
    public bool MinimizeOnGame { get; set; }
    public bool MinimizeDuringMonitoring { get; set; }
    public bool KeepInTray { get; set; }
    public string Language { get; set; } = "pt-BR";

    public static AppSettings Defaults => new();

    public bool SameAs(AppSettings? o) => o is not null
        && StartHardwareWidget == o.StartHardwareWidget && StartMinimized == o.StartMinimized
        && MinimizeOnGame == o.MinimizeOnGame && MinimizeDuringMonitoring == o.MinimizeDuringMonitoring
        && KeepInTray == o.KeepInTray && Language == o.Language;
}
