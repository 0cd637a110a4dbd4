namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Tom do boletim: a ordem importa (o mais grave vem por último). Ready é o mesmo estado de Good.</summary>
public enum ReportTone { Good, Warning, Danger, Ready = Good }

/// <summary>Uma linha do "Resumo Completo": rótulo e valor.</summary>
public sealed record ReportRow(string Label, string Value);
