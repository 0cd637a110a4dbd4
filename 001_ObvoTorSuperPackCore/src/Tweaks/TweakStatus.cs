namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// A tweak's state.
/// </summary>
public enum TweakStatus { Off = 0, Partial = 1, On = 2, Applied = On, Aplicado = On, Enabled = On, NaoAplicado = Off }
