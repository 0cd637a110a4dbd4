namespace ObvoTor.SuperPack.Core.Games;

/// Hive a tweak's registry value lives in.
public enum RegHive { CurrentUser, LocalMachine }

/// How the tweak's value is read and written.
public enum RegKind { DWord, String, Binary }

/// How a tweak relates to a game.
public enum TweakGroup { Game, Network }
/// <summary>
/// Global applies once for the whole machine; PerGame is kept separately for each game.
/// </summary>
public enum TweakScope { Global, PerGame }
/// Per-game tweak state.
public enum TweakState { Ok, NeedsAdjust, Active = Ok }
