namespace ObvoTor.SuperPack.Core.Technician;

/// <summary>Which instruction width the value test leans on.</summary>
public enum CpuInstructions { Auto, Scalar, Sse, Avx2, Avx512 }

/// <summary>Which work a run gives each thread.</summary>
public enum CpuLoadType { Steady, Variable, CoreCycling }
