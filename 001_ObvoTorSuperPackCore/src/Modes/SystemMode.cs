using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Modes;

/// <summary>Modo em que o sistema está: os mesmos valores do perfil do Modo de Jogo.</summary>
public static class SystemMode
{
    public const ModeProfile Normal = ModeProfile.Normal;
}
