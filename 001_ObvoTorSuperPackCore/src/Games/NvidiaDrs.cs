using System;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>
/// Perfil de configurações do driver NVIDIA: handle, nome e se é um perfil predefinido.
/// </summary>
public sealed record DrsProfile(nint Handle, string Name, bool Predefined);

/// <summary>Valor efetivo de uma configuração do driver e se a substituição está configurada.</summary>
public sealed record DrsSetting(uint Value, bool OnProfile);

/// <summary>Situação de um ajuste do driver NVIDIA no perfil do jogo.</summary>
public enum GamePowerStatus { Unavailable, NotApplied, Inactive = NotApplied, Applied, Active = Applied, Other }

/// <summary>O banco de perfis do driver NVIDIA (DRS). Abstrato => testável sem placa.</summary>
public interface INvidiaDrs : IDisposable
{
    bool Open(out string error);
    DrsProfile? FindByExe(string exeName);
    DrsProfile? FindByName(string profileName);
    DrsProfile? CreateProfile(string profileName);
    bool AddApplication(DrsProfile profile, string exeName);
    DrsSetting? GetDword(DrsProfile profile, uint settingId);
    bool SetDword(DrsProfile profile, uint settingId, uint value);
    bool RestoreDefault(DrsProfile profile, uint settingId);
    bool DeleteProfile(DrsProfile profile);
    bool Save(out string error);
}
