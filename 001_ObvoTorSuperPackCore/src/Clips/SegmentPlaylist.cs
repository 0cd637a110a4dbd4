using System.IO;
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>Lê o <c>segments.m3u8</c> que o gravador mantém ao lado dos <c>.ts</c> e escolhe os segmentos mais recentes.</summary>
public sealed class SegmentPlaylist
{
    public sealed record Item(string File, double Seconds, int Number);

    public List<Item> Items { get; } = new();

    /// <summary>Lê a playlist inteira. Segmento sem <c>#EXTINF</c> válido antes dele entra com duração 0;
    /// número -1 quando o nome não termina em dígitos + <c>.ts</c>.</summary>
    /// <param name="m3u8">Conteúdo do arquivo.</param>
    public static SegmentPlaylist Parse(string m3u8)
    {
        var pl = new SegmentPlaylist();
        double seconds = 0;
        // Trim removes the \r of CRLF files.
        foreach (var raw in m3u8.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("#EXTINF:", StringComparison.Ordinal))
            {
                // Only the duration before the comma is read; the title is ignored. A bad number
                // leaves 0, since TryParse zeroes its out value.
                var value = line[8..].Split(',')[0];
                double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds);
            }
            else if (line.Length > 0 && !line.StartsWith('#'))
            {
                var no = Regex.Match(line, @"(\d+)\.ts$");
                // Trailing digits give the number, e.g. "seg00042.ts" → 42.
                pl.Items.Add(new Item(line, seconds, no.Success ? int.Parse(no.Groups[1].Value) : -1));
                // A duration applies only to the next segment line.
                seconds = 0;
            }
        }
        return pl;
    }

    /// <summary>Os segmentos mais recentes, do fim para trás, até somar pelo menos <paramref name="seconds"/> segundos;
    /// devolvidos em ordem cronológica.</summary>
    public List<Item> Last(int seconds)
    {
        var pick = new List<Item>();
        double total = 0;
        var i = Items.Count - 1;
        // Stops once the total reaches the target, so it can overshoot: 4 s segments and 30 s give
        // 8 segments, 32 s. Zero or negative seconds returns an empty list, and zero-duration
        // segments don't advance the total.
        while (i >= 0 && total < seconds) { pick.Insert(0, Items[i]); total += Items[i].Seconds; i--; }
        return pick;
    }

    /// <summary>Soma das durações de todos os segmentos.</summary>
    public double TotalSeconds => Items.Sum(i => i.Seconds);
}
