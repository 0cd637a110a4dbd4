namespace ObvoTor.SuperPack.Core.Filters;

public static class FilterMath
{
    /// <summary>Quanto cada canal da rampa pode se afastar da identidade (i × 257).</summary>
    public const int Band = 30000;

    /// <summary>Quanto o tom quente, em 100%, corta dos canais verde e azul.</summary>
    public const double WarmGreenCut = 0.12, WarmBlueCut = 0.42;

    /// <summary>Rampas gama 3×256 (768 ushort: R, G, B). Brilho/contraste/gama/tom quente
    /// por canal; cada canal fica a no máximo <see cref="Band"/> da identidade.</summary>
    public static ushort[] BuildRamp(ColorFilter f)
    {
        var ramp = new ushort[768];
        double warm = Math.Clamp(f.Warmth, 0, ColorFilter.WarmthMax) / 100.0;
        // At 100% warmth green keeps 88% and blue 58%; red is never cut.
        double[] ch = { 1, 1 - WarmGreenCut * warm, 1 - WarmBlueCut * warm };
        for (int i = 0; i < 256; i++)
        {
            double v = i / 255.0;
            // At +30 contrast, i = 0 maps to (0 − 0.5) × 1.3 + 0.5 = −0.15, clamped to 0 below.
            v = (v - .5) * (1 + f.Contrast / 100.0) + .5;   // contraste ancorado em 50% cinza
            v += f.Brightness / 100.0;
            v = Math.Clamp(v, 0, 1);
            // Exponent is 1/gamma, so gamma above 1 brightens mid-tones; the 0.1 floor keeps zero
            // or negative gamma from dividing by zero.
            v = Math.Pow(v, 1 / Math.Max(.1, f.Gamma));
            // i × 257 maps 0..255 onto 0..65535 exactly (255 × 257 = 65535), the identity ramp.
            int center = i * 257;
            int rf = (int)Math.Round(v * 65535.0 * ch[0]);
            int gf = (int)Math.Round(v * 65535.0 * ch[1]);
            int bf = (int)Math.Round(v * 65535.0 * ch[2]);
            // Each entry is kept within Band of identity, e.g. i = 0 may reach at most 30000, so
            // no setting can drive a channel fully away from its identity value.
            ramp[i] = (ushort)Math.Clamp(rf, Math.Max(0, center - Band), Math.Min(65535, center + Band));
            ramp[256 + i] = (ushort)Math.Clamp(gf, Math.Max(0, center - Band), Math.Min(65535, center + Band));
            ramp[512 + i] = (ushort)Math.Clamp(bf, Math.Max(0, center - Band), Math.Min(65535, center + Band));
        }
        return ramp;
    }

    /// <summary>
    /// A default filter yields exactly i × 257 per channel, since every adjustment is neutral.
    /// </summary>
    public static ushort[] IdentityRamp() => BuildRamp(new ColorFilter());

    /// <summary>Compara duas rampas pra decidir se vale escrever de novo.</summary>
    public static bool SameRamp(ushort[] a, ushort[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>Matriz de saturação 5×5 com os pesos Rec.709 (<c>R×0.2126 + G×0.7152 + B×0.0722</c>),
    /// interpolada com a identidade pelo percentual (0 a 400).</summary>
    public static float[] SaturationMatrix(int percent)
    {
        // Accepts up to 400 though filters stop at 200; 1 is identity, 0 is greyscale by
        // luminance.
        float s = Math.Clamp(percent, 0, 400) / 100f;
        float inv = 1 - s;
        return new float[]
        {
            inv * 0.2126f + s, inv * 0.2126f,        inv * 0.2126f,        0, 0,
            inv * 0.7152f,        inv * 0.7152f + s, inv * 0.7152f,        0, 0,
            inv * 0.0722f,        inv * 0.0722f,        inv * 0.0722f + s, 0, 0,
            0, 0, 0, 1, 0,
            0, 0, 0, 0, 1,
        };
    }

    /// <summary>Converte o percentual (0 a 200) num nível do driver: abaixo de 100% interpola
    /// entre <c>Min</c> e <c>Current</c>, acima entre <c>Current</c> e <c>Max</c>.
    /// Faixa degenerada (<c>min == max</c>) não causa divisão por zero.</summary>
    public static int LevelFor(int percent, SaturationInfo info)
    {
        // Below 100 moves toward Min, above toward Max. E.g. Current 50, Min 0, Max 100: 50% gives
        // 25, 200% gives 100.
        percent = Math.Clamp(percent, 0, 200);
        double v = percent < 100 ? info.Current - (100 - percent) / 100.0 * (info.Current - info.Min)
                                 : info.Current + (percent - 100) / 100.0 * (info.Max - info.Current);
        // Clamps with Min/Max reordered, so a range reported backwards still yields a level inside
        // it.
        return (int)Math.Round(Math.Clamp(v, Math.Min(info.Min, info.Max), Math.Max(info.Min, info.Max)));
    }
}
