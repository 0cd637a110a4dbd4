namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// A tweak's state.
/// </summary>
public enum TweakStatus { Off = 0, Partial = 1, On = 2 }
