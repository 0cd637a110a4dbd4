using System.Globalization;

namespace ObvoTor.SuperPack.Core.Benchmark;

/// <summary>Uma métrica do benchmark: chave, rótulo, unidade, casas decimais, direção boa, variação (%) tida como
/// neutra, grupo e se fica fora da tabela principal.</summary>
public sealed record BenchMetricDef(string Key, string Label, string Unit, int Decimals, bool LowerIsBetter,
    double NeutralPercent, string Group, bool Oculta = false)
{
    /// <summary>Só o número, no formato pt-BR (ex.: 1.234 ou 2,5).</summary>
    public string FormatNumber(double value) => value.ToString("N" + Decimals, CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>Número com a unidade (ex.: "512 MB").</summary>
    public string Format(double value) => Unit.Length > 0 ? FormatNumber(value) + " " + Unit : FormatNumber(value);
}
