namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>
/// What kind of leftover was found. Wire ids are never renumbered.
/// </summary>
public enum LeftoverKind { Folder, File, RegistryKey, RegistryValue, Task, Service }

/// <summary>
/// Safe leftovers are removed by default; Review ones are shown for a decision.
/// </summary>
public enum LeftoverSafety { Safe, Review }
