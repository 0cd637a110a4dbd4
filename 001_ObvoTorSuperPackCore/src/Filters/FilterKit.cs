namespace ObvoTor.SuperPack.Core.Filters;

/// <summary>O motor real montado: a tela e as teclas pedem pra cá, e não constroem
/// o próprio.</summary>
public sealed class FilterKit
{
    public FilterEngine Engine { get; init; } = null!;
    public FilterSettingsStore Store { get; init; } = new();

    public static FilterKit Real() => new()
    {
        Engine = new FilterEngine(new Win32ColorDevice(), [new NvapiSaturation(), new AdlSaturation(), new WindowsColorEffect()]),
        Store = new FilterSettingsStore(),
    };
}
