namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>
/// Why the strain ended.
/// </summary>
public enum TechStopReason { Time, User, Error, Temperature, Failed }

/// <summary>
/// Overall result of a strain run, from fine to problem.
/// </summary>
public enum TechVerdict { Ok, Attention, Problem }

/// <summary>
/// The part a finding is blamed on; Other covers anything unmatched.
/// </summary>
public enum TechPart { Cpu, Memory, Gpu, Board, Storage, Other }
