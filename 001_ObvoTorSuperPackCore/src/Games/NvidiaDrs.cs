using System;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>
/// Perfil de configurações do driver NVIDIA: handle, nome e se é um perfil predefinido.
/// </summary>
public sealed record DrsProfile(nint Handle, string Name, bool Predefined);

/// <summary>Valor efetivo de uma configuração do driver e se a substituição está configurada.</summary>
public sealed record DrsSetting(uint Value, bool OnProfile);
