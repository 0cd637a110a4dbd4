using System.Globalization;
using System.Text.Json.Serialization;

namespace ObvoTor.SuperPack.Core.Filters;

/// <summary>Filtro de cor de um monitor: <b>brilho, contraste, gama, saturação e tom quente</b>.<br/>
/// Faixas: brilho e contraste de −30 a 30 %, gama de 0,6 a 2,2 (até 2 casas decimais),
/// saturação de 0 a 200 %, tom quente de 0 a 100 %.
/// Filtro neutro é "sem filtro" (<see cref="IsNeutral"/>).</summary>
public sealed class ColorFilter
{
    /// <summary>
    /// Brightness and contrast are symmetric (−30 to 30); saturation and warmth start at 0.
    /// </summary>
    public const int BrightnessMax = 30, ContrastMax = 30, SaturationMax = 200, WarmthMax = 100;
    public const double GammaMin = 0.6, GammaMax = 2.2;

    public string Name { get; set; } = "";
    public int Brightness { get; set; }
    public int Contrast { get; set; }
    /// <summary>
    /// 1 is the neutral gamma; NeedsRamp treats any value within 0.0005 of 1 as neutral.
    /// </summary>
    public double Gamma { get; set; } = 1;
    /// <summary>
    /// 100 means "driver's current level", so this default needs no saturation change.
    /// </summary>
    public int Saturation { get; set; } = 100;
    public int Warmth { get; set; }
    public bool BuiltIn { get; set; }

    /// <summary>Brilho/contraste/gama/tom mudam a rampa gama.</summary>
    [JsonIgnore] public bool NeedsRamp => Brightness != 0 || Contrast != 0 || Math.Abs(Gamma - 1) > .0005 || Warmth != 0;
    /// <summary>Saturação fora de 100% é ajustada à parte da rampa.</summary>
    [JsonIgnore] public bool NeedsSaturation => Saturation != 100;
    [JsonIgnore] public bool IsNeutral => !NeedsRamp && !NeedsSaturation;

    /// <summary>
    /// BuiltIn is copied too, so a clone of a preset still reports itself as built in until
    /// changed.
    /// </summary>
    public ColorFilter Clone() => new()
    {
        Name = Name, Brightness = Brightness, Contrast = Contrast, Gamma = Gamma,
        Saturation = Saturation, Warmth = Warmth, BuiltIn = BuiltIn,
    };

    /// <summary>
    /// Mutates this instance and returns it for chaining. Gamma is rounded after clamping, e.g.
    /// 2.345 becomes 2.2 and 1.234 becomes 1.23.
    /// </summary>
    public ColorFilter Clamp()
    {
        Brightness = Math.Clamp(Brightness, -BrightnessMax, BrightnessMax);
        Contrast = Math.Clamp(Contrast, -ContrastMax, ContrastMax);
        // NaN compara falso com tudo e escaparia da clamp: vira 1.
        Gamma = Math.Round(Math.Clamp(double.IsNaN(Gamma) ? 1 : Gamma, GammaMin, GammaMax), 2);
        Saturation = Math.Clamp(Saturation, 0, SaturationMax);
        Warmth = Math.Clamp(Warmth, 0, WarmthMax);
        return this;
    }

    /// <summary>
    /// Name and BuiltIn are ignored, so a custom filter can match a preset by values alone. A null
    /// argument gives false.
    /// </summary>
    public bool SameValues(ColorFilter o) => o != null
        && Brightness == o.Brightness && Contrast == o.Contrast
        && Math.Abs(Gamma - o.Gamma) < .0005 && Saturation == o.Saturation && Warmth == o.Warmth;

    /// <summary>Resumo humano dos ajustes.</summary>
    [JsonIgnore]
    public string Summary => "brilho " + Sign(Brightness) + "%  ·  contraste " + Sign(Contrast)
        + "%  ·  gama " + Gamma.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"))
        + "  ·  saturação " + Saturation + "%" + (Warmth != 0 ? "  ·  tom quente " + Warmth + "%" : "");

    /// <summary>
    /// Zero and negatives print unsigned/with "-" as-is, e.g. 4 gives "+4", -3 gives "-3".
    /// </summary>
    private static string Sign(int v) => v > 0 ? "+" + v : v.ToString();
}

/// <summary>Presets de fábrica + nomes reservados dos customizados.</summary>
public static class FilterPresets
{
    public const string NormalName = "Normal", CompetitiveName = "Competitivo", ComfortName = "Conforto";
    public const int MaxName = 32;

    public static readonly IReadOnlyList<ColorFilter> BuiltIn = new List<ColorFilter>
    {
        new() { Name = NormalName, BuiltIn = true },
        new() { Name = CompetitiveName, BuiltIn = true, Brightness = 4, Contrast = 8, Gamma = 1.30, Saturation = 125 },
        // Variação mais escura que o Competitivo: brilho e contraste um pouco mais altos, gama mais profundo.
        new() { Name = "Competitivo escuro", BuiltIn = true, Brightness = 6, Contrast = 12, Gamma = 1.55, Saturation = 120 },
        new() { Name = "Vívido", BuiltIn = true, Contrast = 5, Gamma = 1.10, Saturation = 165 },
        new() { Name = "Preto e branco", BuiltIn = true, Contrast = 10, Gamma = 1.15, Saturation = 0 },
        new() { Name = ComfortName, BuiltIn = true, Brightness = -3, Contrast = -4, Saturation = 95, Warmth = 50 },
    };

    /// <summary>
    /// Built-ins come first, so a custom filter with a preset's name never wins. A null name is
    /// compared as null and matches nothing named.
    /// </summary>
    public static ColorFilter? Find(string name, IEnumerable<ColorFilter>? custom = null)
        => BuiltIn.Concat(custom ?? Array.Empty<ColorFilter>())
            .FirstOrDefault(f => string.Equals(f.Name, name?.Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Unlike Find, a null name throws here on Trim.
    /// </summary>
    public static bool IsBuiltInName(string name)
        => BuiltIn.Any(f => string.Equals(f.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));

    public static string? ValidateName(string name)
    {
        // Rules apply to the trimmed name; callers storing the name should trim it the same way.
        var n = name.Trim();
        if (n.Length == 0) return "Dê um nome ao filtro.";
        if (n.Length > MaxName) return "O nome pode ter até " + MaxName + " letras.";
        if (IsBuiltInName(n)) return "Esse nome já é de um filtro do SuperPack. Escolha outro.";
        return null;
    }
}
