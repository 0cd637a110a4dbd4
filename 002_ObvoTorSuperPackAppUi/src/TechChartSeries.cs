/*
 * Holds one chart line's label, unit, number format, colour and Pick, which reads a nullable value
 * from each stress sample.
 */
using ObvoTor.SuperPack.Core.Technician;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>One line the stress chart draws.</summary>
public sealed class TechChartSeries
{
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";
    public string Format { get; init; } = "0";
    public Color Color { get; init; }
    public Func<TechStressSample, double?> Pick { get; init; } = _ => null;
}
