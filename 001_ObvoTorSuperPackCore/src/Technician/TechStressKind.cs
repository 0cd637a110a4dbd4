namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>How hard a tool leans on the machine.</summary>
public enum TechStressKind { Cpu, Memory, CpuMemory }
