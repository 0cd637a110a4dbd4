using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Filters;

/// <summary>Gamma ramp ORIGINAL de um monitor, guardada como texto no backup.</summary>
public sealed class RampBackup { public string Device { get; set; } = ""; public string Data { get; set; } = ""; }

/// <summary>Saturação ORIGINAL de um monitor, com a faixa [Min, Max] e o backend que a leu.</summary>
public sealed class SaturationBackup
{
    public string Device { get; set; } = "";
    public string Backend { get; set; } = "";
    /// <summary>
    /// Current, Min and Max together let LevelFor be rebuilt without reading the driver again.
    /// </summary>
    public int Current { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }
}

/// <summary>Snapshot do estado anterior do filtro.</summary>
public sealed class FilterState
{
    public List<RampBackup> Ramps { get; set; } = new();
    public List<SaturationBackup> Saturations { get; set; } = new();
    public string FilterName { get; set; } = "";
}

public sealed class FilterReport
{
    public List<string> Applied { get; } = new();
    public List<string> Problems { get; } = new();
    /// <summary>
    /// Applied entries do not affect Ok; only problems do.
    /// </summary>
    public bool Ok => Problems.Count == 0;
    /// <summary>
    /// With no problems and nothing applied the text is "Nada a mudar."; problems follow any
    /// applied items after "Mas:".
    /// </summary>
    public string Summary => Problems.Count == 0
        ? (Applied.Count > 0 ? string.Join("; ", Applied) + "." : "Nada a mudar.")
        : (Applied.Count > 0 ? string.Join("; ", Applied) + ". Mas: " : "") + string.Join(" ", Problems);
}

/// <summary>Como a saturação de um monitor é tratada.</summary>
public sealed class DisplayMethod
{
    public DisplayTarget Display { get; init; } = new("", "", "", "", false);
    public bool SaturationExclusive { get; init; }
    public bool HasSaturation { get; init; }
    public string Saturation { get; init; } = "";
}
