/*
 * Records which capture filters and H.264/AAC encoders an ffmpeg build lists, and chooses encoders
 * from them. Parse searches the -filters and -encoders output for exact names. PickEncoder and
 * EncoderOrder turn a settings value such as auto, nvenc or cpu into ffmpeg encoder names, using
 * the fixed priority nvenc, amf, qsv, libx264.
 */
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>O que um ffmpeg sabe fazer: filtros de captura e codificadores H.264/AAC.</summary>
public sealed class FfmpegCaps
{
    public string Version { get; init; } = "";
    public bool Gfxcapture { get; init; }
    public bool Ddagrab { get; init; }
    public bool Nvenc { get; init; }
    public bool Amf { get; init; }
    public bool Qsv { get; init; }
    public bool X264 { get; init; }
    public bool Aac { get; init; }

    public bool CanCapture => Gfxcapture || Ddagrab;
    public bool HasHardwareEncoder => Nvenc || Amf || Qsv;
    public bool HasAnyEncoder => HasHardwareEncoder || X264;

    public static FfmpegCaps Parse(string version, string filtersText, string encodersText)
    {
        // A name must stand as a whole whitespace-separated token on some line, so aac does not
        // match a longer name such as aac_mf.
        static bool Has(string text, string name) =>
            Regex.IsMatch(text, @"(^|\s)" + Regex.Escape(name) + @"(\s|$)", RegexOptions.Multiline);
        return new FfmpegCaps
        {
            Version = version,
            Gfxcapture = Has(filtersText, "gfxcapture"),
            Ddagrab = Has(filtersText, "ddagrab"),
            Nvenc = Has(encodersText, "h264_nvenc"),
            Amf = Has(encodersText, "h264_amf"),
            Qsv = Has(encodersText, "h264_qsv"),
            X264 = Has(encodersText, "libx264"),
            Aac = Has(encodersText, "aac"),
        };
    }

    /// <summary>O codificador pedido, se existir; senão o primeiro disponível entre nvenc, amf, qsv e cpu (null se nenhum).</summary>
    public string? PickEncoder(string wanted)
    {
        // An unknown or unavailable choice falls back to the automatic priority. The result is
        // null only when none of the four H.264 encoders is present.
        if (wanted != "auto") return EncoderFor(wanted) ?? PickEncoder("auto");
        return EncoderFor("nvenc") ?? EncoderFor("amf") ?? EncoderFor("qsv") ?? EncoderFor("cpu");
    }

    /// <summary>O escolhido primeiro e depois os outros disponíveis, para tentar em ordem.</summary>
    public IReadOnlyList<string> EncoderOrder(string wanted)
    {
        var order = new List<string>();
        var first = PickEncoder(wanted);
        if (first is not null) order.Add(first);
        foreach (var name in new[] { "h264_nvenc", "h264_amf", "h264_qsv", "libx264" })
        {
            if (order.Contains(name)) continue;
            var kind = name switch { "h264_nvenc" => "nvenc", "h264_amf" => "amf", "h264_qsv" => "qsv", _ => "cpu" };
            // PickEncoder(kind) equals name only when that kind is present, because a missing kind
            // falls back to another encoder. For example, wanted qsv with Nvenc and Qsv present
            // gives h264_qsv, h264_nvenc.
            if (PickEncoder(kind) == name) order.Add(name);
        }
        return order;
    }

    private string? EncoderFor(string kind) => kind switch
    {
        "nvenc" when Nvenc => "h264_nvenc",
        "amf" when Amf => "h264_amf",
        "qsv" when Qsv => "h264_qsv",
        "cpu" when X264 => "libx264",
        _ => null,
    };
}
