namespace ObvoTor.SuperPack.Core.Monitor;

/// Where a temperature reading stands.
public enum TempLevel { Normal, Warning, Danger }
