using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Um instante coerente das métricas que alimentam o painel flutuante.
///
/// Toda grandeza ausente é <see langword="null"/> ("—"); nunca zero. FPS do jogo é estimativa.
/// </summary>
public sealed class OverlayStats
{
    public bool? GameMode { get; init; }

    /// <summary>FPS do jogo (estimado).</summary>
    public double? Fps { get; init; }

    public bool FpsEstimated { get; init; }
    public double? Avg { get; init; }
    public double? Low1 { get; init; }
    public double? Low01 { get; init; }

    public double? Cpu { get; init; }
    public double? CpuClockMhz { get; init; }
    public double? CpuTemp { get; init; }

    /// <summary>Carga da GPU.</summary>
    public double? Gpu { get; init; }

    public double? GpuClockMhz { get; init; }
    public double? GpuTemp { get; init; }

    /// <summary>
    /// RAM values are not nullable. A zero total is what marks RAM as missing.
    /// </summary>
    public double RamUsedMb { get; init; }
    public double RamTotalMb { get; init; }

    /// <summary>Percentual da RAM, derivado aqui (used/total) para toda tela que precisar.</summary>
    public double? RamPercent => RamTotalMb > 0
        ? Math.Clamp(RamUsedMb / RamTotalMb * 100.0, 0, 100)
        : null;

    /// <summary>Rótulo do cabeçalho da miniatura.</summary>
    public string Title { get; init; } = "";

    /// <summary>Nome do processador aparado (<see cref="OverlayNames.Cpu"/>). Vazio = sem nome.</summary>
    public string CpuName { get; init; } = "";

    /// <summary>Nome da placa de vídeo aparado (<see cref="OverlayNames.Gpu"/>).</summary>
    public string GpuName { get; init; } = "";

    /// <summary>Leituras pausadas.</summary>
    public bool Paused { get; init; }

    /// <summary>Há ao menos um nome.</summary>
    public bool HasNames => CpuName.Length > 0 || GpuName.Length > 0;
}

/// <summary>
/// Nomes aparados para as sobreposições minimalistas: rótulos curtos de processador e placa de vídeo. Puro, testável.
/// </summary>
public static class OverlayNames
{
    /// <summary>CPU bruta → rótulo curto. Padrões reconhecidos primeiro: Ryzen (com "AI", "PRO", sufixos como em 3600X); Core Ultra; Core i3/i5/i7/i9; senão remove genéricos e corta em 20 caracteres.</summary>
    public static string Cpu(string raw)
    {
        // Trademark marks are removed before matching. A null input becomes an empty string.
        var s = (raw ?? "").Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "").Trim();
        if (s.Length == 0) return "";
        // For example, "AMD Ryzen 7 5800X3D 8-Core Processor" → "R7 5800X3D".
        var m = Regex.Match(s, @"Ryzen\s+(?:AI\s+)?(\d)\s+(?:PRO\s+)?([0-9]{4,5}\w*)", RegexOptions.IgnoreCase);
        if (m.Success) return "R" + m.Groups[1].Value + " " + m.Groups[2].Value;
        // For example, "Intel Core Ultra 7 155H" → "Ultra 7 155H".
        m = Regex.Match(s, @"Core\s+Ultra\s+(\d)\s+(\w+)", RegexOptions.IgnoreCase);
        if (m.Success) return "Ultra " + m.Groups[1].Value + " " + m.Groups[2].Value;
        m = Regex.Match(s, @"\b(i[3579])[- ](\w+)", RegexOptions.IgnoreCase);
        // Matching ignores case, so "I7" is lowercased to "i7", as in "i7-12700K".
        if (m.Success) return m.Groups[1].Value.ToLowerInvariant() + "-" + m.Groups[2].Value;
        // "with .*" drops everything from "with" to the end.
        s = Regex.Replace(s, @"\b(Intel|AMD|Processor|CPU|with .*|\d+-Core)\b", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // TrimEnd keeps the 20-character cut from ending in a space.
        return s.Length <= 20 ? s : s[..20].TrimEnd();
    }

    /// <summary>GPU bruta → rótulo curto. Remove fabricante e marca, corta em 22 caracteres.</summary>
    public static string Gpu(string raw)
    {
        var s = (raw ?? "").Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "").Trim();
        // For example, "NVIDIA GeForce RTX 4070" → "RTX 4070".
        s = Regex.Replace(s, @"\b(NVIDIA|GeForce|AMD|Radeon|Intel|Graphics|Series)\b", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // When every word was removed, the raw text is returned with its trademark marks and
        // without the length cut.
        if (s.Length == 0) return (raw ?? "").Trim();
        return s.Length <= 22 ? s : s[..22].TrimEnd();
    }
}
